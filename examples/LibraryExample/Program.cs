/*
 * Runs the library from the command line. It loads a message file with MailParser, prints its
 * sender, its subject and each attachment's name, type and size, then signs the same file's raw
 * bytes with DkimSigner and prints the string Sign returns.
 */
using System;
using System.IO;
using JalvaRia.Net.Dkim;
using JalvaRia.Net.Mail;

namespace LibraryExample
{
    /// <summary>
    /// Uses the library as a caller would: parses a message, then DKIM-signs it with a given key.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly four arguments are needed; otherwise the usage goes to stderr and exit code
            // 2 reports the bad call.
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: LibraryExample <message.eml> <domain> <selector> <rsa-private-key.pem>");
                return 2;
            }

            MailParser parser = new MailParser();
            parser.Load(args[0]);
            Console.WriteLine("From:    {0}", parser.From.Address);
            Console.WriteLine("Subject: {0}", parser.Subject);
            foreach (Attachment attachment in parser.Attachments)
            {
                MimePart part = attachment.ToMimePart();
                Console.WriteLine("Attachment: {0} ({1}, {2} bytes)", part.Name, part.ContentType, part.Content.Length);
            }

            DkimConfiguration dkim = new DkimConfiguration { Domain = args[1], Selector = args[2], Canonicalization = "relaxed/relaxed" };
            // The signer reads the file again as bytes rather than taking the parsed message, and
            // the PEM key text is passed whole to the context.
            string header = new DkimSigner().Sign(File.ReadAllBytes(args[0]), new DkimSignContext(dkim, File.ReadAllText(args[3])));
            Console.WriteLine();
            Console.WriteLine(header);
            return 0;
        }
    }
}
