using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using DkimInboundAgent;

namespace DkimAgents.Tests
{
    /// <summary>
    /// Adds entries to the inbound agent's settings file beside its DLL for one test, and puts the
    /// shipped file back afterwards. ConfigReader rereads the file on every call once three
    /// seconds have passed since it was made, so the first change waits for that.
    /// </summary>
    public sealed class InboundSettings : IDisposable
    {
        private static readonly string Path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(DkimInboundFactory).Assembly.Location), "DkimInboundAgent.dll.config");
        private static readonly string Shipped = File.ReadAllText(Path);
        private static readonly DateTime Rereading = ConfigReader.Instance != null ? DateTime.Now.AddSeconds(3.2) : DateTime.MaxValue;

        private InboundSettings()
        {
        }

        /// <summary>
        /// Each entry is "Section key=value"; a key already in the section gets the new value.
        /// </summary>
        public static InboundSettings With(params string[] entries)
        {
            XDocument settings = XDocument.Parse(Shipped);
            foreach (string entry in entries)
            {
                string[] parts = entry.Split(new[] { ' ' }, 2);
                string[] keyValue = parts[1].Split(new[] { '=' }, 2);
                XElement section = settings.Root.Element(parts[0]);
                section.Elements("add").Where(add => (string)add.Attribute("key") == keyValue[0]).Remove();
                section.Add(new XElement("add", new XAttribute("key", keyValue[0]), new XAttribute("value", keyValue[1])));
            }
            TimeSpan wait = Rereading - DateTime.Now;
            if (wait > TimeSpan.Zero)
            {
                Thread.Sleep(wait);
            }
            settings.Save(Path);
            return new InboundSettings();
        }

        public void Dispose()
        {
            File.WriteAllText(Path, Shipped);
        }
    }
}
