namespace DkimInboundAgent
{
    /// <summary>
    /// The DMARC outcomes that DmarcResultRejectConfig can reject; noreject is a pass.
    /// </summary>
    public enum DmarcRejectOption
    {
        none,
        fail,
        failAndPolicyIsReject,
        failAndPolicyIsQuarantine,
        permerror,
        temperror,
        noreject
    }
}
