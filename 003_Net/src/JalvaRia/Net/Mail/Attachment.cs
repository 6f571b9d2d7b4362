namespace JalvaRia.Net.Mail
{
    /// <summary>
    /// An attachment of a parsed message; it wraps the MIME part that holds it.
    /// </summary>
    public sealed class Attachment
    {
        private readonly MimePart mimePart;

        public Attachment(MimePart mimePart)
        {
            this.mimePart = mimePart;
        }

        public MimePart ToMimePart()
        {
            return mimePart;
        }
    }
}
