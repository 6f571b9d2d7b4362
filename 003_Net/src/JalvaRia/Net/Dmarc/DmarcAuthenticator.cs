/*
 * Decides a DMARC result for a message by running DKIM verification and SPF checking in parallel,
 * checking each passing result against the header sender's domain, and looking up a DMARC TXT
 * record for that domain or its trimmed parent domains. Raw message bytes are parsed into an
 * SMTP-level address, a header sender and a list of public relay IPs. Those feed the overload that
 * runs SPF and DKIM, which in turn feeds the overload that takes the finished DKIM and SPF
 * contexts. Every step writes into one lazily created context held in a field. TakeContext hands
 * that context to the caller and clears the field, so each call builds a fresh context.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JalvaRia.Net;
using JalvaRia.Net.Mail;
using JalvaRia.Net.Dns;
using JalvaRia.Net.Spf;
using JalvaRia.Net.Dkim;
using JalvaRia.Net.NF20Extension;
using JalvaRia.Net.NF20Extension.Tasks;
using System.Net;

namespace JalvaRia.Net.Dmarc
{
    /// <summary>
    /// DMARC authentication engine
    /// </summary>
	public class DmarcAuthenticator
	{
        /// <summary>
        /// called after the DKIM and SPF checks have finished
        /// </summary>
        /// <param name="authenticator"></param>
        /// <param name="dmarcContext"></param>
        /// <param name="spfContext"></param>
        /// <param name="dkimContext"></param>
        public delegate void AfterSpfDkimChecked(DmarcAuthenticator authenticator, DmarcAuthenticationContext dmarcContext, SpfAuthenticationContext spfContext, DkimAuthenticationContext dkimContext);
        /// <summary>
        /// called after the DKIM and SPF checks have finished
        /// </summary>
        private AfterSpfDkimChecked callbackFunction;
        /// <summary>
        /// dns query provider
        /// </summary>
        private IDnsQueryProvider dnsProvider;
        /// <summary>
        /// DMARC context
        /// </summary>
        private DmarcAuthenticationContext dmarcCtx = null;
        /// <summary>
        /// ignore body hash errors
        /// </summary>
        private bool ignoreBodyHashError = false;
        /// <summary>
        /// retry DKIM verification with unwrapped headers
        /// </summary>
        private bool dkimTryVerifyUnwrap = false;

        /// <summary>
        /// called after the DKIM and SPF checks have finished
        /// </summary>
        public AfterSpfDkimChecked AfterSpfDkimCheckedCallback
        {
            get { return this.callbackFunction; }
            set { this.callbackFunction = value; }
        }
        /// <summary>
        /// DNS query provider
        /// </summary>
        public IDnsQueryProvider DnsProvider
        {
            get
            {
                // The provider is created on first use, so an authenticator built without one, or
                // given null in the constructor, falls back to DnsPInvokeProvider. The same
                // instance then serves the DKIM task, the SPF task and the DMARC record lookups.
                if (this.dnsProvider == null) this.dnsProvider = new DnsPInvokeProvider();
                return this.dnsProvider;
            }
            set { this.dnsProvider = value; }
        }

        /// <summary>
        /// constructor
        /// </summary>
        public DmarcAuthenticator()
        {
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="dnsProvider"></param>
        public DmarcAuthenticator(IDnsQueryProvider dnsProvider)
        {
            this.dnsProvider = dnsProvider;
        }

        #region properties

        /// <summary>
        /// DMARC context
        /// </summary>
        private DmarcAuthenticationContext DmarcContext
        {
            get
            {
                // Because the context is created lazily, the first access after TakeContext has
                // cleared the field starts a new context, with an empty log, no record text and a
                // default result.
                if (this.dmarcCtx == null) this.dmarcCtx = new DmarcAuthenticationContext();
                return this.dmarcCtx;
            }
        }


        /// <summary>
        /// ignore body hash errors
        /// </summary>
        public bool IgnoreBodyHashError
        {
            get { return this.ignoreBodyHashError; }
            set { this.ignoreBodyHashError = value; }
        }

        /// <summary>
        /// retry DKIM verification with unwrapped headers
        /// </summary>
        public bool TryVerifyUnwrap
        {
            get { return this.dkimTryVerifyUnwrap; }
            set { this.dkimTryVerifyUnwrap = value; }
        }

        #endregion

        #region Event Method(s)
        /// <summary>
        /// returns the current context, logs its result and detaches it from the authenticator
        /// </summary>
        private DmarcAuthenticationContext TakeContext()
        {
            DmarcAuthenticationContext authContext = this.DmarcContext;
            // Clearing the field detaches the context, so later calls on this authenticator do not
            // reuse its record text, result or log. The final result is written into the returned
            // context's own log before it goes back to the caller.
            this.dmarcCtx = null;
            if (authContext != null)
            {
                authContext.LogBuilder.Write(StringTable.Get(116975), authContext.Result.ToString());
            }
            return authContext;
        }

        /// <summary>
        /// DMARC authentication
        /// </summary>
        /// <param name="mailContent">message stream</param>
        /// <returns></returns>
        public DmarcAuthenticationContext Authenticate(byte[] mailContent)
        {
            // The message is parsed once, and the SMTP-level address, the header sender and the
            // public relay IPs all come from the same parser. The raw bytes are passed on
            // unchanged for DKIM verification.
            MailParser parser = new MailParser();
            parser.Load(mailContent);
            string smtpFromHoDomain = PullMailFromOrReturnPathAddress(parser);
            string headerMailFrom = PullFromOrSenderAddress(parser);
            string[] ipAddresses = PullIPAddressList(parser);
            return Authenticate(smtpFromHoDomain, ipAddresses, headerMailFrom, mailContent);
        }

        /// <summary>
        /// X-Sender, Return-Path or From address
        /// </summary>
        /// <param name="parser"></param>
        /// <returns></returns>
        private string PullMailFromOrReturnPathAddress(MailParser parser)
        {
            // The X-Sender header is matched by name, ignoring case, and wins over Return-Path.
            // When the chosen address is empty, including an empty X-Sender value, the From
            // address is used instead.
            Header header = parser.Headers.Find(delegate(Header h)
            {
                return (string.Compare(h.Name, HeaderName.X_Sender, true) == 0);
            });
            MailAddress ma;
            if (header != null) ma = new MailAddress(header.Value);
            else ma = parser.ReturnPath;
            if (ma.IsEmpty)
            {
                ma = parser.From;
            }
            return ma.Address;
        }

        /// <summary>
        /// Sender or From address
        /// </summary>
        /// <param name="parser"></param>
        /// <returns></returns>
        private string PullFromOrSenderAddress(MailParser parser)
        {
            // Sender takes precedence over From when it is not empty. This address is the one that
            // DMARC alignment is later checked against.
            return !parser.Sender.IsEmpty ? parser.Sender.Address : parser.From.Address;
        }

        /// <summary>
        /// first public IP address of the Received headers
        /// </summary>
        /// <param name="parser"></param>
        /// <returns></returns>
        private string PullFirstIPAddress(MailParser parser)
        {
            foreach (ReceivedTimeStamp recTS in parser.TimeStamps)
            {
                System.Net.IPAddress ipa;
                if (System.Net.IPAddress.TryParse(recTS.RemoteAddress, out ipa))
                {
                    if (IPSubnet.IsPrivateAddress(recTS.RemoteAddress)) continue;
                    return recTS.RemoteAddress;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// public IP addresses of the Received headers
        /// </summary>
        /// <param name="parser"></param>
        /// <returns></returns>
        private string[] PullIPAddressList(MailParser parser)
        {
            // Entries whose remote address does not parse as an IP address, or that
            // IPSubnet.IsPrivateAddress reports as private, are skipped. The remaining entries
            // keep the order of parser.TimeStamps, and the array is empty when nothing qualifies.
            List<string> ipList = new List<string>();
            foreach (ReceivedTimeStamp recTS in parser.TimeStamps)
            {
                System.Net.IPAddress ipa;
                if (System.Net.IPAddress.TryParse(recTS.RemoteAddress, out ipa))
                {
                    if (IPSubnet.IsPrivateAddress(recTS.RemoteAddress)) continue;
                    ipList.Add(recTS.RemoteAddress);
                }
            }
            return ipList.ToArray();
        }

        /// <summary>
        /// DMARC authentication
        /// </summary>
        /// <returns></returns>
        public DmarcAuthenticationContext Authenticate(string smtpMailFromAddressOrHeloDomain, string senderIPAddress, string headerMailFrom, byte[] mailContent)
        {
            // Wraps the single address in a one-element array, so both entry points share the same
            // parallel SPF and DKIM path.
            return Authenticate(smtpMailFromAddressOrHeloDomain, new string[] { senderIPAddress }, headerMailFrom, mailContent);
        }

        /// <summary>
        /// DMARC authentication
        /// </summary>
        /// <returns></returns>
        public DmarcAuthenticationContext Authenticate(string smtpMailFromAddressOrHeloDomain, string[] senderIPAddressList, string headerMailFrom, byte[] mailContent)
        {
            // These locals are written by the two tasks below and are read only after WaitAllOf
            // returns.
            DkimAuthenticationContext dkimContext = null;
            SpfAuthenticationContext spfContext = null;
            this.DmarcContext.LogBuilder.Write(StringTable.Get(116957));
            // DKIM verification runs as a long-running task alongside the SPF check. A new
            // DkimAuthenticator receives this authenticator's body-hash and unwrap options and its
            // DNS provider for this call.
            AsyncAction dkimVerifyTask = AsyncAction.SharedStarter.StartNew(new NF20Extension.Tasks.Action(delegate()
            {
                DkimAuthenticator dka = new DkimAuthenticator();
                try
                {
                    dka.IgnoreBodyHashError = this.IgnoreBodyHashError;
                    dka.DnsProvider = DnsProvider;
                    dka.TryVerifyUnwrap = this.TryVerifyUnwrap;
                    dkimContext = dka.AuthenticateOne(mailContent);
                }
                catch (Exception err)
                {
                    // Any exception is turned into a permerror context carrying a description, and
                    // the DKIM authenticator's own log is appended. This way the evaluation still
                    // receives a DKIM context instead of the exception propagating.
                    this.DmarcContext.LogBuilder.Write(StringTable.Get(16038), err.ToString());
                    this.DmarcContext.LogBuilder.Write(StringTable.Get(16001));
                    this.DmarcContext.LogBuilder.Write(dka.Context.LogBuilder.Log);
                    dkimContext = new DkimAuthenticationContext();
                    dkimContext.Result = DkimResult.permerror;
                    dkimContext.Description = StringTable.Get(15980);
                }
            }), TaskCreationOptions.LongRunning);
            this.DmarcContext.LogBuilder.Write(StringTable.Get(116915));
            AsyncAction spfVerifyTask = AsyncAction.SharedStarter.StartNew(new NF20Extension.Tasks.Action(delegate()
            {
                SpfAuthenticator spfAuth = new SpfAuthenticator();
                try
                {
                    spfAuth.DnsProvider = DnsProvider;
                    // SPF is checked against the SMTP address or HELO domain and the whole IP
                    // list, with an empty string passed as the third argument.
                    spfContext = spfAuth.Authenticate(smtpMailFromAddressOrHeloDomain, senderIPAddressList, string.Empty);
                }
                catch (Exception err)
                {
                    // As with DKIM, a failure becomes a permerror context instead of propagating,
                    // and the SPF authenticator's log is copied into the DMARC log.
                    this.DmarcContext.LogBuilder.Write(StringTable.Get(15955), err.ToString());
                    this.DmarcContext.LogBuilder.Write(StringTable.Get(14323));
                    this.DmarcContext.LogBuilder.Write(spfAuth.Context.LogBuilder.Log);
                    spfContext = new SpfAuthenticationContext();
                    spfContext.Result = SpfResult.permerror;
                }
            }), TaskCreationOptions.LongRunning);
            this.DmarcContext.LogBuilder.Write(StringTable.Get(116880));
            AsyncAction.WaitAllOf(new AsyncAction[] { spfVerifyTask, dkimVerifyTask });
            this.DmarcContext.LogBuilder.Write(StringTable.Get(116862));
            // After the wait, each sub-check's full log is appended to the DMARC log, SPF first
            // and then DKIM.
            this.DmarcContext.LogBuilder.Write(spfContext.LogBuilder.Log);
            this.DmarcContext.LogBuilder.Write(dkimContext.LogBuilder.Log);
            this.DmarcContext.LogBuilder.Write(StringTable.Get(116817));
            return Authenticate(smtpMailFromAddressOrHeloDomain, headerMailFrom, dkimContext, spfContext);
        }

		/// <summary>
        /// DMARC authentication
        /// </summary>
        /// <returns></returns>
        public DmarcAuthenticationContext Authenticate(string smtpMailFromOrHeloDomain, string headerMailFrom, DkimAuthenticationContext dkimContext, SpfAuthenticationContext spfContext)
        {
            this.DmarcContext.LogBuilder.Write(StringTable.Get(116763), new object[] { smtpMailFromOrHeloDomain });
            this.DmarcContext.LogBuilder.Write(StringTable.Get(116740), new object[] { headerMailFrom });
            // The DMARC domain comes from the header sender, not the SMTP sender. It is set before
            // the callback runs, so the callback can see it.
            this.DmarcContext.Domain = MailAddress.GetDomainOfAddress(headerMailFrom);
            // The callback is skipped when none is set. It runs before the DKIM and SPF contexts
            // are stored on the DMARC context. If it fills in DmarcText on the context it
            // receives, CheckDmarcRecord uses that text and skips the DNS lookup.
            callbackFunction?.Invoke(this, DmarcContext, spfContext, dkimContext);
            this.DmarcContext.DkimContext = dkimContext;
            this.DmarcContext.SpfContext = spfContext;
            // When no record is found for the domain or for any parent domain tried, the result
            // that CheckDmarcRecord last set is returned as is. That result is none, permerror or
            // temperror.
            if (!this.CheckDmarcRecord(this.DmarcContext.Domain))
            {
                return TakeContext();
            }

            this.DmarcContext.LogBuilder.Write(this.DmarcContext.DmarcText);
            // The raw results are logged before alignment, so both the unaligned and the aligned
            // values appear in the log.
            SpfResult spfr = spfContext.Result;
            DkimResult dkimr = dkimContext.Result;
            this.DmarcContext.LogBuilder.Write(StringTable.Get(117227), spfr.ToString());
            this.DmarcContext.LogBuilder.Write(StringTable.Get(117211), dkimr.ToString());
            this.DmarcContext.LogBuilder.Write(StringTable.Get(117192), this.DmarcContext.DmarcText);
            // Alignment can only turn a pass into a fail; every other result comes back unchanged.
            spfr = CheckSpfResult(headerMailFrom, spfContext);
            this.DmarcContext.LogBuilder.Write(StringTable.Get(117174), spfr.ToString());
            dkimr = CheckDkimResult(headerMailFrom, dkimContext);
            this.DmarcContext.LogBuilder.Write(StringTable.Get(117148), dkimr.ToString());
            // The order of these checks decides precedence. One aligned pass is enough for pass,
            // fail needs both checks to fail, permerror is checked before temperror, and anything
            // left is fail. For example, SPF fail with DKIM temperror gives temperror, and SPF
            // fail with DKIM permerror gives permerror.
            if (spfr == SpfResult.pass || dkimr == DkimResult.pass)
            {
                this.DmarcContext.Result = DmarcResult.pass;
            }
            else if (spfr == SpfResult.fail && dkimr == DkimResult.fail)
            {
                this.DmarcContext.Result = DmarcResult.fail;
            }
            else if (spfr == SpfResult.permerror || dkimr == DkimResult.permerror)
            {
                this.DmarcContext.Result = DmarcResult.permerror;
            }
            else if (spfr == SpfResult.temperror || dkimr == DkimResult.temperror)
            {
                this.DmarcContext.Result = DmarcResult.temperror;
            }
            else
            {
                this.DmarcContext.Result = DmarcResult.fail;
            }
            return this.TakeContext();
		}

        /// <summary>
        /// checks the alignment of the SPF result with the header address
        /// </summary>
        /// <param name="headerMailFrom"></param>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private SpfResult CheckSpfResult(string headerMailFrom, SpfAuthenticationContext ctx)
        {
            // Only an SPF pass is checked for alignment; fail, the error results and any other
            // result are returned unchanged.
            if (ctx.Result != SpfResult.pass)
            {
                return ctx.Result;
            }
            // The domain SPF evaluated, ctx.SenderDomain, is compared with the header sender's
            // domain, ignoring case, so "Example.COM" and "example.com" keep the pass.
            string spfDomain = ctx.SenderDomain;
            string headerDomain = MailAddress.GetDomainOfAddress(headerMailFrom);
            if (string.Compare(headerDomain, spfDomain, true) == 0)
            {
                return ctx.Result;
            }

            // A different domain keeps the pass only when MailAddress.IsParentDomainOf accepts the
            // header domain as the first argument and the SPF domain as the second, and the
            // record's SPF alignment mode is not strict.
            if (!MailAddress.IsParentDomainOf(headerDomain, spfDomain))
            {
                return SpfResult.fail;
            }
            // The alignment mode comes from the DmarcConfiguration that was rebuilt when DmarcText
            // was set during the record lookup, so this check depends on running after
            // CheckDmarcRecord.
            if (this.DmarcContext.Dmarc.SpfAlignmentMode == DmarcAlignmentMode.strict)
            {
                return SpfResult.fail;
            }
            return SpfResult.pass;
        }

        /// <summary>
        /// checks the alignment of the DKIM result with the header address
        /// </summary>
        /// <param name="headerMailFrom"></param>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private DkimResult CheckDkimResult(string headerMailFrom, DkimAuthenticationContext ctx)
        {
            if (ctx.Result != DkimResult.pass)
            {
                return ctx.Result;
            }
            string dkimDomain = ctx.Dkim.Domain;
            string headerDomain = string.Empty;
            int pos = headerMailFrom.IndexOf('@');
            if (pos != -1)
            {
                headerDomain = headerMailFrom.Substring(pos + 1).Trim();
            }

            if (string.Compare(headerDomain, dkimDomain, true) == 0)
            {
                return ctx.Result;
            }

            // Here the DKIM domain is passed first and the header domain second. The pass survives
            // only if IsParentDomainOf accepts that pair and the DKIM alignment mode is not
            // strict.
            if (!MailAddress.IsParentDomainOf(dkimDomain, headerDomain))
            {
                return DkimResult.fail;
            }
            if (this.DmarcContext.Dmarc.DkimAlignmentMode == DmarcAlignmentMode.strict)
            {
                return DkimResult.fail;
            }
            return DkimResult.pass;
        }

        /// <summary>
        /// looks up the DMARC record of the domain, falling back to its parent domains
        /// </summary>
        /// <param name="domain"></param>
        /// <returns>true when a DMARC record was found</returns>
        private bool CheckDmarcRecord(string domain)
        {
            // Record text already present on the context, such as text set by the callback, counts
            // as found and no DNS query is made.
            if (!string.IsNullOrEmpty(this.DmarcContext.DmarcText))
            {
                this.DmarcContext.LogBuilder.Write(StringTable.Get(117115), new object[] { this.DmarcContext.DmarcText });
                return true;
            }
            // The record name is built from a format string and the domain being tried. It is
            // stored so that the returned context shows the last name queried.
            string rcrdName = string.Format(StringTable.Get(117100), domain);
            this.DmarcContext.DmarcRecordName = rcrdName;
            this.DmarcContext.LogBuilder.Write(StringTable.Get(117083), new object[] { rcrdName });
            try
            {
                // TXT fragments are joined in the order they were returned, with no separator.
                // Assigning DmarcText also rebuilds the context's DmarcConfiguration from the
                // joined text.
                DNS_TXT_DATA[] txta = DnsProvider.QueryTXT(rcrdName, DnsQueryOptions.DNS_QUERY_STANDARD);
				StringBuilder bufdbText = new StringBuilder();
				foreach( DNS_TXT_DATA txt in txta )
				{
	            	bufdbText.Append(txt.Text);
				}
				this.DmarcContext.DmarcText = bufdbText.ToString();
	            // Non-blank text means a record was found. Blank text, including an answer with no
	            // fragments, sets the result to none and falls through to the parent-domain
	            // attempt.
	            if (!StringUtils.IsNullOrBlank(this.DmarcContext.DmarcText)) return true;
                
				this.DmarcContext.Result = DmarcResult.none;
            }
            catch (DnsPermErrorException err)
            {
                // DNS permanent errors map to permerror and temporary errors to temperror. Any
                // other exception is treated as permerror, and each case still goes on to the
                // parent-domain attempt below.
                this.DmarcContext.LogBuilder.Write(StringTable.Get(117057), err.Message);
                this.DmarcContext.Result = DmarcResult.permerror;
            }
            catch (DnsTempErrorException err)
            {
                this.DmarcContext.LogBuilder.Write(StringTable.Get(117057), err.Message);
                this.DmarcContext.Result = DmarcResult.temperror;
            }
            catch (Exception err)
            {
                this.DmarcContext.LogBuilder.Write(StringTable.Get(117057), err.Message);
                this.DmarcContext.Result = DmarcResult.permerror;
            }
            // PublicSuffixMatcher.TrimKnownSuffix gives the next domain to try. If it returns the
            // same domain, ignoring case, the search stops with false and the result set above
            // stays. Otherwise that domain is recorded as OrganizationalDomain and looked up
            // recursively, each attempt overwriting the result and the record name.
            string topDomain = PublicSuffixMatcher.TrimKnownSuffix(domain);
            if (string.Compare(topDomain, domain, true) == 0) return false;
            this.DmarcContext.OrganizationalDomain = topDomain;
            return this.CheckDmarcRecord(topDomain);
		}

        /// <summary>
        /// looks up the DMARC record of the context's domain
        /// </summary>
        /// <returns>true when a DMARC record was found</returns>
        private bool CheckTopDmarcRecord()
        {
            if (!string.IsNullOrEmpty(this.DmarcContext.DmarcText))
            {
                this.DmarcContext.LogBuilder.Write(StringTable.Get(117061), new object[] { this.DmarcContext.DmarcText });
                return true;
            }
            string rcrdName = string.Format(StringTable.Get(117038), this.DmarcContext.Domain);
            this.DmarcContext.LogBuilder.Write(StringTable.Get(117029), new object[] { rcrdName });
            try
            {
                DNS_TXT_DATA[] txta = DnsProvider.QueryTXT(rcrdName, DnsQueryOptions.DNS_QUERY_STANDARD);
				StringBuilder bufdbText = new StringBuilder();
				foreach( DNS_TXT_DATA txt in txta )
				{
	            	bufdbText.Append(txt.Text);
				}
				this.DmarcContext.DmarcText = bufdbText.ToString();
	            if (!StringUtils.IsNullOrBlank(this.DmarcContext.DmarcText)) return true;

				this.DmarcContext.Result = DmarcResult.none;
            }
            catch (DnsPermErrorException err)
            {
                this.DmarcContext.LogBuilder.Write(StringTable.Get(116995), err.Message);
                this.DmarcContext.Result = DmarcResult.permerror;
            }
            catch (DnsTempErrorException err)
            {
                this.DmarcContext.LogBuilder.Write(StringTable.Get(116995), err.Message);
                this.DmarcContext.Result = DmarcResult.temperror;
            }
            catch (Exception err)
            {
                this.DmarcContext.LogBuilder.Write(StringTable.Get(116995), err.Message);
                this.DmarcContext.Result = DmarcResult.permerror;
            }
            return false;
		}


		#endregion
	}
}
