using System;

namespace JalvaRia.Net.Client.Smtp
{
	/// <summary>
	/// Represents a SMTP extended capability.
	/// </summary>
	/// <see cref="http://en.wikipedia.org/wiki/Extended_SMTP"/>
	public sealed class SmtpCapability
	{
		/// <summary>
		/// The identifier of the capability.
		/// </summary>
        private SmtpCapabilityId _capabilityId;

        /// <summary>
        /// The parameter of the capability.
        /// </summary>
        private string _capabilityParameter = string.Empty;

        /// <summary>
        /// Constructs a <see cref="SmtpCapability" />.
        /// </summary>
        /// <param name="capabilityId">The identifier of the capability.</param>
        /// <param name="capabilityParameter">The parameter of the capability</param>
        public SmtpCapability(SmtpCapabilityId capabilityId, string capabilityParameter)
        {
            // The constructor stores the parameter as given, so it can be null here, while the
            // setter turns null into an empty string.
            _capabilityId = capabilityId;
            _capabilityParameter = capabilityParameter;
        }

		/// <summary>
		/// Gets or sets the identifier of the capability.
		/// </summary>
        public SmtpCapabilityId CapabilityId
        {
            get { return _capabilityId; }
            set { _capabilityId = value; }
        }


        /// <summary>
        /// Gets or sets the parameter of the capability.
        /// </summary>
        public string CapabilityParameter
        {
            get { return _capabilityParameter; }
            set { _capabilityParameter = value == null ? string.Empty : value; }
        }


        /// <summary>
        /// Convert the input to the string.
        /// </summary>
        /// <returns>string value</returns>
        public static string CapabilityIdToString(SmtpCapabilityId input)
        {
            // Only these six ids have names; anything else, such as Unknown, maps to an empty
            // string.
            switch (input)
            {
                case SmtpCapabilityId.StartTls: 
                    return "STARTTLS";
                case SmtpCapabilityId.Auth: 
                    return "AUTH";
                case SmtpCapabilityId.Dsn: 
                    return "DSN";
                case SmtpCapabilityId.PipeLining: 
                    return "PIPELINING";
                case SmtpCapabilityId.Size: 
                    return "SIZE";
                case SmtpCapabilityId.EnhancedStatusCodes: 
                    return "ENHANCEDSTATUSCODES";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Convert the input to the SmtpCapabilityId.
        /// </summary>
        /// <returns>SmtpCapabilityId value</returns>
        public static SmtpCapabilityId StringToCapabilityId(string input)
        {
            // Matching ignores case, and any unrecognised keyword maps to Unknown, which Load
            // discards.
            if (string.Compare(input, "STARTTLS", true) == 0)
            {
                return SmtpCapabilityId.StartTls;
            }
            else if (string.Compare(input, "AUTH", true) == 0)
            {
                return SmtpCapabilityId.Auth;
            }
            else if (string.Compare(input, "DSN", true) == 0)
            {
                return SmtpCapabilityId.Dsn;
            }
            else if (string.Compare(input, "PIPELINING", true) == 0)
            {
                return SmtpCapabilityId.PipeLining;
            }
            else if (string.Compare(input, "SIZE", true) == 0)
            {
                return SmtpCapabilityId.Size;
            }
            else if (string.Compare(input, "ENHANCEDSTATUSCODES", true) == 0)
            {
                return SmtpCapabilityId.EnhancedStatusCodes;
            }
            else
            {
                return SmtpCapabilityId.Unknown;
            }
        }

    }
}
