/*
 * Runs as an Exchange SMTP receive agent that, when each inbound message's data ends,
 * authenticates the sender with SPF, DKIM and DMARC, then either rejects the message or stamps it
 * with Received-SPF and Authentication-Results headers. EndOfDataEventImplement drives the whole
 * path. It picks the sender strings and source IP, derives the IPs to check from Received headers,
 * and runs the bypass, trust, block and exception checks in a fixed order. It then reads the raw
 * MIME and passes it to DmarcAuthenticator, whose callback can downgrade a DKIM pass whose body
 * hash did not verify. IsBlockedByResult maps the outcomes to configured SMTP rejections. Settings
 * come from the shared ConfigReader.Instance, and all debug text goes into one per-message log
 * that the finally block either persists or removes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using JalvaRia.Net.Authentication;
using JalvaRia.Net.Dns;
using JalvaRia.Net.Log;
using JalvaRia.Net.Mail;
using JalvaRia.Net.Spf;
using JalvaRia.Net.Dkim;
using JalvaRia.Net.Dmarc;

namespace DkimInboundAgent
{
	#region attead class

	/// <summary>
	/// Only the constructor wires up behaviour and the class declares no instance fields, only
	/// constants, so all per-message state lives in locals of EndOfDataEventImplement and in the
	/// shared ConfigReader and LogManager.
	/// </summary>
	public class DkimInboundAgent : SmtpReceiveAgent
	{
        /// <summary>
        /// Placeholders replaced inside configured rejection texts. %IP% receives an address or the
        /// matched sender target, and %HELO% and %MAILFROM% receive a sender string; which value
        /// each gets depends on the check that rejects.
        /// </summary>
        private const string CONFIG_TOKEN_IP = "%IP%";
        private const string CONFIG_TOKEN_HELLO = "%HELO%";
        private const string CONFIG_TOKEN_MAILFROM = "%MAILFROM%";
        /// <summary>
        /// A tracking setting equal to this wildcard matches every sender or every source IP in
        /// GetLogLevel.
        /// </summary>
        private const string CONFIG_VALUE_ALL = "*";
        private const string ADDRESS_TRIM = "<> ";
        /// <summary>
        /// Appended after each part of the combined header text in AddReceivedSPF, which is only
        /// written to the debug log.
        /// </summary>
        private const string WHITESPACE = "\r\n";
        /// <summary>
        /// Name of the second header that AddReceivedSPF inserts, next to Received-SPF.
        /// </summary>
        private const string HEADER_DMARCRESULT = "Authentication-Results";
        /// <summary>
        /// Used as a character set by TrimEnd, so every trailing ';', '\r' and '\n' is removed in
        /// any order, not just this exact sequence.
        /// </summary>
        private const string TRIM_EOL = ";\r\n";
        /// <summary>
        /// Returned by GetLocalDomain when no receiving domain can be read from the first Received
        /// header.
        /// </summary>
        private const string NO_VALUE = "unknown";

        // Ignored result
        private enum IgnoreType
        {
            // SpfResult
            Spf,
            // DkimResult
            Dkim,
            // DmarcResult
            Dmarc
        }
		/// <summary>
		/// OnEndOfData fires once the whole message has been received, the first point at which
		/// both headers and body bytes exist for DKIM and DMARC.
		/// </summary>
		public DkimInboundAgent()
		{
			// Subscribe to the OnEndOfData event.
            OnEndOfData += new EndOfDataEventHandler(this.EndOfDataEventImplement);
		}

		/// <summary>
        /// Event method of OnEndOfData
		/// </summary>
		/// <param name="source">The SmtpReceiveMessageEventSource.</param>
        /// <param name="e">The EndOfDataEventArgs that contains the event data.</param>
        public void EndOfDataEventImplement(ReceiveMessageEventSource source, EndOfDataEventArgs e)
        {
            // Starts at OnlyError so the per-message log is removed unless GetLogLevel selects
            // FullDebug or the catch block forces it.
            DkimAgentLogLevel logLevel = DkimAgentLogLevel.OnlyError;
            try
            {
                // Holds the trimmed envelope MAIL FROM address, falling back to the session HELO
                // domain when that is empty; it is the first argument to Authenticate and the
                // value the sender-block and exception checks test.
                string clientHelloDomain = SelectMailFrom(e);
                // Holds the header Sender address when set, otherwise the header From address, or
                // empty; trust, ignore-list and tracking checks use this value.
                string mailFrom = SelectSenderAddress(e);
                // The default source IP is the directly connected peer; it may be replaced below
                // by LastExternalIPAddress and again by SelectSecurityCheckIPs.
                string sourceIP = e.SmtpSession.RemoteEndPoint.Address.ToString();
                LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "LogLevelConfig   : {0}", ConfigReader.Instance.LogLevel));
                LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "CounterConfig    : {0}", ConfigReader.Instance.Counter));
                LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "UseSpfIPConfig   : {0}", ConfigReader.Instance.IsUseLastExternalIPAddress));
                // An empty setting leaves the authenticator's resolver untouched; a value is
                // applied further down.
                string dnsServerAddress = ConfigReader.Instance.DnsServerAddress;
                LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "DnsServerConfig  : {0}", (string.IsNullOrEmpty(dnsServerAddress)) ? "<Specified OS or AD>" : dnsServerAddress));
                LogDebugInfo("================================================");
                // With this setting on, the address Exchange recorded as the last external hop
                // replaces the connecting peer; a null value keeps the peer address.
                if (ConfigReader.Instance.IsUseLastExternalIPAddress)
                {
                    if (e.SmtpSession.LastExternalIPAddress != null)
                    {
                        sourceIP = e.SmtpSession.LastExternalIPAddress.ToString();
                        LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "Use the LastExternalIPAddress. : {0}", sourceIP));
                    }
                }
                LogDebugInfo("------------------------------------------------");

                // Tracking is compared with the source IP as it stands here, before
                // SelectSecurityCheckIPs can swap in an address taken from a Received header.
                logLevel = GetLogLevel(mailFrom, sourceIP);
                LogDebugEventArgs(e);
                LogDebugMailItem(e);

                LogDebugInfo("================================================");

                // Must run before the trust and block checks because it can rewrite sourceIP and
                // clientHelloDomain through ref, so those checks then see the first external hop
                // found in the Received headers instead of the connecting server.
                string[] checkIPs = SelectSecurityCheckIPs(e, ref sourceIP, ref clientHelloDomain);

                // check bypass
                if (CheckBypass(e))
                {
                    // An authenticated session with antispam bypass leaves the message untouched;
                    // like every early return below, it still passes through the finally block,
                    // which decides whether the log is kept.
                    LogDebugInfo("Bypass....");
                    return;
                }
                // The order matters: bypass and trust exits come before the block rules, so a
                // trusted IP or sender is never rejected by the IP or sender block lists, and no
                // authentication headers are added to it.
                if (IsTrustedIPAddresses(sourceIP))
                {
                    LogDebugInfo("IsTrustedIPAddresses....");
                    return;
                }

                // Trust is tested against the header sender, while the sender block check below
                // tests the envelope sender held in clientHelloDomain.
                if (IsTrustedSenderOrDomain(mailFrom))
                {
                    LogDebugInfo("IsTrustedSenderOrDomain....");
                    return;
                }

                // blocking check
                if (IsBlockedBySourceIP(source, sourceIP, clientHelloDomain))
                {
                    LogDebugInfo("IsBlockedBySourceIP....");
                    return;
                }
                // The envelope sender string, or the HELO fallback, is what this check receives in
                // its mailFrom parameter.
                if (IsBlockedBySenderOrHeloDomain(source, clientHelloDomain))
                {
                    LogDebugInfo("IsBlockedBySenderOrHeloDomain....");
                    return;
                }

                // edge case(ex. test mode message)
                if (CheckException(e, clientHelloDomain))
                {
                    // Messages matched here skip authentication entirely and are accepted without
                    // headers.
                    LogDebugInfo("CheckException....");
                    return;
                }

                // The raw MIME bytes are read only after every list check has passed, since DKIM
                // needs the exact message bytes.
                byte[] mailBody = GetMailBody(e.MailItem);

                // Dumping the whole message depends on the configured level only, not on the
                // per-message tracking result held in logLevel.
                if (ConfigReader.Instance.LogLevel == DkimAgentLogLevel.FullDebug)
                {
                    LogDebugInfo("------------------------------------------------");
                    LogMailBody(mailBody);
                    LogDebugInfo("------------------------------------------------");
                }

                LogDebugInfo("================================================");

                // A fresh authenticator is built for every message; a configured DNS server
                // address overrides the library's resolver choice.
                DmarcAuthenticator dmarc = new DmarcAuthenticator();
                if (!string.IsNullOrEmpty(dnsServerAddress))
                {
                    dmarc.DnsProvider.DnsServerIPAddress = dnsServerAddress;
                }

                // The authenticator is told to tolerate body hash errors, and the registered
                // callback then decides per domain whether such a DKIM pass stands or becomes
                // fail.
                dmarc.IgnoreBodyHashError = true;
                dmarc.AfterSpfDkimCheckedCallback = new DmarcAuthenticator.AfterSpfDkimChecked(AfterSpfDkimCheckedCallback);
                // SPF is evaluated against the addresses in checkIPs, with the envelope sender
                // string as the first argument and the header sender as the third.
                DmarcAuthenticationContext context = dmarc.Authenticate(
                                    clientHelloDomain, 
                                    checkIPs, 
                                    mailFrom,
                                    mailBody);
                // The authenticator's own log, including the lines the body-hash callback writes,
                // is copied into the per-message log here.
                LogDebugInfo(context.LogBuilder.Log);

                // The IP placed into result rejections is the one SPF last matched, which can be
                // any entry of checkIPs and not necessarily sourceIP.
                LogDebugInfo("================================================");
                // check block by result
                if (IsBlockedByResult(
                        source, 
                        context,
                        context.SpfContext.LastMatchedIPAddress.ToString(),
                        clientHelloDomain,
                        mailFrom))
                {
                    LogDebugInfo("IsBlockedByResult....");
                    return;
                }

                // Headers are added only when no result-based rejection was issued.
                AddReceivedSPF(context, e.MailItem, mailBody);
            }
            catch (Exception ex)
            {
                // A failure is written to the log manager's message output and to the per-message
                // log, and the level is raised so the finally block persists the full trace; the
                // catch itself issues no rejection.
                LogManager.LogMessage(ex.ToString());
                LogManager.CurrentLog.WriteText(ex.ToString());
                logLevel = DkimAgentLogLevel.FullDebug;
            }
            finally
            {
                // Runs on every path, including all early returns: the log is persisted only at
                // FullDebug and removed otherwise.
                if (logLevel == DkimAgentLogLevel.FullDebug)
                {
                    // Log write
                    LogManager.PersistCurrentLog();
                }
                else
                {
                    // Clear
                    LogManager.RemoveCurrentLog();
                }
            }
        }

        /// <summary>
        /// Get IP Addresses for SecurityCheck
        /// </summary>
        /// <param name="e">The EndOfDataEventArgs that contains the event data.</param>
        /// <returns>IP Address array</returns>
        private string[] SelectSecurityCheckIPs(EndOfDataEventArgs e, ref string sourceIP, ref string clientHelloDomain)
        {
            // for Account test message checking
            string localHelloDomain = e.SmtpSession.HelloDomain;

            // Short path: when the connecting address is public and no gateway is configured, the
            // peer itself is the only address SPF checks, unless its HELO name or IP is listed as
            // an ignored gateway; the Received headers are not examined.
            if (!IPSubnet.IsPrivateAddress(sourceIP) && !ConfigReader.Instance.HasGateway)
            {
                // when the DkimInboundAgent isn't on External Gateway.
                // if the IP Address isn't Exchange Internal, then check the IP like external email.
                if (!IsIgnoredGatewayDomain(localHelloDomain))
                {
                    if (!IsIgnoredGatewayIPAddressesForSpfCheck(sourceIP))
                    {
                        LogDebugInfo("IP==> anonimous");
                        // The first Received header is read only to log what this path skips.
                        Microsoft.Exchange.Data.Mime.Header header = 
                                e.MailItem.Message.MimeDocument.RootPart.Headers.FindFirst(HeaderId.Received);
                        LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "Skip the Received Header! : {0}", header == null ? string.Empty : header.Value));
                        return new string[] { sourceIP };
                    }
                }
            }

            {
                // Long path: walk every Received header in the order FindAll returns them,
                // collecting public, non-local hops; hops matching an ignored gateway go to a
                // separate list so they are placed after the external hops.
                LogDebugInfo("IP==>");
                List<string> ipAddressList = new List<string>();
                List<string> gatewayAddressList = new List<string>();
                bool isFindExternal = false;
                Microsoft.Exchange.Data.Mime.Header[] headers =
                                        e.MailItem.Message.MimeDocument.RootPart.Headers.FindAll(HeaderId.Received);
                for (int i = 0; i < headers.Length; i++)
                {
                    // A header whose parsing throws is skipped silently, so one malformed Received
                    // line does not stop the walk.
                    try
                    {
                        LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "Received Header! : {0}", headers[i].Value));
                        JalvaRia.Net.Mail.ReceivedTimeStamp receive
                                = new JalvaRia.Net.Mail.ReceivedTimeStamp(headers[i].Value);
                        IPAddress ipAddress;
                        // Headers without a parsable remote address, private addresses and the
                        // server's own local address are skipped, since none of them identifies an
                        // outside sender.
                        if (!IPAddress.TryParse(receive.RemoteAddress, out ipAddress))
                        {
                            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "Failed to parse the RemoteAddress : {0}", receive.RemoteAddress));
                            continue;
                        }
                        if (IPSubnet.IsPrivateAddress(ipAddress.GetAddressBytes()))
                        {
                            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "Skip: Private address : {0}", receive.RemoteAddress));
                            continue;
                        }
                        if (ipAddress.Equals(e.SmtpSession.LocalEndPoint.Address))
                        {
                            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "Skip: Local address : {0}", receive.RemoteAddress));
                            continue;
                        }
                        // Exchange internal device check
                        // But not inner-EdgeTransport server.
                        if (!IsIgnoredGatewayIPAddressesForSpfCheck(receive.RemoteAddress)
                            && !IsIgnoredGatewayDomain(receive.RemoteDomain))
                        {
                            // A hop counts as external only when neither its IP nor its remote
                            // domain matches an ignored gateway entry.
                            ipAddressList.Add(receive.RemoteAddress);
                            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "IPAddressList== {0}", receive.RemoteAddress));
                            // first external IP is ephemeral address.
                            if (!isFindExternal)
                            {
                                // Only the first external hop replaces sourceIP, so the later
                                // trust and block checks test that hop; clientHelloDomain takes
                                // the hop's remote domain only when it holds no '@', which keeps
                                // an envelope address but replaces a bare HELO name.
                                sourceIP = receive.RemoteAddress;
                                if (clientHelloDomain.IndexOf('@') == -1)
                                {
                                    clientHelloDomain = receive.RemoteDomain;
                                }
                                LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "========================================: {0} {1}", sourceIP, clientHelloDomain));
                                isFindExternal = true;
                            }
                        }
                        else
                        {
                            gatewayAddressList.Add(receive.RemoteAddress);
                            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "GatewayAddressList== {0}", receive.RemoteAddress));
                        }
                    }
                    catch
                    {
                        // Fail to parse ip address.
                    }
                }

                string[] iPAddresses = new string[ipAddressList.Count + gatewayAddressList.Count];
                for (int i = 0; i < ipAddressList.Count; i++)
                {
                    iPAddresses[i] = ipAddressList[i];
                }
                int idx = ipAddressList.Count;
                for (int i = 0; i < gatewayAddressList.Count; i++)
                {
                    iPAddresses[i + idx] = gatewayAddressList[i];
                }
                // When every header was skipped, the current sourceIP is the only candidate, so
                // the returned array is never empty.
                if (iPAddresses.Length == 0)
                {
                    // when dont find it(in your case, noway), set $_.RemoteEndPoint.Address to.
                    iPAddresses = new string[] { sourceIP };
                }

                return iPAddresses;
            }
        }

        private bool IsIgnoredGatewayIPAddressesForSpfCheck(string target)
        {
            foreach (string gateway in ConfigReader.Instance.IgnoredGatewayIPAddressesForSpfCheck)
            {
                LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "Check Gateway: [{0}]'-'[{1}]", target, gateway));
                string gatewayIP = gateway;
                if (gateway.IndexOf('/') == -1)
                {
                    gatewayIP += @"/32";
                }
                IPSubnet subnet = new IPSubnet(gatewayIP);
                if (subnet.Contains(target))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Checks whether the name matches an ignored gateway name
        /// </summary>
        /// <param name="target">Target for checking</param>
        /// <returns>If the name is an ignored gateway, Return true,  else Return false.</returns>
        private bool IsIgnoredGatewayDomain(string target)
        {
            // An exception, such as from an invalid pattern, is logged, ends the scan and yields
            // false, so later entries are not tried.
            try
            {
                foreach (string ignoreDomain in ConfigReader.Instance.IgnoredGatewayNameForSpfCheck)
                {
                    LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "Check Gateway: [[{0}]'-'[{1}]]", target, ignoreDomain));
                    string checkDomain = ignoreDomain;
                    // An entry longer than two characters with a slash at both ends is a
                    // case-insensitive regular expression on its inner text, e.g.
                    // "/example\.net$/" becomes example\.net$; anything else, including "//", must
                    // equal the target ignoring case. The other list checks in this class use the
                    // same convention.
                    if (checkDomain.Length > 2 && checkDomain[0] == '/' && checkDomain[checkDomain.Length - 1] == '/') {
                        // its a regular expression.
                        checkDomain = checkDomain.Substring(1, checkDomain.Length - 2);
                        Regex regex = new Regex(checkDomain, RegexOptions.IgnoreCase);
                        if (regex.IsMatch(target))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        if (string.Compare(checkDomain, target, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebugInfo("Failed IsIgnoredGatewayDomain");
                LogDebugInfo(ex.ToString());
            }
            return false;
        }
        private bool IsBlockedBySourceIP(
                        ReceiveMessageEventSource source,
                        string sourceIPwithAny,
                        string clientHelloDomain)
        {
            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "Check "));
            Dictionary<string, SmtpRejectionConfig> blocks = ConfigReader.Instance.BlockedIPAddresses;
            foreach (string block in blocks.Keys)
            {
                LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "Check [{0}]", block));

                string blockIP = block;
                if (block.IndexOf('/') == -1)
                {
                    blockIP += @"/32";
                }

                IPSubnet subnet = new IPSubnet(blockIP);
                if (subnet.Contains(sourceIPwithAny))
                {
                    SmtpRejectionConfig config = blocks[block];
                    string rejectMessage = config.ResponseMessage.Replace(CONFIG_TOKEN_IP, sourceIPwithAny)
                                            + "(block)";
                    rejectMessage = rejectMessage.Replace(CONFIG_TOKEN_HELLO, clientHelloDomain);
                    source.RejectMessage(new SmtpResponse(
                        config.StatusCode, 
                        config.EnhancedStatusCode,
                        new string[] { rejectMessage }));
                    return true;
                }
                
            }
            return false;
        }
        /// <summary>
        /// Matches the envelope sender string against BlockedSenderOrHeloDomain: entries containing
        /// '@' are compared with the whole address, all other entries with the value
        /// GetDomainOrAddressDomain returns for it. Errors are logged and mean not blocked.
        /// </summary>
        private bool IsBlockedBySenderOrHeloDomain(ReceiveMessageEventSource source, string mailFrom)
        {
            string domain = MailAddress.GetDomainOrAddressDomain(mailFrom);
            // When the string has no '@', as with a HELO fallback, address is empty and every
            // address-form entry is skipped by the length check below.
            string address = mailFrom.IndexOf('@') == -1 ? "" : mailFrom;

            LogDebugInfo("Start IsBlockedBySenderOrHeloDomain()");
            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "IsBlockedBySenderOrHeloDomain: {0} {1} {2}", mailFrom, address, domain));

            try
            {
                Dictionary<string, SmtpRejectionConfig> blocks = ConfigReader.Instance.BlockedSenderOrHeloDomain;
                foreach (string block in blocks.Keys)
                {
                    string target = block.IndexOf('@') != -1 ? address : domain;
                    LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "IsBlockedBySenderOrHeloDomain [{0}]'-'[{1}]", block, target));
                    if (target.Length == 0)
                    {
                        continue;
                    }
                    string checkAddress = block;
                    bool isRegex = (checkAddress.Length > 2 && checkAddress[0] == '/' && checkAddress[checkAddress.Length - 1] == '/');
                    bool isBlocking = false;
                    if (isRegex)
                    {
                        checkAddress = checkAddress.Substring(1, checkAddress.Length - 2);
                        Regex regex = new Regex(checkAddress, RegexOptions.IgnoreCase);
                        isBlocking = regex.IsMatch(target);
                    }
                    else
                    {
                        isBlocking = (string.Compare(checkAddress, target, StringComparison.OrdinalIgnoreCase) == 0);
                    }
                    if (isBlocking)
                    {
                        SmtpRejectionConfig config = blocks[block];
                        // Only %IP% is replaced here, and it receives the matched address or
                        // domain rather than an IP; e.g. if the derived domain is spam.example and
                        // the text is "%IP% refused", the reply is "spam.example refused(block)".
                        string rejectMessage = config.ResponseMessage.Replace(CONFIG_TOKEN_IP, target)
                                                 + "(block)";
                        source.RejectMessage(new SmtpResponse(
                            config.StatusCode,
                            config.EnhancedStatusCode,
                            new string[] { rejectMessage }));
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebugInfo("Failed IsBlockedBySenderOrHeloDomain()");
                LogDebugInfo(ex.ToString());
            }
            return false;

        }


        /// <summary>
        /// Receives the envelope sender or HELO fallback and reports a match when it equals
        /// "testmessage" or "tmail" ignoring case; the caller then accepts such messages unchecked.
        /// </summary>
        private bool CheckException(EndOfDataEventArgs e, string mailFrom)
        {
            LogDebugInfo("Start CheckException()");
            return (string.Compare(mailFrom, "testmessage", StringComparison.OrdinalIgnoreCase) == 0)
                || (string.Compare(mailFrom, "tmail", StringComparison.OrdinalIgnoreCase) == 0);
        }
        /// <summary>
        /// Returns true only for a non-anonymous session whose AntispamBypass flag is set and whose
        /// connecting IP is not in ExcludedOrganizationIPAddresses, so that list forces checking
        /// for specific authenticated peers.
        /// </summary>
        private bool CheckBypass(EndOfDataEventArgs e)
        {
            LogDebugInfo("Start CheckBypass()");
            // Anonymous sessions are never bypassed, whatever the AntispamBypass flag says.
            if (e.SmtpSession.AuthenticationSource == AuthenticationSource.Anonymous)
            {
                return false;
            }
            if (!e.SmtpSession.AntispamBypass)
            {

                return false;
            }
            string organizationIP = e.SmtpSession.RemoteEndPoint.Address.ToString();
            // If reading or parsing the exclusion list throws, the error is logged and the session
            // is still bypassed.
            try
            {
                foreach (string bypassIP in ConfigReader.Instance.ExcludedOrganizationIPAddresses)
                {
                    LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "Check [{0}]", bypassIP));
                    string bypassIPTmp = bypassIP;
                    if (bypassIP.IndexOf('/') == -1)
                    {
                        bypassIPTmp += @"/32";
                    }
                    IPSubnet subnet = new IPSubnet(bypassIPTmp);
                    if (subnet.Contains(organizationIP))
                    {
                        LogDebugInfo("don't BYPASS!!!!");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebugInfo("Failed CheckBypass()");
                LogDebugInfo(ex.ToString());
            }
            return true;
        }
        private bool IsTrustedSenderOrDomain(string mailFrom)
        {
            string domain = MailAddress.GetDomainOfAddress(mailFrom);

            LogDebugInfo("Start IsTrustedSenderOrDomain()");
            try
            {
                foreach (string trusted in ConfigReader.Instance.TrustedSenderOrDomain)
                {
                    LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "TrustedSenderOrDomain [{0}]", trusted));
                    string target = trusted.IndexOf('@') != -1 ? mailFrom : domain;
                    string checkAddress = trusted;
                    if (checkAddress.Length > 2 && checkAddress[0] == '/' && checkAddress[checkAddress.Length - 1] == '/')
                    {
                        checkAddress = checkAddress.Substring(1, checkAddress.Length - 2);
                        Regex regex = new Regex(checkAddress, RegexOptions.IgnoreCase);
                        if (regex.IsMatch(target))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        if (string.Compare(checkAddress, target, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebugInfo("Failed IsTrustedSenderOrDomain()");
                LogDebugInfo(ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// Subnet test of the source IP against TrustedIPAddresses with the same /32 default for
        /// bare addresses; an exception ends the scan and returns false.
        /// </summary>
        private bool IsTrustedIPAddresses(string sourceIP)
        {
            LogDebugInfo("Start IsTrustedIPAddresses()");
            try
            {
                foreach (string trusted in ConfigReader.Instance.TrustedIPAddresses)
                {
                    LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "TrustedIPAddresses [{0}]", trusted));
                    string trustedIP = trusted;
                    if (trusted.IndexOf('/') == -1)
                    {
                        trustedIP += @"/32";
                    }
                    IPSubnet subnet = new IPSubnet(trustedIP);
                    if (subnet.Contains(sourceIP))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebugInfo("Failed IsTrustedIPAddresses()");
                LogDebugInfo(ex.ToString());
            }
            return false;
        }
        private DkimAgentLogLevel GetLogLevel(
            string mailFrom, 
            string sourceIP)
        {
            DkimAgentLogLevel currentLevel = ConfigReader.Instance.LogLevel;

            string tracking = ConfigReader.Instance.TrackingSender;
            string trackingIP = ConfigReader.Instance.TrackingSourceIP;
            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "TrackingSender   : {0}", tracking));
            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "TrackingSourceIP : {0}", trackingIP));
            if (currentLevel == DkimAgentLogLevel.FullDebug)
            {
                // fully debug
                return currentLevel;
            }
            bool containMailFrom = false;
            if (string.Compare(tracking, CONFIG_VALUE_ALL, StringComparison.Ordinal) == 0 ||
                string.Compare(tracking, mailFrom, StringComparison.OrdinalIgnoreCase) == 0)
            {
                containMailFrom = true;
            }

            bool containSourceIP = false;
            if (string.Compare(trackingIP, CONFIG_VALUE_ALL, StringComparison.Ordinal) == 0 ||
                string.Compare(trackingIP, sourceIP, StringComparison.OrdinalIgnoreCase) == 0)
            {
                containSourceIP = true;
            }
            if (!(containMailFrom & containSourceIP))
            {
                return DkimAgentLogLevel.OnlyError;
            }
            return DkimAgentLogLevel.FullDebug;
        }
        /// <summary>
        /// Prefers the header Sender address over the header From address, each stripped of angle
        /// brackets and spaces; returns empty when neither is set.
        /// </summary>
        private string SelectSenderAddress(EndOfDataEventArgs e)
        {
            string senderAddress = (e.MailItem.Message.Sender == null || string.IsNullOrEmpty(e.MailItem.Message.Sender.SmtpAddress))
                        ? string.Empty : e.MailItem.Message.Sender.SmtpAddress.Trim(ADDRESS_TRIM.ToCharArray());
            string fromAddress = (e.MailItem.Message.From == null || string.IsNullOrEmpty(e.MailItem.Message.From.SmtpAddress))
                        ? string.Empty : e.MailItem.Message.From.SmtpAddress.Trim(ADDRESS_TRIM.ToCharArray());
            if (!string.IsNullOrEmpty(senderAddress))
            {
                return senderAddress;
            }
            return fromAddress;
        }
        /// <summary>
        /// Uses the envelope MAIL FROM address stripped of angle brackets and spaces, and falls
        /// back to the session HELO domain when trimming leaves nothing; the result is never null.
        /// </summary>
        private string SelectMailFrom(EndOfDataEventArgs e)
        {
            string mailFrom = e.MailItem.FromAddress.ToString().Trim(ADDRESS_TRIM.ToCharArray());
            if (string.IsNullOrEmpty(mailFrom))
            {
                mailFrom = (string.IsNullOrEmpty(e.SmtpSession.HelloDomain)) ? string.Empty : e.SmtpSession.HelloDomain;
            }
            if (string.IsNullOrEmpty(mailFrom))
            {
                mailFrom = string.Empty;
            }
            return mailFrom;
        }
        /// <summary>
        /// Logs the untrimmed envelope and header addresses, so they can be compared with the
        /// trimmed values the checks use.
        /// </summary>
        private void LogDebugMailItem(EndOfDataEventArgs e)
        {
            string mailFrom = e.MailItem.FromAddress.ToString();

            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "MailItem.Message.IsSystemMessage : {0}", e.MailItem.Message.IsSystemMessage));
            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "MailItem.OriginalAuthenticator : {0}", (e.MailItem.OriginalAuthenticator == null) ? string.Empty : e.MailItem.OriginalAuthenticator));
            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "MailItem.FromAddress   : {0}", mailFrom));

            string senderAddress = (e.MailItem.Message.Sender == null || string.IsNullOrEmpty(e.MailItem.Message.Sender.SmtpAddress))
                        ? string.Empty : e.MailItem.Message.Sender.SmtpAddress;
            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "MailItem.Message.Sender: {0}", senderAddress));

            string fromAddress = (e.MailItem.Message.From == null || string.IsNullOrEmpty(e.MailItem.Message.From.SmtpAddress))
                        ? string.Empty : e.MailItem.Message.From.SmtpAddress;
            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "MailItem.Message.From  : {0}", fromAddress));
        }
        /// <summary>
        /// Logs the session properties that the bypass, trust and IP selection decisions depend on.
        /// </summary>
        private void LogDebugEventArgs(EndOfDataEventArgs e)
        {
            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "SmtpSession.AuthenticationSource:       : {0}", e.SmtpSession.AuthenticationSource));
            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "SmtpSession.AntispamBypass             : {0}", e.SmtpSession.AntispamBypass));
            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "SmtpSession.IsExternalConnection       : {0}", e.SmtpSession.IsExternalConnection));
            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "SmtpSession.LocalEndPoint.ToString()   : {0}", e.SmtpSession.LocalEndPoint.ToString()));
            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "SmtpSession.LastExternalAddress        : {0}", (e.SmtpSession.LastExternalIPAddress != null) ? e.SmtpSession.LastExternalIPAddress.ToString() : "No value"));
            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "SmtpSession.HelloDomain                : {0}", (string.IsNullOrEmpty(e.SmtpSession.HelloDomain) ? "No value" : e.SmtpSession.HelloDomain)));
            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "SmtpSession.LocalEndPoint.Address.ToString()          : {0}", e.SmtpSession.LocalEndPoint.Address.ToString()));
            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "SmtpSession.RemoteEndPoint.Address.ToString()         : {0}", e.SmtpSession.RemoteEndPoint.Address.ToString()));
        }

        /// <summary>
        /// Check block by Spf, Dkim, Dmarc result
        /// </summary>
        /// <param name="source">ReceiveMessageEventSource</param>
        /// <param name="context">DmarcAuthenticationContext</param>
        /// <param name="sourceIP">string</param>
        /// <param name="clientHelloDomain">string</param>
        /// <param name="mailFrom">string</param>
        private bool IsBlockedByResult(ReceiveMessageEventSource source, DmarcAuthenticationContext context, 
                                    string sourceIP, string clientHelloDomain, string mailFrom)
        {
            // Checks run SPF, then DKIM, then DMARC; the first configured result that is not
            // ignored rejects the message, and later checks are not reached.
            LogDebugInfo("Start IsBlockedByResult()");
            // Spf
            Dictionary<SpfResult, SmtpRejectionConfig> spfResult = ConfigReader.Instance.SpfResultToReject;
            // An SPF result listed in SpfResultToReject rejects unless the header sender's domain
            // or the SPF sender domain is on IgnoreSpfResultDomains.
            if (spfResult.ContainsKey(context.SpfContext.Result))
            {
                // trusted and block optional
                if (IsIgnored(mailFrom, context.SpfContext.SenderDomain, IgnoreType.Spf))
                {
                    LogDebugInfo("Ignored Spf domain");
                }
                else
                {
                    SmtpRejectionConfig config = spfResult[context.SpfContext.Result];
                    // SPF texts replace %IP% with the matched IP and %MAILFROM% with the envelope
                    // sender string, whereas the DKIM and DMARC texts below replace %HELO% with
                    // the header sender.
                    string rejectMessage = config.ResponseMessage.Replace(CONFIG_TOKEN_IP, sourceIP)
                                            + "(block)";
                    rejectMessage = rejectMessage.Replace(CONFIG_TOKEN_MAILFROM, clientHelloDomain);
                    source.RejectMessage(new SmtpResponse(
                        config.StatusCode,
                        config.EnhancedStatusCode,
                        new string[] { rejectMessage }));
                    return true;
                }
            }

            LogDebugInfo("End check Spf");
            // Dkim
            Dictionary<DkimResult, SmtpRejectionConfig> dkimResult = ConfigReader.Instance.DkimResultToReject;
            // The DKIM ignore test uses the signing domain as the result domain.
            if (dkimResult.ContainsKey(context.DkimContext.Result))
            {
                if (IsIgnored(mailFrom, context.DkimContext.Dkim.Domain, IgnoreType.Dkim))
                {
                    LogDebugInfo("Ignored Dkim Domain");
                }
                else
                {
                    SmtpRejectionConfig config = dkimResult[context.DkimContext.Result];
                    string rejectMessage = config.ResponseMessage.Replace(CONFIG_TOKEN_IP, sourceIP)
                                            + "(block)";
                    rejectMessage = rejectMessage.Replace(CONFIG_TOKEN_HELLO, mailFrom);
                    source.RejectMessage(new SmtpResponse(
                        config.StatusCode,
                        config.EnhancedStatusCode,
                        new string[] { rejectMessage }));
                    return true;
                }
            }
            LogDebugInfo("End check Dkim");
            // Dmarc
            DmarcRejectOption dmarcAction = GetDmarcAction(context);
            Dictionary<DmarcRejectOption, SmtpRejectionConfig> dmarcResult = ConfigReader.Instance.DmarcResultToReject;
            // A failure whose policy is reject or quarantine falls back to the plain fail entry
            // when its specific option is not configured. Example: p=reject with only fail
            // configured uses the fail response; with failAndPolicyIsReject configured, that entry
            // is used instead.
            if (dmarcAction == DmarcRejectOption.failAndPolicyIsReject || dmarcAction == DmarcRejectOption.failAndPolicyIsQuarantine)
            {
                // there isn`t failAndPolicyIsReject and failAndPolicyIsQuarantine in ConfigReader.Instance.DmarcResultToReject
                if (!dmarcResult.ContainsKey(dmarcAction))
                {
                    LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "There isn't the Config DmarcResultToReject setting. <- {0}", dmarcAction.ToString()));
                    dmarcAction = DmarcRejectOption.fail;
                }
            }
            if (dmarcResult.ContainsKey(dmarcAction))
            {
                // The DMARC ignore test uses the domain that DMARC evaluated.
                if (IsIgnored(mailFrom, context.Domain, IgnoreType.Dmarc))
                {
                    LogDebugInfo("Ignored Dmarc domain");
                }
                else
                {
                    SmtpRejectionConfig config = dmarcResult[dmarcAction];
                    string rejectMessage = config.ResponseMessage.Replace(CONFIG_TOKEN_IP, sourceIP)
                                            + "(block)";
                    rejectMessage = rejectMessage.Replace(CONFIG_TOKEN_HELLO, mailFrom);
                    source.RejectMessage(new SmtpResponse(
                        config.StatusCode,
                        config.EnhancedStatusCode,
                        new string[] { rejectMessage }));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Check whether the domain is in the ignore list of the result type
        /// </summary>
        private bool IsIgnored(string from, string check, IgnoreType type)
        {
            string fromDomain = MailAddress.GetDomainOfAddress(from);
            LogDebugInfo("Start IsIgnored()");
            try
            {
                // Starts as an empty list, so a type with no case below ignores nothing.
                IEnumerable<string> ignoreList = new string[]{};
                switch(type)
                {
                    case IgnoreType.Spf:
                        ignoreList = ConfigReader.Instance.IgnoreSpfResultDomains;
                        break;
                    case IgnoreType.Dkim:
                        ignoreList = ConfigReader.Instance.IgnoreDkimResultDomains;
                        break;
                    case IgnoreType.Dmarc:
                        ignoreList = ConfigReader.Instance.IgnoreDmarcResultDomains;
                        break;
                }
                foreach (string ignore in ignoreList)
                {
                    LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "IgnoreLogic [{0}]", ignore));
                    string checkAddress = ignore;
                    if (checkAddress.Length > 2 && checkAddress[0] == '/' && checkAddress[checkAddress.Length - 1] == '/')
                    {
                        checkAddress = checkAddress.Substring(1, checkAddress.Length - 2);
                        Regex regex = new Regex(checkAddress, RegexOptions.IgnoreCase);
                        if (regex.IsMatch(fromDomain))
                        {
                            return true;
                        }
                        if (string.Compare(check, fromDomain, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // it has been checked before. / @fromdomain(dotall)
                            continue;
                        }
                        if (regex.IsMatch(check))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        if (string.Compare(checkAddress, fromDomain, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            return true;
                        }
                        if (string.Compare(check, fromDomain, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // it has been checked before. / @fromdomain(dotall)
                            continue;
                        }
                        if (string.Compare(checkAddress, check, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "Failed IsIgnored() <- {0}", type));
                LogDebugInfo(ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// Maps the DMARC evaluation to a reject option. For fail, the p policy applies unless the
        /// evaluated domain differs from its organizational domain and an sp tag is present, in
        /// which case sp applies; e.g. a.example.com under example.com with p=none and sp=reject
        /// yields failAndPolicyIsReject. Temperror, permerror and none map to their own options,
        /// and any other result, such as pass, maps to noreject.
        /// </summary>
        private DmarcRejectOption GetDmarcAction(DmarcAuthenticationContext context)
        {
            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "Start GetDmarcAction()\n    result : <{0}> \n     text : <{1}>", context.Result.ToString(), context.DmarcText));
            if (context.Result == DmarcResult.fail)
            {
                DmarcReceiverPolicy policy = context.Dmarc.ReceiverPolicy;
                // Equal domains, ignoring case, mean the evaluated domain is itself the
                // organizational one, so p stays in force.
                if (string.Compare(context.Domain, context.OrganizationalDomain, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    // Use sp tag if the domain is a sub domain.
                    if (context.Dmarc.sp.Length > 0)
                    {
                        policy = context.Dmarc.SubReceiverPolicy;
                    }
                }
                if (policy == DmarcReceiverPolicy.reject)
                {
                    return DmarcRejectOption.failAndPolicyIsReject;
                }
                if (policy == DmarcReceiverPolicy.quarantine)
                {
                    return DmarcRejectOption.failAndPolicyIsQuarantine;
                }
                return DmarcRejectOption.fail;
            }
            if (context.Result == DmarcResult.temperror)
            {
                return DmarcRejectOption.temperror;
            }
            if (context.Result == DmarcResult.permerror)
            {
                return DmarcRejectOption.permerror;
            }
            if (context.Result == DmarcResult.none)
            {
                return DmarcRejectOption.none;
            }
            return DmarcRejectOption.noreject;
        }

        /// <summary>
        /// Check the boolean of property "BodyHashError"
        /// </summary>
        private void AfterSpfDkimCheckedCallback(
                    DmarcAuthenticator dmarcAuthenticator,
                    DmarcAuthenticationContext dmarcContext,
                    SpfAuthenticationContext spfContext,
                    DkimAuthenticationContext dkimContext)

        {
            // With IgnoreBodyHashError set, a signature can report pass although its body hash did
            // not verify; such a pass becomes fail here unless the sender or signing domain is on
            // IgnoreBodyHashErrorDomains. Lines go to the DMARC log builder, so they appear in the
            // authenticator log copied into the per-message log.
            if (!dkimContext.BodyHashVerified)
            {
                if (dkimContext.Result == DkimResult.pass)
                {
                    dmarcContext.LogBuilder.Write("Check the ignorable body hash. Start IsIgnoreBodyHashError()");
                    // In this case, the status is "pass", thus change the status to "fail".
                    if (!IsIgnoreBodyHashError(dmarcContext.LogBuilder, dkimContext.SenderOrFromAddress, dkimContext.Dkim.Domain))
                    {
                        dmarcContext.LogBuilder.Write("Change Pass to Fail");
                        dmarcContext.LogBuilder.Write("Finish Authentication");

                        // Only the DKIM context handed to the callback is changed; verified body
                        // hashes and non-pass results are left as they are.
                        dkimContext.Result = DkimResult.fail;
                        return;
                    }
                    dmarcContext.LogBuilder.Write("Ignore BodyHashError");
                    dmarcContext.LogBuilder.Write("Finish checking IsIgnoreBodyHashError");
                }
            }
        }

        /// <summary>
        /// Check whether the body hash error of the domain can be ignored
        /// </summary>
        private bool IsIgnoreBodyHashError(SimpleLogBuilder logBuilder, string from, string check)
        {
            // Uses the same two-step match as IsIgnored: each entry is tested against the sender
            // address's domain, then against the signing domain unless the two are equal.
            // Exceptions are written to the DMARC log and count as not ignorable, which keeps the
            // downgrade to fail.
            string fromDomain = MailAddress.GetDomainOfAddress(from);

            logBuilder.Write("Start IsIgnoreBodyHashError()");
            try
            {
                // only checked in the case that the status is pass.
                foreach (string ignore in ConfigReader.Instance.IgnoreBodyHashErrorDomains)
                {
                    logBuilder.Write(string.Format(CultureInfo.InvariantCulture, "IgnoreLogic [{0}]", ignore));
                    string checkAddress = ignore;
                    if (checkAddress.Length > 2 && checkAddress[0] == '/' && checkAddress[checkAddress.Length - 1] == '/')
                    {
                        checkAddress = checkAddress.Substring(1, checkAddress.Length - 2);
                        Regex regex = new Regex(checkAddress, RegexOptions.IgnoreCase);
                        if (regex.IsMatch(fromDomain))
                        {
                            return true;
                        }
                        if (string.Compare(check, fromDomain, StringComparison.OrdinalIgnoreCase) != 0 && regex.IsMatch(check))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        if (string.Compare(checkAddress, fromDomain, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            return true;
                        }
                        if (string.Compare(check, fromDomain, StringComparison.OrdinalIgnoreCase) != 0 && string.Compare(checkAddress, check, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logBuilder.Write("Failed IsIgnoreBodyHashError()");
                logBuilder.Write(ex.ToString());
            }
            return false;
        }
        // Make a new header
        private void AddReceivedSPF(DmarcAuthenticationContext context, MailItem mailItem, byte[] mime)
        {
            LogDebugInfo("Start AddReceivedSPF()");

            // The topmost Received header supplies the receiving domain written into both headers,
            // or "unknown".
            string localDomain = GetLocalDomain(mailItem);

            // Create Header and the content
            string headerValue = CorrectHeaderForMicrosoftExchange(ReceivedSPF.ToHeader(context.SpfContext, localDomain));
            // headerValue joins the ToHeader forms of both results and is only written to the
            // debug log; the inserted headers below use the ToString forms instead.
            headerValue += WHITESPACE;
            headerValue += CorrectHeaderForMicrosoftExchange(AuthenticationResult.ToHeader(context, localDomain));
            headerValue += WHITESPACE;

            LogDebugInfo(string.Format(CultureInfo.InvariantCulture, "ADD HEADER: {0}", headerValue));

            // Each header value is flattened to one line by CorrectHeaderForMicrosoftExchange
            // before it is assigned.
            Microsoft.Exchange.Data.Mime.Header headerForADBefore20 = Microsoft.Exchange.Data.Mime.Header.Create("Received-SPF");
            headerForADBefore20.Value = CorrectHeaderForMicrosoftExchange(ReceivedSPF.ToString(context.SpfContext, localDomain));
            Microsoft.Exchange.Data.Mime.Header headerForAD20AndAfter = Microsoft.Exchange.Data.Mime.Header.Create(HEADER_DMARCRESULT);
            headerForAD20AndAfter.Value = CorrectHeaderForMicrosoftExchange(AuthenticationResult.ToString(context, localDomain));

            // Set Header
            mailItem.Message.RootPart.Headers.InsertBefore(headerForAD20AndAfter, mailItem.Message.RootPart.Headers.FirstChild);
            // Both inserts go before the current first header, so inserting Received-SPF second
            // puts it on top: the final order is Received-SPF, Authentication-Results, then the
            // original headers.
            mailItem.Message.RootPart.Headers.InsertBefore(headerForADBefore20, mailItem.Message.RootPart.Headers.FirstChild);
        }

        private string CorrectHeaderForMicrosoftExchange(string header)
        {
            string[] orgheaders = header.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < orgheaders.Length; i++)
            {
                string eheader = orgheaders[i].Trim();
                if (!string.IsNullOrEmpty(eheader))
                {
                    sb.Append(eheader);
                    sb.Append(";");
                }
            }
            return sb.ToString().TrimEnd(TRIM_EOL.ToCharArray());
        }
        /// <summary>
        /// Search the local domain name of the mail receiving from the first Received header.
        /// </summary>
        /// <param name="mailItem"></param>
        /// <returns></returns>
        private string GetLocalDomain(MailItem mailItem)
        {
            // Only the first Received header is parsed; a missing header and an empty local domain
            // both give "unknown".
            Microsoft.Exchange.Data.Mime.Header receivedHeader = mailItem.Message.RootPart.Headers.FindFirst(HeaderId.Received);
            if (receivedHeader == null)
            {
                return NO_VALUE;
            }
            ReceivedTimeStamp ts = new ReceivedTimeStamp(receivedHeader.Value);
            if (!string.IsNullOrEmpty(ts.LocalDomain))
            {
                return ts.LocalDomain;
            }
            return NO_VALUE;
        }

		#endregion

        #region key code

        // StreamToByte
        private byte[] StreamToByte(Stream stream)
        {
            // The buffer is sized from stream.Length, so this needs a stream that supports Length.
            byte[] content = new byte[stream.Length];
            int contentLength = content.Length;
            int offset = 0;
            int len = 0;
            while (true)
            {
                // Read may return fewer bytes than asked, so the loop keeps reading into the
                // remaining space until the buffer is full or Read returns 0.
                len = stream.Read(content, offset, contentLength);
                offset += len;
                contentLength -= len;
                if (len > 0)
                {
                    if (contentLength > 0)
                    {
                        continue;
                    }
                }
                break;
            }
            return content;

        }
        /// <summary>
        /// Reads the root part's MessageRange through reflection and copies its Length bytes with
        /// ReadBytes(0, buffer, 0, length). Any exception on the way propagates to GetMailBody,
        /// which then falls back to the MIME read stream.
        /// </summary>
        private byte[] GetTopRangeMime(MailItem mail)
        {
            Microsoft.Exchange.Data.Mime.MimePart rootPart = mail.Message.MimeDocument.RootPart;
            object messageRange = ReflectionHelper.GetPropertyValue<object>(rootPart, "MessageRange");
            if (messageRange == null)
            {
                LogDebugInfo("GetTopRangeMime FAILED");
            }
            long length = ReflectionHelper.GetPropertyValue<long>(messageRange, "Length");
            byte[] content = new byte[length];
            ReflectionHelper.InvokeMethod(messageRange, "ReadBytes", new object[] { 0, content, 0, content.Length });
            return content;
        }
        /// <summary>
        /// Tries the reflection path first and, on any exception, reads the whole message through
        /// GetMimeReadStream; on that path the stream is closed on success and disposed in every
        /// case.
        /// </summary>
        private byte[] GetMailBody(MailItem mail)
        {
            Stream stream = null;
            try
            {
                return GetTopRangeMime(mail);
            }
            catch (Exception ex)
            {
                LogDebugInfo("Failed to call the internal method.(GetTopRangeMime)");
                // Try old method
                LogDebugInfo(ex.ToString());
                stream = mail.GetMimeReadStream();
                try
                {
                    byte[] ret = StreamToByte(stream);
                    stream.Close();
                    return ret;

                }
                finally {
                    if (stream != null) {
                        stream.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Writes raw bytes into the current per-message log, whether message content or UTF-8
        /// encoded debug text.
        /// </summary>
        private void LogMailBody(byte[] body)
        {
            LogManager.CurrentLog.WriteBytes(body);
        }

        /// <summary>
        /// Every debug line goes into the current per-message log whatever the level; whether it
        /// survives is decided in the finally block of EndOfDataEventImplement. Empty strings are
        /// dropped before encoding.
        /// </summary>
        private void LogDebugInfo(string value)
        {
            if (value.Length == 0)
            {
                return;
            }
            LogMailBody(Encoding.UTF8.GetBytes(value));
        }
        #endregion
	}
}
