// Stand-in for the outside COM DKIM signer that the outbound agent creates by its class id. It
// holds only the members the agent calls: it decides from the sender's domain whether a message
// is signed, DKIM-signs the whole MIME with MimeKit, names a new envelope sender when its
// settings give one, and keeps a log. Its settings are the plain file EADKIMMgrObjLib.ini beside
// its DLL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using MimeKit;
using MimeKit.Cryptography;

namespace EADKIMMgrObjLib
{
    [Guid("5865EA97-AC74-4c0f-9E35-84C24B3F31A8")]
    public class DKIMSigner
    {
        private readonly string folder = Path.GetDirectoryName(typeof(DKIMSigner).Assembly.Location);
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly StringBuilder log = new StringBuilder();

        public DKIMSigner()
        {
            foreach (string line in File.ReadAllLines(Path.Combine(folder, "EADKIMMgrObjLib.ini")))
            {
                int equals = line.IndexOf('=');
                if (!line.TrimStart().StartsWith("#") && equals > 0)
                {
                    settings[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public string NewMailFromAddress
        {
            get { return Setting("NewMailFrom"); }
        }

        public int GetLogLevel()
        {
            int level;
            return int.TryParse(Setting("LogLevel"), out level) ? level : 0;
        }

        /// <summary>
        /// Kept only at log level 1 and above.
        /// </summary>
        public void WriteVerboseLog(string text)
        {
            if (GetLogLevel() >= 1)
            {
                AppendLog(text);
            }
        }

        public void AppendLog(string text)
        {
            log.AppendFormat("{0:yyyy-MM-dd HH:mm:ss} {1}\r\n", DateTime.Now, text);
        }

        /// <summary>
        /// Appends what was collected to the log file and starts a new collection.
        /// </summary>
        public void DumpLog()
        {
            File.AppendAllText(Path.Combine(folder, Setting("LogFile")), log.ToString());
            log.Clear();
        }

        /// <summary>
        /// The summary is "[name, ]address, subject, |(To)..."; the message may be signed when
        /// the first address in it belongs to the signing domain.
        /// </summary>
        public bool TestConfigEx(byte[] summary, bool isSystemMessage)
        {
            string sender = SenderOf(Encoding.UTF8.GetString(summary));
            string domain = sender.Substring(sender.LastIndexOf('@') + 1);
            bool eligible = sender.Length > 0 && string.Equals(domain, Setting("Domain"), StringComparison.OrdinalIgnoreCase);
            AppendLog(string.Format("sender {0}{1}: {2}", sender, isSystemMessage ? " (system message)" : string.Empty, eligible ? "signed" : "not signed"));
            return eligible;
        }

        /// <summary>
        /// Returns the whole message with a DKIM-Signature (relaxed/relaxed, rsa-sha256) on top.
        /// </summary>
        public object SignContentEx(byte[] mime, bool isSystemMessage)
        {
            MimeMessage message = MimeMessage.Load(new MemoryStream(mime, false));
            DkimSigner signer = new DkimSigner(Path.Combine(folder, Setting("PrivateKeyFile")), Setting("Domain"), Setting("Selector"), DkimSignatureAlgorithm.RsaSha256)
            {
                HeaderCanonicalizationAlgorithm = DkimCanonicalizationAlgorithm.Relaxed,
                BodyCanonicalizationAlgorithm = DkimCanonicalizationAlgorithm.Relaxed
            };
            signer.Sign(message, new HeaderId[] { HeaderId.From, HeaderId.Subject, HeaderId.To, HeaderId.Cc, HeaderId.Date, HeaderId.MessageId });

            FormatOptions options = FormatOptions.Default.Clone();
            options.NewLineFormat = NewLineFormat.Dos;
            MemoryStream signed = new MemoryStream();
            message.WriteTo(options, signed);
            AppendLog("signed for " + Setting("Domain"));
            return signed.ToArray();
        }

        private static string SenderOf(string summary)
        {
            int recipients = summary.IndexOf("|(", StringComparison.Ordinal);
            foreach (string field in (recipients == -1 ? summary : summary.Substring(0, recipients)).Split(new string[] { ", " }, StringSplitOptions.None))
            {
                if (field.IndexOf('@') > 0 && field.IndexOf(' ') == -1)
                {
                    return field;
                }
            }
            return string.Empty;
        }

        private string Setting(string name)
        {
            string value;
            return settings.TryGetValue(name, out value) ? value : string.Empty;
        }
    }
}
