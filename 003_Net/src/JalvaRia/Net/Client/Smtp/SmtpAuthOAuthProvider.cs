using System;
using System.Text;

namespace JalvaRia.Net.Client.Smtp
{
	/// <summary>
	/// Sends the whole credential in one AUTH command with no server round trip. Each instance is
	/// single-use: a second OutputCommand call throws.
	/// </summary>
	public sealed  class SmtpAuthOAuthProvider : SmtpAuthProvider
    {
        string _user = String.Empty;
        string _passwordOrToken = String.Empty;

        bool _1stCall = false;

        /// <summary>
        /// Gets the name of client authenticate provider.
        /// </summary>
        public string ProviderName
        {
            get { return "XOAUTH2"; }
        }

        /// <summary>
        /// Initializes this provider.
        /// </summary>
        public void Initialize(string user, string passwordOrToken)
        {
            this._user = user == null ? String.Empty : user;
            this._passwordOrToken = passwordOrToken == null ? String.Empty : passwordOrToken;
        }

        /// <summary>
        /// Output the command for client authenticate.
        /// </summary>
        public string OutputCommand()
        {
            if (_1stCall == false)
            {
                _1stCall = true;

                // The user and bearer token fields are separated by 0x01 and the string ends with
                // two 0x01 characters, then the whole string is base64 encoded in UTF-8.
                string plainStr = "user=" + this._user + Convert.ToChar(0x01) + "auth=Bearer " + this._passwordOrToken + Convert.ToChar(0x01) + Convert.ToChar(0x01);
                return string.Format("AUTH XOAUTH2 {0}", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(plainStr)));
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Input the response for client authenication.
        /// </summary>
        /// <returns>True if terminate the authentication process explicitly, please pay attention on the server which return 251 generally.</returns>
        public bool InputResponse(SmtpResponse response)
        {
            // Reports true as soon as the one command has been produced, so the caller stops the
            // exchange after the first reply.
            return this._1stCall;
        }               
    }
}
