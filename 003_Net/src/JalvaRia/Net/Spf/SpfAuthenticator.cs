using System;
using System.Collections.Generic;
using JalvaRia.Net.Data;
using JalvaRia.Net.Dns;
using JalvaRia.Net.Log;
using JalvaRia.Net.Mail;
using System.Net;

namespace JalvaRia.Net.Spf
{
    /// <summary>
    /// This class checks for an SPF record to figure out an envelope sender from which a message seems to be sent.
    /// </summary>
    public class SpfAuthenticator
    {

        /// <summary>An object that an implementation of the IDnsQueryProvider interface</summary>
        private IDnsQueryProvider _DnsProvider = null;

        /// <summary>A state flag to disable a check using PTR record for performance tuning</summary>
        private bool _DisablePtrCheck = false;

        /// <summary>A state of the SPF authentication</summary>
        private SpfAuthenticationContext _Context = null;


        /// <summary>
        /// Uses the default DNS provider
        /// </summary>
        public SpfAuthenticator()
        {
            // Nothing to do
        }


        /// <summary>
        /// Uses a specified DNS query provider
        /// </summary>
        public SpfAuthenticator(IDnsQueryProvider dnsProvider)
        {
            _DnsProvider = dnsProvider;
        }


        /// <summary>
        /// Gets or sets DNS provider for SPF authentication
        /// </summary>
        public IDnsQueryProvider DnsProvider
        {
            get
            {
                if (_DnsProvider == null)
                {
                    // The default provider is created lazily on first use, and only when none was
                    // given to the constructor or setter.
                    _DnsProvider = new DnsPInvokeProvider();
                }

                return _DnsProvider;
            }

            set { _DnsProvider = value;  }
        }


        /// <summary>
        /// Gets or sets a value of a state flag to disable a check using PTR record for performance tuning
        /// </summary>
        /// <remarks>
        /// Important - Note that the use of SPF PTR check is *not* recommended (section 5.5.)
        /// </remarks>
        public bool DisablePtrCheck
        {
            get { return _DisablePtrCheck;  }
            set { _DisablePtrCheck = value; }
        }


        /// <summary>
        /// Gets the current context and resets it for the next authentication
        /// </summary>
        private SpfAuthenticationContext Snapshot()
        {
            // Reading Context creates a fresh context if none exists yet.
            SpfAuthenticationContext ctx = Context;

            // Clearing the field makes the next Authenticate start with a zero lookup count, an
            // empty log and result none. The caller keeps the returned object.
            _Context = null;

            return ctx;
        }


        /// <summary>
        /// Parses a modifier string that following a string "mechanism"
        /// </summary>
        private SpfMechanismArgs ParseMechString(string input)
        {
            SpfMechanismArgs spmech = default(SpfMechanismArgs);
            spmech.CidrText = string.Empty;
            spmech.Target = string.Empty;

            string target = input;

            // Splits a string
            int index = target.LastIndexOf("/");
            // The last "/" is used, so a domain or address before it keeps any earlier characters
            // intact.
            if(index != -1)
            {
                spmech.CidrText = target.Substring(index + 1).Trim();
                target = target.Substring(0, index);
            }


            // Returns a string that a "mechanism" have
            index = target.IndexOf(':');
            // The first ":" is used, so "ip6:2001:db8::" keeps every colon of the address in
            // Target. Without a ":", Target stays empty and Targets stays null.
            if (index != -1)
            {
                spmech.Target = target.Substring(index + 1).Trim();

                if (!(string.IsNullOrEmpty(spmech.Target)) && spmech.Target.IndexOf('%') != -1)
                {
                    // Macro expansion yields one string per distinct expansion across all sender
                    // addresses, so Targets may hold several domains.
                    string[] ipStr = ConvertMacro(spmech.Target);
                    spmech.Targets = ipStr;

                    for (int i = 0; i < ipStr.Length; i++)
                    {
                        Context.LogBuilder.Write("A domain string has been expanded formacro string \"{0}\". [{1}]", spmech.Target, ipStr[i]);
                    }
                }
                else
                {
                    spmech.Targets = new string[] { spmech.Target };
                }
            }


            // Returns a value that a "dual-cidr-length" have
            if (!int.TryParse(spmech.CidrText, out spmech.CidrLength))
            {
                // A missing or non-numeric length falls back to 128, which covers a whole IPv6
                // address. The comparison log caps it to the address bit length, for example 32
                // for IPv4.
                spmech.CidrLength = 128;
            }

            return spmech;
        }


        /// <summary>
        /// A subject to have SPF authentication
        /// </summary>
        public SpfAuthenticationContext Context
        {
            get
            {
                if (_Context == null)
                {
                    _Context = new SpfAuthenticationContext();
                }

                return _Context;
            }
        }



        /// <summary>
        /// To have SPF authentication checking
        /// </summary>
        public SpfAuthenticationContext Authenticate(string smtpMailFromOrHeloDomain, string[] senderIPAddressList, string initSpfText)
        {
            // Section 4.6.4 Processing Limits - The default limit on the number of "DNS lookups" is 10.
            // Section 4.6.4
            // - SPF implementations MUST limit the total number of "mechanisms" and "modifiers"
            //   that cause any DNS query to ten per SPF check.
            // - At the time the recursive evaluation of a record, the DNS lookup
            //   limit count of ten shall be shared, that is, cumulative.

            try
            {
                // The <sender> MUST be checked for SPF authentication
                Context.LogBuilder.Write("Sender: \"{0}\"", smtpMailFromOrHeloDomain);
                // The raw value is kept because macro expansion takes the full MAIL FROM or HELO
                // string, not only its domain.
                Context.SmtpMailFromOrHeloDomain = smtpMailFromOrHeloDomain;
                Context.SenderDomain = MailAddress.GetDomainOrAddressDomain(smtpMailFromOrHeloDomain);

                // IP address validity check
                List<IPAddress> senderIPList = new List<IPAddress>();

                // A null array throws NullReferenceException here, and the general handler below
                // turns it into temperror.
                for (int i = 0; i < senderIPAddressList.Length; i++ )
                {
                    Context.LogBuilder.Write("Source IP address: \"{0}\"", senderIPAddressList[i]);

                    IPAddress ip;

                    // Unparsable addresses are logged and dropped. The check runs as long as at
                    // least one address parses.
                    if (IPAddress.TryParse(senderIPAddressList[i], out ip))
                    {
                        senderIPList.Add(ip);
                        Context.LogBuilder.Write("The IP address is parsed. [{0}]", senderIPAddressList[i]);
                    }
                    else
                    {
                        Context.LogBuilder.Write("Can't parse IP adderess.[{0}]", senderIPAddressList[i]);
                    }
                }
                // The <sender> will run an SPF authentication with multiple IP addresses
                if (senderIPList.Count == 0)
                {
                    // FormatException is caught below and reported as permerror.
                    throw new FormatException("None of sender's IP addresses could not be converted to System.Net.IPAddress format.");
                }

                // The first parsed address also becomes SenderIPAddress through the setter.
                Context.SenderIPAddressList = senderIPList.ToArray();

                // Calls a recursion method
                string txt = (StringUtils.IsNullOrBlank(initSpfText)) ? GetSpfRecordForDomain(Context.SenderDomain) : initSpfText;

                // A false return leaves Result unchanged. That is none unless an empty record set
                // it to neutral or an evaluated mechanism set it.
                EvalTxt(txt, Context.SenderDomain);
            }
            catch (DnsPermErrorException e)
            {
                Context.LogBuilder.Write("Got |PermError| : {0}", e.Message);
                Context.Result = SpfResult.permerror;
            }
            catch (DnsTempErrorException e)
            {
                Context.LogBuilder.Write("Got |TempError| : {0}", e.Message);
                Context.Result = SpfResult.temperror;
            }
            catch (FormatException e)
            {
                Context.LogBuilder.Write("Got |PermError| : {0}", e.Message);
                Context.Result = SpfResult.permerror;
            }
            catch (StackOverflowException e)
            {
                // The lookup-limit overflow from DnsLookupCount arrives here and is reported as
                // permerror.
                Context.LogBuilder.Write("Got |PermError| : {0}", e.Message);
                Context.Result = SpfResult.permerror;
            }
            catch (Exception e)
            {
                Context.LogBuilder.Write("Got |TempError| : {0}", e.Message);
                Context.Result = SpfResult.temperror;
            }

            Context.LogBuilder.Write("Completed with |{0}|", Context.Result.ToString());

            // The log entry is written before Snapshot detaches the context, so it appears in the
            // returned log.
            return Snapshot();
        }


        /// <summary>
        /// To have SPF authentication checking with a single IP address
        /// </summary>
        public SpfAuthenticationContext Authenticate(string smtpMailFromOrHeloDomain, string senderIPAddress, string initSpfText)
        {
            return Authenticate(smtpMailFromOrHeloDomain, new string[] { senderIPAddress }, initSpfText);
        }


        /// <summary>
        /// To have SPF authentication checking
        /// </summary>
        public SpfAuthenticationContext Authenticate(string senderAddressOrDomain, string senderIPAddress)
        {
            return Authenticate(senderAddressOrDomain, senderIPAddress, string.Empty);
        }


        /// <summary>
        /// To have SPF authentication checking with multiple IP address
        /// </summary>
        public SpfAuthenticationContext Authenticate(string senderAddressOrDomain, string[] senderIPAddressList)
        {
            return Authenticate(senderAddressOrDomain, senderIPAddressList, string.Empty);
        }


        /// <summary>
        /// Compares with IP address(s) to find a match
        /// </summary>
        private bool EvalIPCidr(IPAddress[] sender, IPAddress modifierMech, int dualCidrLength)
        {
            // A sender address that matches is recorded in LastMatchedIPAddress. Only the first
            // one that matches is kept.
            if (sender == null)
            {
                return false;
            }

            // If there is any sender IP address that matches, this method will end up being "true"
            for (int i = 0; i < sender.Length; i++)
            {
                if (EvalIpCidrInternal(sender[i], modifierMech, dualCidrLength))
                {
                    Context.LastMatchedIPAddress = sender[i];
                    return true;
                }
            }

            // Fails if not any sender IP address that matches list of authorized senders.
            return false;
        }


        /// <summary>
        /// IP address comaprison
        /// </summary>
        private bool EvalIpCidrInternal(IPAddress sender, IPAddress modifierMech, int dualCidrLength)
        {
            // Converts address format
            byte[] addrAtSpfRecord = modifierMech.GetAddressBytes();

            // dualCidrLength is applied to the record's address, and the sender address is then
            // tested for membership in that subnet.
            IPSubnet _senderAddr = new IPSubnet(addrAtSpfRecord, dualCidrLength);

            // Comparison
            bool eval = _senderAddr.Contains(sender.GetAddressBytes());
            Context.LogBuilder.Write(
                "Comaprate Sender \"{0}\" to \"{2}/{3}\". [{1}]",
                sender,
                (eval)                                        ? "Match" : "Not matched",
                modifierMech,
                (dualCidrLength > addrAtSpfRecord.Length * 8) ? addrAtSpfRecord.Length * 8 : dualCidrLength);

            // Returns a compared result
            return eval;
        }


        /// <summary>
        /// Picks one of the SPF records out of DNS query results
        /// </summary>
        private string PickSpfRecordOutOf(string[] targetDomains)
        {
            // An empty array skips the loop below, adds one lookup to the count and returns an
            // empty string.
            int count = targetDomains.Length;
            // A single domain goes through GetSpfRecordForDomain, which does its own count
            // increment. The multi-domain path below counts once for all of its queries.
            if (count == 1)
            {
                // If there is no replacement-domain, automaticaly return a string from get_spf_record_for
                return GetSpfRecordForDomain(targetDomains[0]);
            }

            // Section 4.6.4 Processing Limits - The default limit on the number of "DNS lookups" is 10.
            // Section 4.6.4 - SPF implementations MUST limit the total number of "mechanisms" and "modifiers"
            //                 that cause any DNS query to ten per SPF check.
            // Section 4.6.4 - At the time the recursive evaluation of a record, the DNS lookup
            //                 limit count of ten shall be shared, that is, cumulative.
            Context.DnsLookupCount++;

            // Loops for sub-domains until everything is done.
            for (int i = 0; i < targetDomains.Length; i++)
            {
                // Section 4.5 - These records MUST be published as a DNS TXT (type 16)
                //   Resource Record (RR) [RFC1035].
                // Section 4.2.3 - only a single "v=spf1" record returned by the query will be used.
                try
                {
                    // A query failure for any domain except the last is swallowed, and the loop
                    // moves on. Only a failure on the last domain propagates.
                    Context.LogBuilder.Write("Search SPF-record(TXT record) for \"{0}\".", targetDomains[i]);

                    foreach (DNS_TXT_DATA txt in DnsProvider.QueryTXT(targetDomains[i], DnsQueryOptions.DNS_QUERY_STANDARD))
                    {
                        Context.LogBuilder.Write("Got \"{0}\".", txt.Text);

                        // The prefix comparison ignores case. The first TXT string starting with
                        // "v=spf1" across the domains, in order, wins.
                        if (string.Compare(txt.Text, 0, "v=spf1", 0, "v=spf1".Length, true) == 0)
                        {
                            return txt.Text;
                        }
                    }
                }
                catch
                {
                    if (i == targetDomains.Length - 1)
                    {
                        throw; // Re-throws an exception object caught here
                    }
                }
            }

            // An empty return makes the include and redirect callers raise permerror.
            Context.LogBuilder.Write("There was no SPF-record.");

            // Fails
            return string.Empty;
        }


        /// <summary>
        /// Gets SPF record for specified domain
        /// </summary>
        private string GetSpfRecordForDomain(string domain)
        {
            Context.LogBuilder.Write("Search SPF-record(TXT record) for \"{0}\".", domain);

            // Section 4.6.4 Processing Limits - The default limit on the number of "DNS lookups" is 10.
            // Section 4.6.4 - SPF implementations MUST limit the total number of "mechanisms" and "modifiers"
            //                 that cause any DNS query to ten per SPF check.
            // Section 4.6.4 - At the time the recursive evaluation of a record, the DNS lookup
            //                 limit count of ten shall be shared, that is, cumulative.
            Context.DnsLookupCount++;


            string txt = string.Empty;

            DNS_TXT_DATA[] txts = DnsProvider.QueryTXT(domain, DnsQueryOptions.DNS_QUERY_STANDARD);
            for (int i = 0; i < txts.Length; i++)
            {
                // Section 4.5 - These records MUST be published as a DNS TXT (type 16)
                //   Resource Record (RR) [RFC1035].
                // Section 4.2.3 - only a single "v=spf1" record returned by the query will be used.

                Context.LogBuilder.Write("Got \"{0}\".", txts[i].Text);

                // Return a TXT record
                if (string.Compare(txts[i].Text, 0, "v=spf1", 0, "v=spf1".Length, true) == 0)
                {
                    txt = txts[i].Text;
                    break;
                }
            }

            // An empty result is returned rather than an exception. Callers decide whether it
            // becomes neutral or permerror.
            if (txt.Length == 0)
            {
                Context.LogBuilder.Write("There was no SPF-record.");
            }

            return txt;
        }


        /// <summary>
        /// Evaluates a Modifier 1 "redirect"
        /// </summary>
        /// <remarks>
        /// Section 4.3.10 - This is an error if
        ///   the result is empty (no characters left past the equals).
        ///
        /// Section 5.2 -
        /// o If one and only one SPF record is found, test it against <sender>.
        /// o If no SPF record is found, or if the result is "None",
        ///   either fall back to ?all or make a recursive request to
        ///   retrieve the record at another name, as specified by one or
        ///   more "redirect" modifiers.
        /// o The results of the evaluation of a record are returned as specified
        ///   in section 4.
        /// </remarks>
        private bool EvalRedirect(string input)
        {
            Context.LogBuilder.Write("Modifier 1 \"redirect\", \"{0}\"", input);

            string target = string.Empty;

            // Everything after the first "=" is the target. For "redirect=example.org", the target
            // is "example.org".
            int index = input.IndexOf('=');
            if (index != -1)
            {
                target = input.Substring(index + 1).Trim();
            }

            if (target.Length == 0)
            {
                throw new FormatException("A redirect modifier in SPF have nothing as a target.");
            }


            // Section 4.2.5 - A redirect modifier can point to any type of DNS record where an SPF record could be.
            string record = null;

            // A target with "%" may expand to several domains, one per distinct sender address.
            // The first one yielding an SPF record is used.
            if (ContainMacro(target))
            {
                Context.LogBuilder.Write("Convert macro in redirect modifier \"{0}\"", input);
                record = PickSpfRecordOutOf(ConvertMacro(target));
            }
            else
            {
                record = GetSpfRecordForDomain(target);
            }

            if (StringUtils.IsNullOrBlank(record))
            {
                // Section 4.6.4
                //   An evaluation of "redirect=" loops back and triggers this limit
                //   SHOULD be treated as a "permerror"
                throw new DnsPermErrorException(DnsResponseCode.NSDNS_RCODE_UNDEFINED, string.Format("Could not get SPF-record or delegated one from the '{0}'.", target));
            }

            // The redirected record is evaluated with the redirect target as its own domain, and
            // its result becomes this record's result.
            return EvalTxt(record, target);
        }


        /// <summary>
        /// Evaluates "include" mechanism
        /// </summary>
        private bool EvalMechInclude(string mech)
        {
            string target = string.Empty;
            int index = 0;

            Context.LogBuilder.Write("Mechanism \"include\", \"{0}\"", mech);
            // Everything after the first ":" is the target. For "include:example.org", the target
            // is "example.org".
            index = mech.IndexOf(':');
            if(index != -1)
            {
                target = mech.Substring(index + 1).Trim();
            }

            if(target.Length == 0)
            {
                throw new FormatException("An include mechanism in SPF have nothing as a target.");
            }


            string record = null;

            if (ContainMacro(target))
            {
                Context.LogBuilder.Write("Include mechanism \"{0}\" contain macro.", mech);
                record = PickSpfRecordOutOf(ConvertMacro(target));
            }
            else
            {
                record = GetSpfRecordForDomain(target);
            }

            if (StringUtils.IsNullOrBlank(record))
            {
                // Section 4.6.4
                //   An evaluation of "include:" loops back and triggers this limit
                //   SHOULD be treated as a "permerror"
                throw new DnsPermErrorException(DnsResponseCode.NSDNS_RCODE_UNDEFINED, string.Format("Could not get SPF-record or delegated one from the '{0}'.", target));
            }

            // The included record shares the same context, so its lookups add to the same
            // cumulative count.
            return EvalTxt(record, target);
        }


        /// <summary>
        /// Evaluates a TXT recoed (record value for HELO's TXT query)
        /// </summary>
        private bool EvalTxt(string txt, string senderDomain)
        {
            // An empty or null record sets neutral. A record that is present but has no matching
            // term leaves Result as it was.
            if(string.IsNullOrEmpty(txt))
            {
                // Section 4.7
                //    A default result is used to describe what happens if none of the mechanisms match.
                Context.Result = SpfResult.neutral;

                return false; // Fails
            }

            // Section 4.5
            //  These records MUST be published as a DNS TXT (type 16)
            
            string[] mechArray = txt.Split(StringTrimer.WSP, StringSplitOptions.RemoveEmptyEntries);
            // Terms are evaluated strictly in the order they appear. The first matching mechanism
            // ends evaluation with its qualifier's result.
            for (int i = 0; i < mechArray.Length; i++)
            {
                string mech = mechArray[i].Trim(StringTrimer.WSP);

                // The version tag and empty tokens are skipped rather than treated as mechanisms.
                if (mech.Length == 0                                           ||
                    string.Compare(mech, 0, "v=spf1", 0, "v=spf1".Length, true) == 0  ||
                    string.Compare(mech, 0, "v=SPF1", 0, "v=SPF1".Length, true) == 0)
                {
                    continue;
                }


                // Section 4.6.2 - Implementation SHOULD execute them in the order they appear in the record.
                if (string.Compare(mech, 0, "redirect", 0, "redirect".Length, true) == 0)
                {
                    // -------- Modifier 1 - redirect --------

                    // Section 5.2
                    // o If one and only one SPF record is found, test it against <sender>.
                    // o If no SPF record is found, or if the result is "None",
                    //   either fall back to ?all or make a recursive request to
                    //   retrieve the record at another name, as specified by one or
                    //   more "redirect" modifiers.
                    // o The results of the evaluation of a record are returned as specified in section 4.

                    return EvalRedirect(mech);
                }
                else if(EvalMechanism(mech, senderDomain))
                {
                    return true;
                }
            }

            return false; // Fails
        }


        /// <summary>
        /// Converts a char to a SPF result
        /// </summary>
        private SpfResult ConvertByCharToResult(char mechResult)
        {
            switch (mechResult)
            {
                case '-':
                    return SpfResult.fail;
                case '~':
                    return SpfResult.softfail;
                case '?':
                    return SpfResult.neutral;
                // A missing qualifier and '+' both map to pass, because EvalMechanism defaults the
                // qualifier to '+'.
                default :
                    return SpfResult.pass;
            }
        }


        /// <summary>
        /// Evaluates an "a" mechanism "a:domain/cidr" or "a/cidr" or "a"
        /// </summary>
        private bool EvalMechA(string mech, string compDomain, bool dnsLookup)
        {
            Context.LogBuilder.Write("Mechanism \"a\", \"{0}\"", mech);

            // spmech.CidrLength carries the CIDR length. Without "/n" it is 128, which covers the
            // whole address.
            SpfMechanismArgs spmech = ParseMechString(mech);


            // The domain string is at RFC4408 section 5.4.
            // If there is no domain string, use senderDomain-wide specification value as default
            string[] srcArray = (spmech.Targets == null || spmech.Targets.Length == 0) ? new string[] { compDomain } : spmech.Targets;


            // Hosts reached through an "mx" lookup pass false, so they do not add to the lookup
            // count. The MX mechanism counts once for all of them.
            if (dnsLookup)
            {
                for (int i = 0; i < srcArray.Length; i++)
                {
                    Context.LogBuilder.Write("Search A-record for \"{0}\".", srcArray[i]);
                }

                // Section 4.6.4 Processing Limits - The default limit on the number of "DNS lookups" is 10.
                // Section 4.6.4 - SPF implementations MUST limit the total number of "mechanisms" and "modifiers"
                //                 that cause any DNS query to ten per SPF check.
                // Section 4.6.4 - At the time the recursive evaluation of a record, the DNS lookup
                //                 limit count of ten shall be shared, that is, cumulative.
                Context.DnsLookupCount++;
            }
            else
            {
                for (int i = 0; i < srcArray.Length; i++)
                {
                    Context.LogBuilder.Write("No reference processing for A-record \"{0}\".", srcArray[i]);
                }
            }


            for (int i = 0; i < srcArray.Length; i++)
            {
                // Skips a domain that still has a macro
                if (ContainMacro(srcArray[i]))
                {
                    continue;
                }

                // Returns an array comprized two or more IP addresses
                DNS_A_DATA[] aData = DnsProvider.QueryA(srcArray[i], DnsQueryOptions.DNS_QUERY_STANDARD);
                for (int k = 0; k < aData.Length; k++)
                {
                    // Checks a hit between non-expanded address string and IP one
                    if (EvalIPCidr(Context.SenderIPAddressList, aData[k].Address, spmech.CidrLength))
                    {
                        // Hit!
                        return true;
                    }
                }
            }

            // No address(es) has been hit.
            return false;
        }


        /// <summary>
        /// Evaluates a mailservers that pointer by DNS MX recoed, "mx".
        /// </summary>
        /// <remarks>
        /// Section 4.6.4
        /// - SPF implementations MUST limit the total number of "mechanisms" and "modifiers"
        ///   that cause any DNS query to ten per SPF check.  Specifically, the
        ///   "include", "a", "mx", "ptr", and "exists" - mechanisms and the
        ///   "redirect" modifier count against this limit.
        /// - For each "MX" qualifier, additional DNS mechanism and void lookups
        ///   are allowed.  The number MX names checked should be limited to 10.
        ///   See section 4.4.
        /// </remarks>
        private bool EvalMechMx(string mech, string compDomain)
        {
            Context.LogBuilder.Write("Mechanism \"mx\", \"{0}\"", mech);

            // As with "a", a "/n" suffix sets the CIDR length used for every MX host address.
            SpfMechanismArgs spmech = ParseMechString(mech);


            // The domain string is at RFC4408 section 5.5.
            // If there is no domain string, use senderDomain-wide specification value as default
            string[] srcArray = (spmech.Targets == null || spmech.Targets.Length == 0) ? new string[] { compDomain } : spmech.Targets;


            for (int i = 0; i < srcArray.Length; i++)
            {
                Context.LogBuilder.Write("Search MX-record for \"{0}\".", srcArray[i]);
            }

            // Section 4.6.4 Processing Limits - The default limit on the number of "DNS lookups" is 10.
            // Section 4.6.4 - SPF implementations MUST limit the total number of "mechanisms" and "modifiers"
            //                 that cause any DNS query to ten per SPF check.
            // Section 4.6.4 - At the time the recursive evaluation of a record, the DNS lookup
            //                 limit count of ten shall be shared, that is, cumulative.
            Context.DnsLookupCount++;


            for (int i = 0; i < srcArray.Length; i++)
            {
                // Returns an array comprized two or more MX addresses
                DNS_MX_DATA[] mxData = DnsProvider.QueryMX(srcArray[i], DnsQueryOptions.DNS_QUERY_STANDARD);

                // Returns a list of A records of each MX server
                // If the number of MX server is larger than 10, sn exception of 'StackOverflowException' will be thrown
                int lookupCount = 0;

                foreach (DNS_MX_DATA mx in mxData)
                {
                    // With one source domain, this throws when lookupCount is 12, on the
                    // thirteenth MX host. The exception becomes permerror in Authenticate.
                    if (lookupCount - srcArray.Length > 10)
                    {
                        throw new StackOverflowException("The count of MX records has reached to 10. This have stack-overflow risk.");
                    }

                    Context.LogBuilder.Write("Got \"{0}\".", mx.NameExchange);

                    // Each MX host name is checked as "a:host/cidr" against every sender address,
                    // with the CIDR length parsed here.
                    if (EvalMechA(string.Format("a:{0}/{1}", mx.NameExchange, spmech.CidrLength), compDomain, false))
                    {
                        // Hit!
                        return true;
                    }

                    lookupCount++;
                }
            }

            // No address(es) has been hit.
            return false;
        }


        /// <summary>
        /// Evaluates if IP address in a set of array is parent domain of specified domain
        /// </summary>
        /// <remarks>
        /// Section 4.6.4 - An SPF implementation MUST NOT exceed the limit
        /// of 10 DNS queries for processing PTR records.  If processing the
        /// records would exceed this 10 DNS query limit, then the additional
        /// PTR records MUST NOT be processed and SHOULD be skipped.
        /// </remarks>
        private bool EvalPtrArray(DNS_PTR_DATA[] ptrNameArray, string compDomain)
        {
            // Only the first 10 PTR names are examined. The rest are skipped silently rather than
            // raising an error.
            for(int i = 0; i < ptrNameArray.Length; i++)
            {
                // Section 4.6.4 - An SPF implementation MUST NOT exceed the limit
                //                 of 10 DNS queries for processing PTR records.  If processing the
                //                 records would exceed this 10 DNS query limit, then the additional
                //                 PTR records MUST NOT be processed and SHOULD be skipped.
                if(i >= 10)
                {
                    break;
                }

                // A name outside compDomain is never resolved, so it costs no lookup.
                if (JalvaRia.Net.Mail.MailAddress.IsParentDomainOf(compDomain, ptrNameArray[i].NameHost))
                {
                    // Section 4.6.4 - For each record returned, check that the domain is a subdomain of the <domain>
                    //                and check if the <ip4-address>, <ip6-address> originally used to
                    //                generate the PTR lookup matches any of the IP addresses returned in the
                    //                applicable query (A or AAAA).                    

                    if (EvalMechA(string.Format("a:{0}", ptrNameArray[i].NameHost), compDomain, true))
                    {
                        // Hit!
                        return true;
                    }
                }
            } // for() loop

            // Not any hit
            return false;
        }


        /// <summary>
        /// Evaluates if IP address of the sender has a parent domain the same as specified
        /// </summary>
        /// <remarks>
        /// Section 4.6.4 - "ptr" Mechanism - SPF implementations MUST limit the total number of
        ///                 mechanisms and modifiers that cause any DNS query to 10.  The "ptr"
        ///                 mechanism counts against this limit.
        ///
        /// Section 4.6.4
        /// - An SPF implementation MUST NOT exceed the limit of 10 DNS queries
        ///   for processing PTR records.  If processing the records would
        ///   exceed this 10 DNS query limit, then the additional PTR records
        ///   MUST NOT be processed and SHOULD be skipped.
        /// - At the time the recursive evaluation of a record, the DNS lookup
        ///   limit count of ten shall be shared, that is, cumulative.
        /// </remarks>
        private bool EvalMechPtr(string senderDomain, string mech)
        {
            Context.LogBuilder.Write("Mechanism \"ptr\", \"{0}\".", mech);

            // ``````````````````````````````
            // IMPORTANT - Note that the use of SPF PTR check is *not* recommended (section 5.5.)
            // the member of _DisablePtrCheck value is useful.
            // ``````````````````````````````
            if (_DisablePtrCheck)
            {
                Context.LogBuilder.Write("\"ptr\" mechanism has been turned off by the program setting.");

                return false; // Fails;
            }

            SpfMechanismArgs spmech = ParseMechString(mech);

            // Only the first sender address is checked here, not the whole sender list.
            string senderIP = Context.SenderIPAddress.ToString();
            Context.LogBuilder.Write("Search PTR-record for \"{0}\".", senderIP);

            Context.DnsLookupCount++;

            // A domain after "ptr:" overrides the sender domain as the required parent of each PTR
            // name.
            string compDomain = (!string.IsNullOrEmpty(spmech.Target)) ? spmech.Target : Context.SenderDomain;

            DNS_PTR_DATA[] ptrArray = DnsProvider.QueryPTR(senderIP, DnsQueryOptions.DNS_QUERY_STANDARD);

            // IP address(s) that a PTR record have has been hit
            return EvalPtrArray(ptrArray, compDomain);
        }


        /// <summary>
        /// True when the term is the named mechanism alone, or followed by ":domain" or "/cidr".
        /// </summary>
        private static bool IsMechanism(string term, string name)
        {
            return string.Compare(term, 0, name, 0, name.Length, true) == 0
                && (term.Length == name.Length || term[name.Length] == ':' || term[name.Length] == '/');
        }


        /// <summary>
        /// Evaluates if IP address is in particaular range
        /// </summary>
        private bool EvalMechIP(IPAddress[] senderIPAddressList, string mech)
        {
            Context.LogBuilder.Write("Mechanism \"ip4/ip6\", \"{0}\".", mech);


            // Returns a string without qualifier
            SpfMechanismArgs spMech = ParseMechString(mech);


            IPAddress modifierIP;

            // An empty or unparsable address makes the mechanism a non-match, not an error, and
            // evaluation continues with the next term.
            if (spMech.Target.Length == 0 || !IPAddress.TryParse(spMech.Target, out modifierIP))
            {
                Context.LogBuilder.Write("Can't parse IP address in the mechanism.");

                return false; // Fails
            }

            return EvalIPCidr(senderIPAddressList, modifierIP, spMech.CidrLength);
        }


        /// <summary>
        /// Evaluates a mechanism to see if there is any hit
        /// </summary>
        /// <remarks> 
        /// Section 4.7 - Defailt Result for a DNS "txs". When a domain has an SPF record but an
        ///    evaluation in mechanism doesn't match any of a modifier.
        /// Section 5.2 - If no SPF record is found, or if the result is "None",
        ///    either fall back to ?all or make a recursive request to
        ///    retrieve the record at another name, as specified by one or
        ///    more "redirect" modifiers.
        /// </remarks>
        private bool EvalMechanism(string mechanism, string senderDomain)
        {
            string qualifierRemovedMechanism = mechanism;

            // Gets a qualifier
            char qualifier = '+';

            // Only one leading qualifier character is removed. Without one, '+' is used, and that
            // maps to pass.
            if (qualifierRemovedMechanism.Length >= 1)
            {
                switch (qualifierRemovedMechanism[0])
                {
                    case '+':
                    case '-':
                    case '?':
                    case '~':
                        qualifier = qualifierRemovedMechanism[0];
                        qualifierRemovedMechanism = qualifierRemovedMechanism.Substring(1); // Removes qualifier
                        break;
                }
            }

            Context.LogBuilder.Write("Check mechanism \"{0}{1}\".", qualifier, mechanism);


            bool result = false;


            // =================================================================
            //
            // 4.6.1  Check All Mechanisms in Turn
            //
            // =================================================================
            if (string.Compare(qualifierRemovedMechanism, 0, "all", 0, "all".Length, true) == 0)
            {
                // "all" always matches, so every term after it in the record is unreachable.
                result = true;
            }
            else if (string.Compare(qualifierRemovedMechanism, 0, "ip4:", 0, "ip4:".Length, true) == 0 ||
                     string.Compare(qualifierRemovedMechanism, 0, "ip6:", 0, "ip6:".Length, true) == 0)
            {
                result = EvalMechIP(Context.SenderIPAddressList, qualifierRemovedMechanism);
            }
            else if (IsMechanism(qualifierRemovedMechanism, "a"))
            {
                result = EvalMechA(qualifierRemovedMechanism, senderDomain, true);
            }
            else if (IsMechanism(qualifierRemovedMechanism, "mx"))
            {
                result = EvalMechMx(qualifierRemovedMechanism, senderDomain);
            }
            else if (IsMechanism(qualifierRemovedMechanism, "ptr"))
            {
                // The ptr evaluation always uses the outer sender domain, not the domain of the
                // record currently being evaluated.
                result = EvalMechPtr(Context.SenderDomain, qualifierRemovedMechanism);
            }
            else if(string.Compare(qualifierRemovedMechanism, 0, "exists:", 0, "exists:".Length, true) == 0)
            {
                result = EvalMechExists(qualifierRemovedMechanism);
            }
            else if (string.Compare(qualifierRemovedMechanism, 0, "include:", 0, "include:".Length, true) == 0)
            {
                // An include counts as a hit only when the included record ended in pass. Its
                // Result is then overwritten by this term's own qualifier, so "-include" turns an
                // inner pass into fail; on no match the inner result is dropped again.
                SpfResult before = Context.Result;
                result = EvalMechInclude(qualifierRemovedMechanism) && Context.Result == SpfResult.pass;
                if (!result)
                {
                    Context.Result = before;
                }
            }

            if (result)
            {
                Context.LogBuilder.Write(
                    "Succeed: by \"{0}{1}\" mechanism.",
                    qualifier,
                    mechanism);

                // Result is set only on a hit. A non-matching term leaves the previous value in
                // place.
                Context.Result = ConvertByCharToResult(qualifier);
            }

            return result;
        }


        /// <summary>
        /// Section 5.7 - RFC4408
        /// 
        /// This function checks if an A record exists for any of the hosts that is written in SPF record.
        /// </summary>
        private bool EvalMechExists(string mech)
        {
            Context.LogBuilder.Write("Mechanism \"exists\", \"{0}\"", mech);

            SpfMechanismArgs spmech = ParseMechString(mech);

            // Without a ":", Target is empty and Targets is null, so this early return also keeps
            // the loop below from touching Targets.
            if (spmech.Target.Length == 0)
            {
                Context.LogBuilder.Write("\"exists\" mechanism may have a target domain after \":\"");
                return false; // Fails
            }

            for (int i = 0; i < spmech.Targets.Length; i++)
            {
                Context.LogBuilder.Write("Search A-record for \"{0}\"", spmech.Targets[i]);

                if (!ContainMacro(spmech.Targets[i]))
                {
                    DNS_A_DATA[] aData = DnsProvider.QueryA(spmech.Targets[i], DnsQueryOptions.DNS_QUERY_STANDARD);
                    Context.LogBuilder.Write("A-record exists: {0}", aData.Length != 0);

                    if (aData.Length != 0)
                    {
                        // The sender address is paired by the position of the expanded value. Past
                        // the end of the list, the first sender address is used.
                        Context.LastMatchedIPAddress = (i < Context.SenderIPAddressList.Length) ? Context.SenderIPAddressList[i] : Context.SenderIPAddress;
                        // A hit returns before the count increment below, so a matching "exists"
                        // adds nothing to the lookup count.
                        return true;
                    }
                }
            }

            // Section 4.6.4 Processing Limits - The default limit on the number of "DNS lookups" is 10.
            // Section 4.6.4 - At the time the recursive evaluation of a record, the DNS lookup
            //                 limit count of ten shall be shared, that is, cumulative.
            Context.DnsLookupCount++;

            return false; // Fails
        }


        /// <summary>
        /// Checks if a macro would be contained
        /// </summary>
        /// <remarks>
        /// Section 8 - "%{" starts a macro with a single expand character, and
        ///             "%%", "%-" and "%_" represent macro-escape a sequence.
        ///
        /// s : sender email address or sender domain if one is omitted.
        /// l : local-part
        /// o : domain
        /// d : a domain, or HELO domain if an IP address is not available
        /// i : SMTP client IP address (IPv4 or IPv6)
        /// p : A validated domain name of the SMTP client IP address
        /// v : Defferent IP version
        /// h : HELO / EHLO domain.
        /// c : IP address used by availability confirmed by SMTP client
        /// r : clientr
        /// t : Time of SPF confirmation
        /// 
        /// Note :
        /// 
        /// o Domain names consist of letters, digits, underscores, and dashes.
        /// o The "h" and "c" macros may be invalid depending on the context.  When expanding these
        ///   for "exp=" modifiers, they MUST be interpreted as explained in
        ///   section 7.  In all other cases, they are not to be parsed and the
        ///   strings should be processed as "unknown".
        /// </remarks>
        private bool ContainMacro(string input)
        {
            // Any "%" counts, including the escapes "%%", "%_" and "%-", so such strings also go
            // through macro expansion.
            if (input.IndexOf("%") == -1)
            {
                return false;
            }
            else
            {
                return true;
            }
        }


        /// <summary>
        /// Expands a macro string for each of the sender's IP addresses
        /// </summary>
        private string[] ConvertMacro(string input)
        {
            Dictionary<string, IPAddress> macroString = new Dictionary<string, IPAddress>();
            // This getter always yields at least one address, so the result has at least one
            // entry.
            IPAddress[] senderIPAddressList = Context.SenderIPAddressList;

            for (int i = 0; i < senderIPAddressList.Length; i++)
            {
                // Replaces a macro.
                string converted = new SpfMacroReplacer(Context.SmtpMailFromOrHeloDomain, senderIPAddressList[i], input).Replace();

                // Dictionary
                if (macroString.ContainsKey(converted))
                {
                    continue;
                }
                else
                {
                    macroString.Add(converted, senderIPAddressList[i]);
                }
            }

            // Converts dictionary into an array
            string[] convertedArray = new string[macroString.Keys.Count];

            int index = 0;
            foreach (string sender in macroString.Keys)
            {
                convertedArray[index] = sender;
                index++;
            }

            return convertedArray;
        }



    }

}
