using System;
using System.Net;
using JalvaRia.Net.Log;
using JalvaRia.Net.Mail;
using JalvaRia.Net.Data;

namespace JalvaRia.Net.Spf
{
    /// <summary>
    /// This class maintains a state in the course of authentication
    /// </summary>
    public class SpfAuthenticationContext
    {

        /// <summary> SimpleLogBuilder</summary>
        private SimpleLogBuilder _LogBuilder = new SimpleLogBuilder();

        /// <summary>Sender domain</summary>
        private string _SenderDomain = string.Empty;

        /// <summary>HELO domain or RETURN-PATH domain</summary>
        private string _SmtpMailFromOrHeloDomain = string.Empty;

        /// <summary>IP address that the authenticator want to treat as the sender's one</summary>
        private IPAddress _SenderIPAddress = IPAddress.Any;

        /// <summary>The last IP address that be compared with the IP address(s) in a SPF record</summary>
        private IPAddress _LastMatchedIPAddress;

        /// <summary>IP address that the SPF library has been received</summary>
        private IPAddress[] _SenderIPAddressList = new IPAddress[0];

        /// <summary>A value of the maximum counter of running DNS querys</summary>
        private int _DnsLookupLimit = 11;

        /// <summary>A value of the counter of running DNS query</summary>
        private int _DnsLookupCount = 0;

        /// <summary>SPF authentication result</summary>
        private SpfResult _Result = SpfResult.none;

        /// <summary>An SPF explanation string</summary>
        private string _Exp;


        /// <summary>
        /// Creates an object of SpfAuthenticationContext for SPF authentication
        /// </summary>
        public SpfAuthenticationContext()
        {
            // Nothing to do
        }


        /// <summary>
        /// Gets a log builder
        /// </summary>
        public SimpleLogBuilder LogBuilder
        {
            get { return _LogBuilder; }
        }


        /// <summary>
        /// Gets or sets "An SPF record check MUST be performed on the <domain>" either MAIL FROM or HELO
        /// </summary>
        public string SenderDomain
        {
            get { return _SenderDomain; }

            // Null is stored as an empty string, so this getter never returns null.
            set { _SenderDomain = (value == null) ? string.Empty : value; }
        }


        /// <summary>
        /// Gets or sets SMTP MAIL FROM or HELO domain
        /// </summary>
        public string SmtpMailFromOrHeloDomain
        {
            get { return _SmtpMailFromOrHeloDomain; }

            // Null is stored as an empty string, so macro expansion and logging never see a null
            // domain.
            set { _SmtpMailFromOrHeloDomain = (value == null) ? string.Empty : value; }
        }


        /// <summary>
        /// Gets or sets IP address that the authenticator want to treat as the sender's one for authentication
        /// </summary>
        /// <exception cref="System.ArgumentNullException">An attempt is made to assign null to SenderIPAddress.</exception>
        public IPAddress SenderIPAddress
        {
            get { return _SenderIPAddress; }

            set 
            {
                // IPAddress.Any is the initial value; null is rejected so SenderIPAddress always
                // returns an address.
                if (value == null)
                {
                    throw new ArgumentNullException();
                }

                _SenderIPAddress = value;
            }
        }


        /// <summary>
        /// Gets or sets The last matched IP address
        /// </summary>
        public IPAddress LastMatchedIPAddress
        {
            get
            {
                // Until a mechanism records a match, or when Any was recorded, this falls back to
                // SenderIPAddress, so callers always get an address.
                return (_LastMatchedIPAddress == null || _LastMatchedIPAddress == IPAddress.Any) ? SenderIPAddress : _LastMatchedIPAddress;
            }

            set { _LastMatchedIPAddress = value; }
        }


        /// <summary>
        /// Gets or sets a list of IP addresses that have to be treated as the senders' one for authentication
        /// </summary>
        public IPAddress[] SenderIPAddressList
        {
            get 
            {
                // An unset or empty list is replaced by a one-element array holding
                // SenderIPAddress, so callers always get at least one address to iterate.
                if (_SenderIPAddressList == null || _SenderIPAddressList.Length == 0)
                {
                    _SenderIPAddressList = new IPAddress[] { SenderIPAddress };
                }

                return _SenderIPAddressList; 
            }

            set
            {
                _SenderIPAddressList = value;

                // The first entry becomes SenderIPAddress, which the "ptr" check uses on its own.
                // A null or empty list, or a null first entry, leaves SenderIPAddress unchanged.
                if (_SenderIPAddressList != null && _SenderIPAddressList.Length > 0 && _SenderIPAddressList[0] != null)
                {
                    SenderIPAddress = _SenderIPAddressList[0];
                }
            }
        }


        /// <summary>
        /// Gets or sets a value of the maximum counter of running DNS query
        /// </summary>
        public int DnsLookupLimit
        {
            get { return _DnsLookupLimit;  }
            // With the default of 11, eleven increments succeed and the twelfth (count 12 > 11)
            // throws.
            set { _DnsLookupLimit = value; }
        }


        /// <summary>
        /// Gets or sets a value of the counter of running DNS query
        /// </summary>
        public int DnsLookupCount
        {
            get { return _DnsLookupCount; }

            set 
            {
                // The value is stored before the check, so after the throw the count still holds
                // the over-limit value.
                _DnsLookupCount = value;

                // Section 4.6.4 Processing Limits - The DNS lookup limit is 10.
                if (_DnsLookupCount > _DnsLookupLimit)
                {
                    // Authenticate catches this exception and reports it as permerror, so
                    // exceeding the limit ends the whole check.
                    throw new StackOverflowException("Number of DNS lookup is over limit value.");
                }
            }
        }


        /// <summary>
        /// Gets or sets SPF check result
        /// </summary>
        public SpfResult Result
        {
            get { return _Result; }

            set { _Result = value; }
        }


        /// <summary>
        /// Gets or sets the explanation string that is from DNS
        /// </summary>
        public string Exp
        {
            get { return _Exp;  }

            set { _Exp = value; }
        }


    }


}
