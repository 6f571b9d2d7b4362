/*
 * Picks the client authentication provider for an SMTP server. ParseServerAuthProvider replaces
 * the stored list of mechanism names the server advertised. Select either matches a fixed AuthType
 * or, for Auto, walks those stored names, so parsing must come first.
 */
using System;
using System.Collections.Generic;

namespace JalvaRia.Net.Client.Smtp
{
    public sealed class SmtpAuthProviderSelector
    {
        #region Fields

        /// <summary>
        /// Holds one instance of each provider, created once here and handed out again by every
        /// Select call.
        /// </summary>
        private List<SmtpAuthProvider> _providerList = new List<SmtpAuthProvider>();
        private List<string> _providerNames = new List<string>();

        #endregion
	
        #region Constructor

        public SmtpAuthProviderSelector()
        {
            this._providerList.Add(new SmtpAuthLoginProvider());
            this._providerList.Add(new SmtpAuthOAuthProvider());
            this._providerList.Add(new SmtpAuthPlainProvider());
        }
        #endregion


        #region Instance Methods

        public void ParseServerAuthProvider(string input)
        {
            this._providerNames.Clear();

            // Splitting on space and '=' turns "AUTH=PLAIN XOAUTH2" into AUTH, PLAIN, XOAUTH2; the
            // AUTH keyword matches no provider, so Select passes over it.
            string[] arr = input.Split(" =".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in arr)
            {
                string strone = p.Trim("\n".ToCharArray());
                this._providerNames.Add(strone);
            }
        }

        public IEnumerable<string> ServerAuthProviderNames
        {
            get { return this._providerNames; }
        }

        public IEnumerable<SmtpAuthProvider> ClientAuthProviders
        {
            get { return this._providerList; }
        }

        public SmtpAuthProvider Select(SmtpServer server)
        {
            if (server.AuthType != SmtpAuthType.Auto)
            {
                // Returns null when no provider has the mapped name, for example CRAM-MD5, NTLM or
                // the empty string.
                return this._providerList.Find(_ => String.Compare(_.ProviderName, SmtpAuthTypeConverter.ToAuthProviderName(server.AuthType), true) == 0);
            }

            SmtpAuthProvider selectedProvider = null;

            // The server's order decides, not the provider list: the first advertised name that
            // has a provider wins, and the result stays null if none does.
            foreach (string p in this._providerNames)
            {
                selectedProvider = this._providerList.Find(_ => String.Compare(_.ProviderName, p, true) == 0);
                if (selectedProvider != null)
                {
                    break;
                }
            }

            if (selectedProvider != null && String.Compare(selectedProvider.ProviderName, "PLAIN", true) == 0)
            {
                // A secret longer than 32 characters is treated as a token: with PLAIN chosen and
                // XOAUTH2 advertised, a 40-character value switches to the OAuth provider.
                if (server.PasswordOrToken.Length > 32)
                {
                    bool hasOAuth = this._providerNames.FindIndex(_ => String.Compare(_, SmtpAuthTypeConverter.ToAuthProviderName(SmtpAuthType.OAUTH), true) == 0) > -1;
                    if (hasOAuth)
                    {
                        var tmp = this._providerList.Find(_ => String.Compare(_.ProviderName, SmtpAuthTypeConverter.ToAuthProviderName(SmtpAuthType.OAUTH), true) == 0);
                        if (tmp != null)
                        {
                            selectedProvider = tmp;
                        }
                    }
                }
            }

            return selectedProvider;
        }

        #endregion	
    }
}
