/*
 * Verifies DKIM signatures on a raw mail message and reports each outcome as a
 * DkimAuthenticationContext that holds a result, a description and a log. The public entry points
 * parse the message with MailParser, select DKIM-Signature headers whose v tag starts with "1",
 * and run a private pipeline: tag checks, domain checks, body hash, public key lookup over DNS,
 * then RSA verification of the canonicalized headers. Each step records its outcome in the lazily
 * created Context, and the pipeline stops at the first step that fails. EndAndReturn closes the
 * log and detaches the context so the next run on the same instance starts fresh. When header
 * verification fails and TryVerifyUnwrap is set, a second attempt is made after stripping
 * angle-bracket wrapping from the From and MIME-Version values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;

using JalvaRia.Net.Mail;
using JalvaRia.Net.Data;
using JalvaRia.Net.Dns;
using JalvaRia.Net.NF20Extension.Tasks;

namespace JalvaRia.Net.Dkim
{
    /// <summary>
    /// Holds per-run state in _context, so one instance must run one authentication at a time;
    /// AuthenticateAll keeps this rule by giving each parallel worker its own instance.
    /// </summary>
    public class DkimAuthenticator
    {
        /// <summary>
        /// Stays null until assigned or until the DnsProvider getter first creates a default
        /// provider.
        /// </summary>
        private IDnsQueryProvider _dnsProvider;
        /// <summary>
        /// When true, a body hash mismatch is logged and BodyHashVerified is set false, but
        /// signature checking still goes on.
        /// </summary>
        private bool _ignoreBodyHashError = false;
        /// <summary>
        /// The state of the run in progress; EndAndReturn sets it back to null after handing it to
        /// the caller.
        /// </summary>
        private DkimAuthenticationContext _context;
        /// <summary>
        /// Enables the second header check in VerifyUnwrappedHeader after a normal header mismatch.
        /// </summary>
        private bool _tryVerifyUnwrap = false;

        public IDnsQueryProvider DnsProvider
        {
            // Falls back to a DnsPInvokeProvider on first use, so callers that use the default
            // constructor still get DNS lookups.
            get 
            {
                if (_dnsProvider == null)
                    _dnsProvider = new DnsPInvokeProvider();

                return _dnsProvider;
            }

            set { _dnsProvider = value; }
        }

        /// <summary>
        /// Leaves the provider null, which makes the DnsProvider getter create the default one when
        /// the key lookup first needs it.
        /// </summary>
        public DkimAuthenticator()
        { }

        public bool IgnoreBodyHashError 
        {
            get { return _ignoreBodyHashError; }
            set { _ignoreBodyHashError = value; }
        }

        public DkimAuthenticator(IDnsQueryProvider dnsProvider)
        {
            _dnsProvider = dnsProvider;
        }

        public DkimAuthenticationContext Context
        {
            // Creates the context on demand, so that after EndAndReturn clears it the next step or
            // run gets a new empty one. The creation is not locked.
            get
            {
                if (_context == null)
                    _context = new DkimAuthenticationContext();

                return _context;
            }
        }

        /// <summary>
        /// Authenticate the first dkim header in mailcontent
        /// </summary>
        public DkimAuthenticationContext AuthenticateOne(byte[] mailContent)
        {
            // An empty key counts as no key in VerifyPublicKey, so this overload always fetches
            // the key from DNS.
            return AuthenticateOne(mailContent, string.Empty);
        }

        /// <summary>
        /// Every exit of the pipeline goes through here so the final Description and Result are
        /// logged. It returns the context it finished and clears the field, which means a context
        /// returned earlier is no longer changed by this instance.
        /// </summary>
        private DkimAuthenticationContext EndAndReturn()
        { 
            DkimAuthenticationContext context = Context;

            if (context != null)
            {
                context.LogBuilder.Write("Description: {0}", context.Description);
                context.LogBuilder.Write("Result: {0}", context.Result.ToString());
            }

            _context = null;

            return context;
        }
        /// <summary>
        /// Authenticate all dkim headers in mailcontent
        /// </summary>
        public DkimAuthenticationContext[] AuthenticateAll(byte[] mailContent)
        {
            DkimAuthenticationContext[] contextArray;

            // The empty key makes any key lookup use DNS. Each worker gets its own authenticator
            // and context, so this instance's Context only takes the parse log and the no-header
            // result.
            Context.PublicKey = string.Empty;
            Context.LogBuilder.Write("Authenticating all of {0} byte message...", mailContent.Length);
            MailParser mp = new MailParser();
            mp.Load(mailContent);
            Context.LogBuilder.Write("Parsed Mail...");

            // Matches the header name without regard to case and compares only the first character
            // of the v tag, so "v=1" is accepted and so is any value that begins with "1".
            Header[] dkimHeaders = mp.Headers.FindAll(x => string.Compare(x.Name, HeaderName.DKIMSignature, true) == 0 && string.Compare(x.SubTags["v"].Value, 0, "1", 0, "1".Length, true) == 0);
            if (dkimHeaders.Length == 0)
            {
                Context.LogBuilder.Write("No DKim Header found. Skipping...");
                Context.Description = "No DKim Header found. Skipping...";
                Context.Result = DkimResult.none;
                // Gives a one-element array, so callers always get at least one context.
                return new DkimAuthenticationContext[] { EndAndReturn()};
            }

            // The array is sized to all matching headers, but tasks are started only for indices 0
            // to 4, so entries from index 5 on stay null.
            contextArray = new DkimAuthenticationContext[dkimHeaders.Length];
           
            //authenticate at most the first 5 headers in parallel
            List<AsyncAction> tasks = new List<AsyncAction>();

            for(int index = 0; index < dkimHeaders.Length && index <  5; index++)
            {
                int taskIndex = index;//required since its a closure 
                // Workers read the shared parser mp and write only their own slot of contextArray.
                AsyncAction task = AsyncAction.SharedStarter.StartNew(new JalvaRia.Net.NF20Extension.Tasks.Action(()=>{
                    // Each worker takes this authenticator's DNS provider and flags.
                    DkimAuthenticator authenticator = new DkimAuthenticator(_dnsProvider);
                    authenticator.IgnoreBodyHashError = this.IgnoreBodyHashError;
                    authenticator.TryVerifyUnwrap = this.TryVerifyUnwrap;
                    contextArray[taskIndex] = authenticator.AuthenticateOne(dkimHeaders[taskIndex], mp);
                }), TaskCreationOptions.LongRunning);
                tasks.Add(task);
            }

            // Blocks until all started workers finish, so contextArray is complete for the started
            // indices when it is returned.
            AsyncAction.WaitAllOf(tasks.ToArray());

            return contextArray;
        }

        /// <summary>
        /// Authenticate the first dkim header in mailcontent
        /// </summary>
        public DkimAuthenticationContext AuthenticateOne(byte[] mailContent, string publicKey)
        {
            // Any exception from parsing or from the pipeline ends in a permerror context here,
            // not in an exception thrown to the caller.
            try
            {
                // A non-empty key makes VerifyPublicKey skip the DNS query and verify with this
                // key.
                Context.PublicKey = publicKey;
                Context.LogBuilder.Write("Authenticating one first of {0} byte message...", mailContent.Length);
                MailParser mp = new MailParser();
                mp.Load(mailContent);
                Context.LogBuilder.Write("Parsed Mail...");
                //get the first dkim header
                Header dkimHeader = mp.Headers.Find(x => string.Compare(x.Name, HeaderName.DKIMSignature, true) == 0 && string.Compare(x.SubTags["v"].Value, 0, "1", 0, "1".Length, true) == 0);
                if (dkimHeader == null)
                {
                    Context.LogBuilder.Write("No DKim Header found. Skipping...");
                    Context.Description = "No DKim Header found. Skipping...";
                    Context.Result = DkimResult.none;
                    return EndAndReturn();                
                }

                return AuthenticateOne(dkimHeader, mp);
            }
            catch (Exception e)
            {
                Context.LogBuilder.Write("Exception:{0}", e.Message);
                Context.Description = "Exception Occured!";
                Context.Result = DkimResult.permerror;
                return EndAndReturn();
            }
        }

        /// <summary>
        /// The order of the steps matters: VerifyDKIMHeader loads the tags that every later step
        /// reads from Context.Dkim, and VerifyPublicKey must set Context.PublicKey before
        /// VerifyHeader gives it to the signer. A step that returns false has already set
        /// Description and Result.
        /// </summary>
        private DkimAuthenticationContext AuthenticateOne(Header dkimHeader, MailParser mp)
        {
            // The Sender address is preferred and From is used only when Sender is empty; this
            // address is compared to the signing domain in VerifyDKIMDomains.
            if (!mp.Sender.IsEmpty)
                Context.SenderOrFromAddress = mp.Sender.Address;
            else
                Context.SenderOrFromAddress = mp.From.Address;

            Context.LogBuilder.Write("Verifying dkim header...");
            if (!this.VerifyDKIMHeader(dkimHeader))
                return EndAndReturn();

            Context.LogBuilder.Write("Dkim header verified...");
            if (!this.VerifyDKIMDomains())
                return EndAndReturn();

            Context.LogBuilder.Write("Domains verified...");
            if (!this.VerifyBodyHash(mp.BodyDataSource))
                return EndAndReturn();

            Context.LogBuilder.Write("Body hash verified...");         
            
            if (!this.VerifyPublicKey())
                return EndAndReturn();

            Context.LogBuilder.Write("Public key verified...");
            // Header checking works on the parser's header bytes and not on the original input,
            // and its own EndAndReturn call produces the final context.
            return VerifyHeader(mp.Headers.GetBytes(), dkimHeader);

        }

        /// <summary>
        /// This one has message unwrap features ( This is an extra feature not found in DKIM standard )
        /// </summary>
        public bool TryVerifyUnwrap
        {
            get => _tryVerifyUnwrap;

            set => _tryVerifyUnwrap = value;
        }
        private static bool Unwrap(ref string input)
        {
            bool isRFC822 = false;
            StringBuilder sb = new StringBuilder();
            bool canBeRFC822 = true;
            bool isQuoted = false;
            char quoteChar = '"';
            bool insideBracket = false;
            int index;

            for (index = 0; index < input.Length; index++)
            {
                char ch = input[index];

                if (isQuoted)
                {
                    sb.Append(ch);
                    // A quote closes only on the same character that opened it and not after a
                    // backslash, so in "\"a\\\"b\"" the escaped quote does not end the quoted
                    // part.
                    if (ch == quoteChar && (index == 0 || input[index - 1] != '\\'))
                        isQuoted = false;

                    continue;
                }
                else if (ch == '"' || ch == '\'')
                {
                    sb.Append(ch);
                    quoteChar = ch;
                    isQuoted = true;
                    // Once a quoted display name is seen, a following bracket is kept as it is
                    // until a ',' or ';' starts the next address.
                    canBeRFC822 = false;
                    continue;
                }

                if (ch == '<' && canBeRFC822)
                {
                    isRFC822 = true;
                    insideBracket = true;

                    continue;
                }
                else if (insideBracket && ch == '>')
                {
                    isRFC822 = true;
                    insideBracket = false;

                    continue;
                }                            
               
                sb.Append(ch);

                // Characters inside brackets are copied as they are and do not clear canBeRFC822,
                // so "<a@b>, <c@d>" becomes "a@b, c@d".
                if (insideBracket)
                    continue;

                if (ch == ';' || ch == ',')
                {
                    canBeRFC822 = true;
                    continue;
                }

                // Space, tab, CR and LF leave canBeRFC822 unchanged, so folded or indented
                // addresses still unwrap.
                if (ch == '\x0020' || ch == '\x0009' || ch == '\x000D' || ch == '\x000A')
                    continue;

                canBeRFC822 = false;
            }

            if (isRFC822)
                input = sb.ToString();

            return isRFC822;
        }  

        /// <summary>
        /// Returns null when neither From nor MIME-Version changed, telling the caller that a
        /// second check would only repeat the failed one.
        /// </summary>
        byte[] CanonicalizeHeaders(byte[] mailData, string[] canonicalizedHeaders, Header dkimHeader)
        {
            // The header objects come from a collection parsed again from the header bytes, and
            // their values are changed before they are added to the new collection.
            HeaderCollection mailHeaderData = new HeaderCollection(mailData);

            HeaderCollection headerCollection = new HeaderCollection();

            bool isModifiedHeader = false;

            foreach (Header header in mailHeaderData)
            {
                if (string.Compare(header.Name, "from", true) == 0)
                {
                    string value = header.Value;
                    if (Unwrap(ref value))
                    {
                        header.Value = value;
                        isModifiedHeader = true;
                    }
                }
                else if (string.Compare(header.Name, "MIME-Version", true) == 0)
                {
                    string value = header.Value;
                    if (Unwrap(ref value))
                    {
                        header.Value = value;
                        isModifiedHeader = true;
                    }
                }

                // Every header, changed or not, is added in its original order, so the
                // canonicalizer finds the signed headers where the first pass found them.
                headerCollection.Add(header);
            }
            if (!isModifiedHeader)
                return null;

            // Goes through the same canonicalization as the first attempt, so only the unwrapped
            // values differ.
            return CanonicalizeHeader(
                headerCollection.GetBytes(),
                canonicalizedHeaders,
                dkimHeader);
        }

        private DkimAuthenticationContext VerifyUnwrappedHeader(byte[] headerData, Header header)
        {
            // With unwrapping off, the context ends with the fail result that VerifyHeader already
            // set.
            if (!_tryVerifyUnwrap)
                return EndAndReturn();

            string[] canonicalizedHeaders = Context.Dkim.HeadersToCanon;

            // Unwrapping can change the signed data only when From or MIME-Version appears in the
            // h= list.
            string unwrappable = Array.Find<string>(canonicalizedHeaders, delegate (string v)
            {
                return string.Compare(v, "from", true) == 0 || string.Compare(v, "mime-version", true) == 0;
            });

            if (unwrappable == null)
                return EndAndReturn();

            Context.LogBuilder.Write("Authentication failed, trying email unwrapping...");

            byte[] canonicalizedHeader = CanonicalizeHeaders(headerData, canonicalizedHeaders, header);
            if (canonicalizedHeader == null)
            {
                Context.LogBuilder.Write("Expected unwrapping header fields were not found. Abandoning broken Authentication...");
                return EndAndReturn();
            }               

            Context.LogBuilder.Write(Encoding.UTF8.GetString(canonicalizedHeader, 0, canonicalizedHeader.Length));
            RsaSignHashPInvokeProvider signer = null;

            try
            {
                Context.LogBuilder.Write("VerifyHeader ::Mail Headers Verifier Created....");
                signer = new RsaSignHashPInvokeProvider();
                signer.Algorithm = Context.Dkim.HashAlgorithm;
                Context.LogBuilder.Write("VerifyHeader ::Mail Headers Verifier Initiated....");

                // Runs inside VerifyHeader's try block, so an exception here is caught there and
                // turned into permerror, after this finally block releases the signer.
                signer.Init(false, Context.PublicKey);

                Context.LogBuilder.Write("VerifyHeader ::Mail Headers Verifier Updating....");
                signer.BlockUpdate(canonicalizedHeader, 0, canonicalizedHeader.Length);

                Base64 base64 = new Base64(0, "=");
                byte[] signBytes = base64.Decode(Context.Dkim.Signature);
                // The decoded signature is reversed into the byte order that this signer's
                // VerifySignature takes; the same step is done in VerifyHeader.
                Array.Reverse(signBytes);

                Context.LogBuilder.Write("VerifyHeader ::Verifying Mail Headers....");
                // Only a match changes the result; otherwise the fail result and description from
                // the first attempt are kept.
                if (signer.VerifySignature(signBytes))
                {
                    Context.Description = "Unwrapped Mail Headers Matched.";
                    Context.Result = DkimResult.pass;
                }
            }
            finally
            {
                if (signer != null)
                {
                    signer.Clear();
                    signer = null;
                }
            }

            return EndAndReturn();
        }

        private DkimAuthenticationContext VerifyHeader(byte[] headerData, Header header)
        {
            Context.LogBuilder.Write("Creating Mail Headers from parser....");
            string[] headersToCanon = Context.Dkim.HeadersToCanon;

            // The h= list must include From; without it the run ends as permerror before any
            // crypto work.
            string s = Array.Find<string>(headersToCanon, delegate (string v)
            {
                return string.Compare(v, "from", true) == 0;
            });

            if (s == null)
            {
                Context.Description = "canonicalized header does not contains dkim header";
                Context.Result = DkimResult.permerror;
                return EndAndReturn();
            }

            byte[] canonicalizedHeaderData = CanonicalizeHeader(headerData, headersToCanon, header);
            Context.LogBuilder.Write(Encoding.UTF8.GetString(canonicalizedHeaderData, 0, canonicalizedHeaderData.Length));
            RsaSignHashPInvokeProvider signer = null;

            // Set only while Init runs, so the catch block can tell an exception from Init apart
            // from one thrown by a later step and chooses the description from that.
            bool isVerifyStarted = false;

            try
            {
                Context.LogBuilder.Write("Mail Headers Verifier Created....");
                signer = new RsaSignHashPInvokeProvider();
                signer.Algorithm = Context.Dkim.HashAlgorithm;
                Context.LogBuilder.Write("Mail Headers Verifier Initiated....");

                isVerifyStarted = true;
                signer.Init(false, Context.PublicKey);

                isVerifyStarted = false;
                Context.LogBuilder.Write("Mail Headers Verifier Updating....");
                
                signer.BlockUpdate(canonicalizedHeaderData, 0, canonicalizedHeaderData.Length);

                Base64 base64 = new Base64(0, "=");
                byte[] signBytes = base64.Decode(Context.Dkim.Signature);
                Array.Reverse(signBytes);

                Context.LogBuilder.Write("Verifying Mail Headers....");
                if (signer.VerifySignature(signBytes))
                {
                    Context.Description = "Mail Headers Matched.";
                    Context.Result = DkimResult.pass;
                }
                else
                {
                    Context.Description = "Mail Headers Mismatch.";
                    Context.Result = DkimResult.fail;
                    // The result is set to fail before the unwrap attempt, so if unwrapping is off
                    // or does not apply, fail is the final result.
                    return VerifyUnwrappedHeader(headerData, header);
                }
            }
            catch (Exception e)
            {
                Context.LogBuilder.Write("Exception occured : {0}", e.Message);
                Context.Description = isVerifyStarted ? "Header Verification Failed...!" : "Verification Initiation Failed...!";
                Context.Result = DkimResult.permerror;
            }
            finally
            {
                if (signer != null)
                {
                    // Clear runs on every path, including the early return through
                    // VerifyUnwrappedHeader.
                    signer.Clear();
                    signer = null;
                }
            }

            return EndAndReturn();
        }

        /// <summary>
        /// Joins the TXT strings in order, splits the text on ';' outside double quotes, and splits
        /// each pair once on '='. Names and values are trimmed of whitespace and CRLF, and values
        /// also of quotes. A name that appears twice gives a comma-joined value, because
        /// NameValueCollection joins repeated keys.
        /// </summary>
        private bool GetPublicKey(DNS_TXT_DATA[] results)
        {
            // No TXT data counts as a permanent error, not as a retry case.
            if (results.Length == 0)
            {

                Context.LogBuilder.Write("Empty record...permission denied");
                Context.Description = "Empty record found for the domain...";
                Context.Result = DkimResult.permerror;
                return false;
            }

            StringBuilder sb = new StringBuilder();

            foreach (DNS_TXT_DATA txt in results)
            {
                sb.Append(txt.Text);
            }

            string recordValue = sb.ToString();

            Context.LogBuilder.Write("DNS Query TXT:{0}", recordValue);

            NameValueCollection nvc = new NameValueCollection();

            foreach (string pair in StringSplitter.SplitQuotedByChar(recordValue, ';', '"', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] nameValue = StringSplitter.SplitOnce(pair, '=');

                string name = nameValue[0].Trim(StringTrimer.WSP_CRLF);

                string value = nameValue[1].Trim(StringTrimer.WSP_CRLF_Quote);

                nvc.Add(name, value);
            }

            string tagValue = nvc[DnsTags.PublicKey];

            // A present but blank key tag is treated like a missing record.
            if (StringUtils.IsNullOrBlank(tagValue))
            {
                Context.LogBuilder.Write("Empty public key...");
                Context.Description = "Empty record found for the domain...";
                Context.Result = DkimResult.permerror;
                return false;
            }
            else
            {
                Context.PublicKey = tagValue;
            }
            tagValue = nvc[DnsTags.ServiceType];

            // TestMode is set only when the service-type tag equals DnsTags.DefaultServiceType,
            // ignoring case; in every other case, including a missing tag, it is false.
            if (tagValue != null && string.Compare(tagValue, DnsTags.DefaultServiceType, true) == 0)
            {
                Context.TestMode = true;
            }           
            else
                Context.TestMode = false;            

            return true;
        }
        private bool VerifyPublicKey()
        {
            // A key given through AuthenticateOne(byte[], string) takes the place of the DNS
            // lookup.
            if (!string.IsNullOrEmpty(Context.PublicKey))
            {
                Context.LogBuilder.Write("Public key already supplied. Skipped...{0}", Context.PublicKey);
                return true;
            }

            // The query name is built from the selector first and the signing domain second.
            string domainName = string.Format(DkimTemplates.PublicKeyQuery, Context.Dkim.Selector, Context.Dkim.Domain);

            Context.LogBuilder.Write("Dns Query:{0}", domainName);

            try
            {
                //attempt to get the values of the public key field 
                DNS_TXT_DATA[] results = DnsProvider.QueryTXT(domainName, DnsQueryOptions.DNS_QUERY_STANDARD);

                return this.GetPublicKey(results);

            }
            catch (DnsPermErrorException e)
            {
                Context.LogBuilder.Write("DNS FAILED...{0}", e.Message);
                Context.Description = "Public Key Retrieval Failed: Permanent Error";
                Context.Result = DkimResult.permerror;
            }
            catch (DnsTempErrorException e)
            {
                Context.LogBuilder.Write("DNS FAILED...{0}", e.Message);
                Context.Description = "Public Key Retrieval Failed: Permanent Error";
                Context.Result = DkimResult.temperror;
            }
            catch (Exception e)
            {
                Context.LogBuilder.Write("DNS FAILED...{0}", e.ToString());
                Context.Description = "Public Key Retrieval Failed: DNS Error";
                Context.Result = DkimResult.permerror;
            }

            return false;
        }
        private bool VerifyBodyHash(byte[] bodyData)
        {
            // The hash covers the body only up to the l= length when one is given, and uses the a=
            // hash and the body part of the c= setting.
            string bodyHash = DkimCanonicalizer.ComputeBodyHash(
                bodyData,
                Context.Dkim.SignLength,
                Context.Dkim.HashAlgorithm,
                Context.Dkim.BodyCanonAlgorithms
            );

            Context.ExpectedBodyHash = bodyHash;

            Context.LogBuilder.Write("Expected Body Hash:{0}", Context.ExpectedBodyHash);
            Context.LogBuilder.Write("Supplied Body Hash:{0}", Context.Dkim.BodyHash);

            // The compare is case-sensitive, so a hash that differs only in letter case still
            // counts as a mismatch.
            if (string.Compare(Context.Dkim.BodyHash, Context.ExpectedBodyHash) != 0)
            {
                if (!_ignoreBodyHashError)
                {
                    Context.Description = "Body hash mismatch";
                    Context.Result = DkimResult.fail;
                    return false;
                }
                else
                {
                    Context.BodyHashVerified = false;
                    Context.LogBuilder.Write("Error!!! Body has mismatch, but ignoring thats ok.");
                    Context.LogBuilder.Write("Continuing signature verification........");
                    return true;
                }
            }
            else
                Context.BodyHashVerified = true;

            Context.LogBuilder.Write("Body hash verified");

            Context.LogBuilder.Write("Continuing signature verification........");

            return true;
        }

        /// <summary>
        /// A signing domain that does not cover the sender's domain is only logged; the run fails
        /// here only when the i= identity's domain is outside the d= domain.
        /// </summary>
        private bool VerifyDKIMDomains()
        {
            Context.LogBuilder.Write("Dkim domain: {0} And Id as: {1}",
                string.IsNullOrEmpty(Context.Dkim.Domain) ? string.Empty : Context.Dkim.Domain,
                string.IsNullOrEmpty(Context.Dkim.Identity) ? string.Empty : Context.Dkim.Identity);

            string domainName = MailAddress.GetDomainOfAddress(Context.SenderOrFromAddress);
            Context.LogBuilder.Write("SenderDomain: {0}", domainName.Length == 0 ? "(blank)" : domainName);

            if (!MailAddress.IsParentDomainOf(Context.Dkim.Domain, domainName))
            {
                Context.LogBuilder.Write("Domain mismatch");
            }

            string agentIdentifier = Context.Dkim.Identity;

            // Without an i= tag the identity check is skipped and the step passes.
            if (string.IsNullOrEmpty(agentIdentifier))
                return true;

            if (!MailAddress.IsParentDomainOf(Context.Dkim.Domain, MailAddress.GetDomainOfAddress(agentIdentifier)))
            {
                Context.Description = "Agent or User Identifier domain mismatch";
                Context.Result = DkimResult.permerror;
                return false;
            }
            return true;
        }

        private bool VerifyDKIMHeader(Header dkimHeader)
        {
            Context.LogBuilder.Write(dkimHeader.ToString());

            // Assigning the tags fills the Context.Dkim properties that the checks below and all
            // later steps read.
            Context.Dkim.Tags = dkimHeader.SubTags;

            //check if all are present
            bool isDomainBlank = string.IsNullOrEmpty(Context.Dkim.Domain);
            // Checks run in a fixed order of domain, h=, selector, body hash and signature, and
            // the first empty one sets the description and permerror.
            if (!isDomainBlank)
            {
                if (string.IsNullOrEmpty(Context.Dkim.HeadersToSign))
                {
                    Context.Description = "No headers to canonicalized";
                    Context.Result = DkimResult.permerror;
                    return false;
                }
                else if (string.IsNullOrEmpty(Context.Dkim.Selector))
                {
                    Context.Description = "No selector tag found";
                    Context.Result = DkimResult.permerror;
                    return false;
                }
                else if (string.IsNullOrEmpty(Context.Dkim.BodyHash))
                {
                    Context.Description = "Body Hash tag is empty";
                    Context.Result = DkimResult.permerror;
                    return false;
                }
                else if (string.IsNullOrEmpty(Context.Dkim.Signature))
                {
                    Context.Description = "No signature tag found";
                    Context.Result = DkimResult.permerror;
                    return false;
                }
            }
            else
            {
                Context.Description = "No sdid tag found";
                Context.Result = DkimResult.permerror;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Canonicalizes the listed headers from mailData, then appends the canonicalized
        /// DKIM-Signature header, so the signed data ends with the signature header itself.
        /// </summary>
        private byte[] CanonicalizeHeader(byte[] mailData, string[] canonicalizedHeaders, Header header)
        {
            BytesReader returned = DkimCanonicalizer.CanonicalizeHeader(
               Context.Dkim.HeaderCanonAlgorithms,
               canonicalizedHeaders,
               mailData
               );

            byte[] dkimHeader = DkimCanonicalizer.CanonicalizeDkimHeader(Context.Dkim.HeaderCanonAlgorithms, header);

            returned.Append(dkimHeader);

            return returned.PeekToEnd();
        }
    }
}
