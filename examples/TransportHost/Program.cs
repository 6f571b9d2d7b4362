/*
 * Picks the inbound or the outbound path from the first argument, runs Host on the message file,
 * and prints either the inbound rejection or the accepted envelope sender with the full message.
 * Inbound needs five arguments, while outbound takes three, or four when the last is "system",
 * which marks a system message.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace TransportHost
{
    /// <summary>
    /// The start: runs one agent on one message file and prints what came of it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 5 && args[0] == "inbound")
            {
                MailItem mailItem;
                ReceiveMessageEventSource source = Host.Receive(File.ReadAllBytes(args[1]), Host.Session(args[2], args[3]), args[4], out mailItem);
                // A rejection still exits with 0, since it is the agent's outcome and not a
                // failure of the run.
                if (source.Rejection.HasValue)
                {
                    Console.WriteLine("Rejected: {0}", source.Rejection.Value);
                    return 0;
                }
                Print(mailItem);
                return 0;
            }
            if ((args.Length == 3 || (args.Length == 4 && args[3] == "system")) && args[0] == "outbound")
            {
                // args.Length == 4 can only hold here when args[3] is "system", because of the
                // test above.
                Print(Host.Route(File.ReadAllBytes(args[1]), args[2], args.Length == 4));
                return 0;
            }
            Console.Error.WriteLine("usage: TransportHost inbound <message.eml> <remote-ip> <helo-name> <mail-from>");
            Console.Error.WriteLine("       TransportHost outbound <message.eml> <mail-from> [system]");
            return 2;
        }

        private static void Print(MailItem mailItem)
        {
            // Trim removes any leading or trailing angle brackets from the address text, so the
            // line shows a single pair.
            Console.WriteLine("Accepted. MAIL FROM:<{0}>", mailItem.FromAddress.ToString().Trim('<', '>'));
            Console.WriteLine();
            // The whole stored message is decoded as UTF-8 for display.
            Console.Write(Encoding.UTF8.GetString(Host.ReadAll(mailItem)));
        }
    }
}
