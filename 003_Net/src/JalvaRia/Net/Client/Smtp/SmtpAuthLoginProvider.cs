using System;
using System.Text;

namespace JalvaRia.Net.Client.Smtp
{
    /// <summary>
    /// AUTH LOGIN 
    /// </summary>
    public sealed class SmtpAuthLoginProvider : SmtpAuthProvider
    {
        string _user = string.Empty;
        string _password = string.Empty;

        /// <summary>
        /// Three-step exchange: "AUTH LOGIN", then the base64 user, then the base64 password. A
        /// fourth call throws, so an instance is single-use.
        /// </summary>
        bool _hasSuccessCalled = false;
        bool _1stCall = false;
        bool _2ndCall = false;

        /// <summary>
        /// Gets the name of client authenticate provider.
        /// </summary>
        public string ProviderName
        {
            get { return "LOGIN"; }
        }

        /// <summary>
        /// Initializes this provider.
        /// </summary>
        public void Initialize(string user, string passwordOrToken)
        {
            this._user = user == null ? string.Empty : user;
            this._password = passwordOrToken == null ? string.Empty : passwordOrToken;
        }

        /// <summary>
        /// Output the command for client authenticate.
        /// </summary>
        public string OutputCommand()
        {
            if (_1stCall == false)
            {
                _1stCall = true;
                return "AUTH LOGIN";
            }
            else
            {
                if (_2ndCall == false)
                {
                    _2ndCall = true;
                    // For example, user "a" is sent as "YQ==" in UTF-8 base64.
                    return string.Format("{0}", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(this._user)));
                }
                else
                {
                    if (_hasSuccessCalled == false)
                    {
                        _hasSuccessCalled = true;
                        return string.Format("{0}", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(this._password)));
                    }
                    else
                    {
                        throw new InvalidOperationException();
                    }
                }
            }
        }

        /// <summary>
        /// Input the response for client authenication.
        /// </summary>
        /// <returns>True if terminate the authentication process explicitly, please pay attention on the server which return 251 generally.</returns>
        public bool InputResponse(SmtpResponse response)
        {
            // Becomes true only after the password line is produced, so the caller keeps
            // exchanging through the two server prompts.
            return this._hasSuccessCalled;
        }               
    }
}
