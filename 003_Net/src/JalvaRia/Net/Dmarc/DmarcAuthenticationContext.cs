using JalvaRia.Net;
using JalvaRia.Net.Dns;
using JalvaRia.Net.Dkim;
using JalvaRia.Net.Log;
using JalvaRia.Net.Spf;
using JalvaRia.Net.Mail;

namespace JalvaRia.Net.Dmarc
{
	/// <summary>
	/// result of DMARC Authentication
	/// </summary>
	public class DmarcAuthenticationContext
    {
        /// <summary>
        /// dkim authentication context
        /// </summary>
        private DkimAuthenticationContext dkimContext;
        /// <summary>
        /// spf authentication context
        /// </summary>
        private SpfAuthenticationContext spfContext;
        /// <summary>
        /// smtp mailfrom or helo domain
        /// </summary>
        private string smtpMailFromOrHeloDomain = string.Empty;
		/// <summary>
		/// header mailfrom
		/// </summary>
        private string headerMailFrom = string.Empty;
        /// <summary>
        /// domain part of the address
        /// </summary>
        private string domain = string.Empty;
        /// <summary>
        /// name of the DMARC record
        /// </summary>
        private string dmarcRecordName = string.Empty;
        /// <summary>
        /// DMARC record
        /// </summary>
        private string dmarcText = string.Empty;
		/// <summary>
		/// dmarc configuration
		/// </summary>
		private DmarcConfiguration dmarcCfg = new DmarcConfiguration();
        /// <summary>
        /// organization domain
        /// </summary>
        private string organizationalDomain = string.Empty;
        /// <summary>
        /// dmarc result
        /// </summary>
        private DmarcResult dmarcResult;
        /// <summary>
        /// logger
        /// </summary>
        private SimpleLogBuilder logger = new SimpleLogBuilder();


		/// <summary>
		/// dkim authentication context
		/// </summary>
        public DkimAuthenticationContext DkimContext
        {
            get { return this.dkimContext; }
            set { this.dkimContext = value; }
        }
        /// <summary>
        /// spf authentication context
        /// </summary>
        public SpfAuthenticationContext SpfContext
        {
            get { return this.spfContext; }
            set { this.spfContext = value; }
        }
        /// <summary>
        /// smtp mail From or Helo domain
        /// </summary>
        public string SmtpMailFromOrHeloDomain
        {
            // The getter maps a null field to an empty string, so callers never see null even
            // after null is assigned.
            get { return this.smtpMailFromOrHeloDomain == null ? string.Empty : this.smtpMailFromOrHeloDomain; }
            set { this.smtpMailFromOrHeloDomain = value; }
        }
		/// <summary>
		/// header mailfrom
		/// </summary>
        public string HeaderMailFrom
        {
            get { return this.headerMailFrom == null ? string.Empty : this.headerMailFrom; }
            set { this.headerMailFrom = value; }
        }
        /// <summary>
        /// domain part of the mail address
        /// </summary>
        public string Domain
        {
            get { return this.domain == null ? string.Empty : this.domain; }
            set { this.domain = value; }
        }
        /// <summary>
        /// name of the DMARC record; derived from the domain when not set
        /// </summary>
        public string DmarcRecordName
        {
            // A blank stored name means the name is built from Domain through a string-table
            // format each time it is read, so it follows later changes to Domain.
            get { return StringUtils.IsNullOrBlank(this.dmarcRecordName) ? string.Format(StringTable.Get(116976), this.Domain) : this.dmarcRecordName; }
            // Assigning a blank value clears any explicit name and switches the getter back to the
            // name derived from Domain.
            set { this.dmarcRecordName = StringUtils.IsNullOrBlank(value) ? string.Empty : value; }
        }
        /// <summary>
        /// dmarc text
        /// </summary>
        public string DmarcText
        {
            get { return this.dmarcText; }
            set
            {
                // Blank text is stored as an empty string and is never kept as null.
                this.dmarcText = StringUtils.IsNullOrBlank(value) ? string.Empty : value;
                // Every assignment rebuilds the parsed configuration from the text, which discards
                // any configuration assigned earlier through Dmarc.
                this.dmarcCfg = new DmarcConfiguration(this.dmarcText);
            }
        }
        /// <summary>
        /// dmarc configuration
        /// </summary>
        public DmarcConfiguration Dmarc
        {
            get { return this.dmarcCfg; }
            // A null assignment is replaced by a default configuration. Together with the field
            // initializer and the DmarcText setter, this keeps Dmarc from ever returning null.
            set { this.dmarcCfg = value == null ? new DmarcConfiguration() : value; }
        }
        /// <summary>
        /// organizational domain; the domain itself when not set
        /// </summary>
        public string OrganizationalDomain
        {
            // Until a non-blank value is set, the organizational domain is the mail domain itself.
            get { return (StringUtils.IsNullOrBlank(this.organizationalDomain) ? this.Domain : this.organizationalDomain); }
            set { this.organizationalDomain = StringUtils.IsNullOrBlank(value) ? string.Empty : value; }
        }
        /// <summary>
        /// DMARC Result
        /// </summary>
        public DmarcResult Result
        {
            get { return this.dmarcResult; }
            set { this.dmarcResult = value; }
        }
        /// <summary>
        /// log builder
        /// </summary>
        public SimpleLogBuilder LogBuilder
        {
            // There is no setter, so one log builder collects every entry for the whole lifetime
            // of the context.
            get { return this.logger; }
        }
    }
}
