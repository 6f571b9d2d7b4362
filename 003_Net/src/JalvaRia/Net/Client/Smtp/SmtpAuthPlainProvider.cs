using System;
using System.Text;

namespace JalvaRia.Net.Client.Smtp
{
    /// <summary>
    /// AUTH PLAIN
    /// </summary>
	public sealed  class SmtpAuthPlainProvider : SmtpAuthProvider
    {
        string _user = String.Empty;
        string _password = String.Empty;

        /// <summary>
        /// Two-step exchange: first the bare "AUTH PLAIN", then the credentials as a separate line.
        /// A third call throws, so an instance cannot be reused.
        /// </summary>
        bool _hasSuccessCalled = false;
        bool _1stCall = false;

        /// <summary>
        /// Gets the name of client authenticate provider.
        /// </summary>
        public string ProviderName
        {
            get { return "PLAIN"; }
        }

        /// <summary>
        /// Initializes this provider.
        /// </summary>
        public void Initialize(string user, string passwordOrToken)
        {
            this._user = user == null ? String.Empty : user;
            this._password = passwordOrToken == null ? String.Empty : passwordOrToken;
        }

        /// <summary>
        /// Output the command for client authenticate.
        /// </summary>
        public string OutputCommand()
        {
            if (_1stCall == false)
            {
                _1stCall = true;
                return "AUTH PLAIN";
            }
            else
            {
                if (_hasSuccessCalled == false)
                {
                    _hasSuccessCalled = true;

                    // The empty field before the first NUL leaves the authorization identity
                    // blank. For example, user "a" and password "b" give "\0a\0b", which encodes
                    // to "AGEAYg==".
                    string plainStr = String.Format("\0{0}\0{1}", this._user, this._password);
                    return string.Format("{0}", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(plainStr)));
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Input the response for client authenication.
        /// </summary>
        /// <returns>True if terminate the authentication process explicitly, please pay attention on the server which return 251 generally.</returns>
        public bool InputResponse(SmtpResponse response)
        {
            // Becomes true only after the credential line has been produced, so the exchange
            // continues past the server's reply to the bare command.
            return this._hasSuccessCalled;
        }               
    }
}
