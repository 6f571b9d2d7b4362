/// <summary>
/// The parts of one SPF mechanism: its target after ':', the targets after macro expansion, and
/// the CIDR length after '/' as text and as a number.
/// </summary>
internal struct SpfMechanismArgs
{
	public string Target;

	public string[] Targets;

	public string CidrText;

	public int CidrLength;
}
