/*
 * Models a DMARC policy record both as a tag/value collection and as typed properties, and keeps
 * the two forms in step. Assigning Tags, which each constructor does, copies every tag value into
 * the properties through their setters. Those setters normalise the text and derive the alignment
 * and policy enums. UpdatePropertiesToTags writes the properties back to the collection. The text
 * and enum forms of alignment and policy are paired, so setting either one updates the other.
 * ToDmarcText builds the record string from the properties and leaves out default alignments and
 * blank tags.
 */
using System;
using System.Linq;
using System.Text;
using JalvaRia.Net.Data;
using JalvaRia.Net.Log;
using System.Collections.Specialized;

namespace JalvaRia.Net.Dmarc
{
    public class DmarcConfiguration
    {
        /// <summary>
        /// Field initialisers run before this body, so defaults such as p "none" and v "DMARC1"
        /// hold until the Tags setter overwrites them with values from the parsed text.
        /// </summary>
        public DmarcConfiguration(string dmarcText)
        {
            Tags =new TagValueCollection( dmarcText );
        }
        public DmarcConfiguration()
        {
            Tags = new TagValueCollection();
        }

        #region Dmarc Tags

        private TagValueCollection dmarcTags = new TagValueCollection();

        private NameValueCollection ParseDmarcText(string dmarcText)
        {
            NameValueCollection nameValueCollection = new NameValueCollection();

            var items = StringSplitter.SplitQuotedByChar(dmarcText, ';', '"', StringSplitOptions.RemoveEmptyEntries);

            foreach (var item in items)
            {
                var parts = StringSplitter.SplitOnce(item, '=');
                var name =parts[0].Trim(StringTrimer.WSP_CRLF);
                var value = parts[1].Trim(StringTrimer.WSP_CRLF_Quote);
                nameValueCollection.Add(name, value);
            }
            return nameValueCollection;
        }

        /// <summary>
        /// Returns a new array on every call, naming the same eleven tags that
        /// UpdatePropertiesFromTags and UpdatePropertiesToTags handle.
        /// </summary>
        public string[] TagNames
        {
            get
            {

                return new string[] { "v", //version// mandatory
      "aspf", //  SPF Identifier Alignment Mode (OPTIONAL)
      "adkim", //DKIM Identifier Alignment Mode(OPTIONAL)
      "fo", //       Failure Reporting Options (OPTIONAL)
      "p", //        Requested Mail Receiver Policy (optional)
      "pct", //      Messages percentage Subject to Filtering
      "rf", // Failure Reporting Format// optional
      "ri", //       Report Interval// optional
      "rua", //      Reports Requested for Aggregate
      "ruf", //      Reports Requested for Forensics
      "sp"  //       Requested Mail Receiver Policy
      //       for Subdomains (optional)
      };
            }
        }

        public TagValueCollection Tags
        {
            get
            {
                return dmarcTags;
            }
            // A null collection is replaced with an empty one before the refresh, so every
            // property is reset from whatever the new collection reports.
            set
            {
                dmarcTags = value ?? new TagValueCollection();
                UpdatePropertiesFromTags();
            }
        }


        private string _adkim = string.Empty;
        public string adkim
        {
            get
            {
                return _adkim;
            }
            set
            {
                // Any text other than the record's "r", compared case-insensitively, including
                // empty, gives strict mode.
                _adkim = value ?? string.Empty;
                this.dkimAlignmentMode = (string.Compare(_adkim, "r", true) == 0) ? DmarcAlignmentMode.relaxed : DmarcAlignmentMode.strict;
            }
        }

        DmarcAlignmentMode dkimAlignmentMode = DmarcAlignmentMode.strict;
        public DmarcAlignmentMode DkimAlignmentMode
        {
            get
            {
                return dkimAlignmentMode;
            }
            set
            {
                dkimAlignmentMode = value;
                // Writes the record's letter "s" or "r" back into the text form, so reading adkim
                // after this setter returns that letter.
                _adkim = (dkimAlignmentMode == DmarcAlignmentMode.strict) ? "s" : "r";
            }
        }

        DmarcAlignmentMode spfAlignmentMode = DmarcAlignmentMode.strict;
        public DmarcAlignmentMode SpfAlignmentMode
        {
            get
            {
                return spfAlignmentMode;
            }
            set
            {
                spfAlignmentMode = value;
                // As with DkimAlignmentMode, the enum value sets the text form to the letter "s"
                // or "r".
                _aspf = (spfAlignmentMode == DmarcAlignmentMode.strict) ? "s" : "r";
            }
        }

        private string _aspf = string.Empty;
        public string aspf
        {
            get
            {
                return _aspf;
            }
            set
            {
                // Only the record's "r", ignoring case, selects relaxed; anything else, empty
                // included, means strict.
                _aspf = value ?? string.Empty;
                this.spfAlignmentMode = (string.Compare(_aspf, "r", true) == 0) ? DmarcAlignmentMode.relaxed : DmarcAlignmentMode.strict;
            }
        }

        private string _fo = string.Empty;
        public string fo
        {
            get
            {
                return _fo;
            }
            set
            {
                _fo = value ?? string.Empty;
            }
        }

        DmarcReceiverPolicy receiverPolicy = DmarcReceiverPolicy.none;
        public DmarcReceiverPolicy ReceiverPolicy
        {
            get
            {
                return receiverPolicy;
            }
            set
            {
                // Enum ToString yields the member name, so for none, quarantine and reject the
                // text form gets the same lowercase token that the p setter stores.
                receiverPolicy = value;
                _p = value.ToString();
            }
        }

        private string _p = "none";
        public string p
        {
            get
            {
                return _p;
            }
            set
            {
                // Matching ignores case, and the canonical lowercase token is stored. Null, empty
                // and unknown text all fall back to none: "REJECT" becomes "reject", and "foo"
                // becomes "none".
                _p = value ?? "none";
                if (string.Compare(_p, "quarantine", true) == 0)
                {
                    this.receiverPolicy = DmarcReceiverPolicy.quarantine;
                    _p = "quarantine";
                }
                else if (string.Compare(_p, "reject", true) == 0)
                {
                    this.receiverPolicy = DmarcReceiverPolicy.reject;
                    _p = "reject";
                }
                else
                {
                    this.receiverPolicy = DmarcReceiverPolicy.none;
                    _p = "none";
                }
            }
        }


        /// <summary>
        /// pct, rf, ri, rua and ruf are kept as raw text without any checking. Null becomes empty,
        /// and ToDmarcText omits blank values.
        /// </summary>
        private string _pct = string.Empty;
        public string pct
        {
            get
            {
                return _pct;
            }
            set
            {
                _pct = value ?? string.Empty;
            }
        }

        private string _rf = string.Empty;
        public string rf
        {
            get
            {
                return _rf;
            }
            set
            {
                _rf = value ?? string.Empty;
            }
        }

        private string _ri = string.Empty;
        public string ri
        {
            get
            {
                return _ri;
            }
            set
            {
                _ri = value ?? string.Empty;
            }
        }

        private string _rua = string.Empty;
        public string rua
        {
            get
            {
                return _rua;
            }
            set
            {
                _rua = value ?? string.Empty;
            }
        }

        private string _ruf = string.Empty;
        public string ruf
        {
            get
            {
                return _ruf;
            }
            set
            {
                _ruf = value ?? string.Empty;
            }
        }

        /// <summary>
        /// Defaults to "DMARC1", but a null assignment stores an empty string, not that default.
        /// </summary>
        private string _v = "DMARC1";
        public string v
        {
            get
            {
                return _v;
            }
            set
            {
                _v = value ?? string.Empty;
            }
        }


        /// <summary>
        /// Holds the subdomain policy only while sp is non-blank. Otherwise the getter reads
        /// ReceiverPolicy at call time, so with p=reject and no sp it returns reject, and a later
        /// change to p shows through.
        /// </summary>
        DmarcReceiverPolicy subReceiverPolicy;
        public DmarcReceiverPolicy SubReceiverPolicy
        {
            get
            {
                if (!StringUtils.IsNullOrBlank(_sp))
                {
                    return subReceiverPolicy;
                }

                return this.ReceiverPolicy;

            }
            set
            {
                subReceiverPolicy = value;
                _sp = value.ToString();
            }
        }
        private string _sp = string.Empty;
        public string sp
        {
            get
            {
                return _sp;
            }
            set
            {
                // Unlike p, unrecognised or empty text clears sp instead of defaulting to none.
                // That makes SubReceiverPolicy inherit from p. The field itself copies
                // ReceiverPolicy as it stands at the moment of this assignment.
                _sp = value ?? string.Empty;
                if (string.Compare(_sp, "quarantine", true) == 0)
                {
                    this.subReceiverPolicy = DmarcReceiverPolicy.quarantine;
                    _sp = "quarantine";
                }
                else if (string.Compare(_sp, "reject", true) == 0)
                {
                    this.subReceiverPolicy = DmarcReceiverPolicy.reject;
                    _sp = "reject";
                }
                else if (string.Compare(_sp, "none", true) == 0)
                {
                    this.subReceiverPolicy = DmarcReceiverPolicy.none;
                    _sp = "none";
                }
                else
                {
                    this.subReceiverPolicy = this.ReceiverPolicy;
                    _sp = string.Empty;
                }
            }
        }

        /// <summary>
        /// Values pass through the property setters, so normalisation and enum derivation happen
        /// here. p is read before sp, which matters because sp's fallback copies the ReceiverPolicy
        /// current at that moment.
        /// </summary>
        public void UpdatePropertiesFromTags()
        {

            adkim = this.Tags["adkim"].Value;
            aspf = this.Tags["aspf"].Value;
            fo = this.Tags["fo"].Value;
            p = this.Tags["p"].Value;
            pct = this.Tags["pct"].Value;
            rf = this.Tags["rf"].Value;
            ri = this.Tags["ri"].Value;
            rua = this.Tags["rua"].Value;
            ruf = this.Tags["ruf"].Value;
            sp = this.Tags["sp"].Value;
            v = this.Tags["v"].Value;


        }
        #endregion


        /// <summary>
        /// Writes the text forms, which hold normalised values after the setters ran. For example,
        /// a policy set through ReceiverPolicy reaches the collection as its lowercase name.
        /// </summary>
        public void UpdatePropertiesToTags()
        {
            this.Tags["adkim"].Value = adkim ;
            this.Tags["aspf"].Value = aspf;
            this.Tags["fo"].Value = fo;
            this.Tags["p"].Value = p;
            this.Tags["pct"].Value = pct;
            this.Tags["rf"].Value = rf;
            this.Tags["ri"].Value = ri;
            this.Tags["rua"].Value = rua;
            this.Tags["ruf"].Value = ruf;
            this.Tags["sp"].Value = sp;
            this.Tags["v"].Value = v;

        }

        #region ToDmarcText
        /// <summary>
        /// v and p are always written. adkim and aspf are written only when the enum is relaxed,
        /// because strict is the default; the other tags are written only when non-blank. Each
        /// entry ends in "; " except sp. With v DMARC1, relaxed DKIM alignment and p reject, the
        /// result is "v=DMARC1; adkim=r; p=reject; ".
        /// </summary>
        public string ToDmarcText()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("v={0}; ", this.v));
            if (this.dkimAlignmentMode != DmarcAlignmentMode.strict)
            {
                sb.Append(string.Format("adkim={0}; ", this.adkim));
            }

            if (this.spfAlignmentMode != DmarcAlignmentMode.strict)
            {
                sb.Append(string.Format("aspf={0}; ", this.aspf));
            }

            if (!StringUtils.IsNullOrBlank(this.fo))
            {
                sb.Append(string.Format("fo={0}; ", this.fo));
            }
            sb.Append(string.Format("p={0}; ", this.p));

            if (!StringUtils.IsNullOrBlank(this.pct))
            {
                sb.Append(string.Format("pct={0}; ", this.pct));
            }
            if (!StringUtils.IsNullOrBlank(this.rf))
            {
                sb.Append(string.Format("rf={0}; ", this.rf));
            }
            if (!StringUtils.IsNullOrBlank(this.ri))
            {
                sb.Append(string.Format("ri={0}; ", this.ri));
            }
            if (!StringUtils.IsNullOrBlank(this.rua))
            {
                sb.Append(string.Format("rua={0}; ", this.rua));
            }
            if (!StringUtils.IsNullOrBlank(this.ruf))
            {
                sb.Append(string.Format("ruf={0}; ", this.ruf));
            }

            // sp is appended last with no trailing separator, and only when it holds quarantine,
            // reject or none.
            if (!StringUtils.IsNullOrBlank(this.sp))
            {
                sb.Append(string.Format("sp={0}", this.sp));
            }
            return sb.ToString();

        }
        #endregion

    }
}
