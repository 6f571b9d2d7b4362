/*
 * Exercises the mail library directly, without a transport agent. One test signs a sample message
 * and checks the DKIM-Signature header by recomputing its body hash and verifying its RSA
 * signature over the canonical headers. Another parses a multipart report and saves it back byte
 * for byte. The rest pin down canonicalization, DKIM tag parsing, tag-list and DMARC output,
 * quoted-printable, References and Date forms, and Received parsing. Each test builds its own
 * objects and shares no state; sample messages are read from a messages folder relative to the
 * working directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using JalvaRia.Net.Data;
using JalvaRia.Net.Dkim;
using JalvaRia.Net.Dmarc;
using JalvaRia.Net.Mail;
using Xunit;

namespace DkimAgents.Tests
{
    /// <summary>
    /// The library as a caller uses it on its own: DKIM signing and parsing a message, then the
    /// rules they rest on.
    /// </summary>
    public class LibraryTests
    {
        [Fact]
        public void SignerGivesTheBodyHashAndAnRsaSignatureOfTheCanonicalHeaders()
        {
            byte[] mail = File.ReadAllBytes("messages/outbound-example.org.eml");
            using (RSA rsa = RSA.Create(2048))
            {
                // In relaxed/simple the first name is the header canonicalization and the second
                // the body one, which is why the body hash below is checked against the body with
                // only its trailing empty lines trimmed.
                DkimConfiguration dkim = new DkimConfiguration { Domain = "example.org", Selector = "sample", Identity = "alice@example.org", Canonicalization = "relaxed/simple", HeadersToSign = "From:To:Subject" };
                // The private key goes in as base64 PKCS#1 DER; Sign returns the whole header line
                // and also leaves the base64 signature in dkim.Signature, which the verification
                // below reads back.
                string header = new DkimSigner().Sign(mail, new DkimSignContext(dkim, Convert.ToBase64String(rsa.ExportRSAPrivateKey())));

                // Simple body: the body after the blank line, its trailing empty lines cut to one CRLF.
                string body = Encoding.ASCII.GetString(mail);
                // Trimming every trailing CR and LF and then adding one CRLF gives that form, e.g.
                // a body "Hi\r\n\r\n\r\n" becomes "Hi\r\n".
                body = body.Substring(body.IndexOf("\r\n\r\n") + 4).TrimEnd('\r', '\n') + "\r\n";
                Assert.Contains("bh=" + Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(body))), header);
                Assert.StartsWith("DKIM-Signature: v=1; a=rsa-sha256; c=relaxed/simple;", header);
                Assert.Contains(" i=alice@example.org;", header);

                // The b= value must be empty in the data the signature covers, so the signature is
                // kept aside and Signature cleared before the signed header block is rebuilt.
                byte[] signature = Convert.FromBase64String(dkim.Signature);
                dkim.Signature = string.Empty;
                MailParser parser = new MailParser();
                parser.Load(mail);
                // CanonicalizeSignedHeader yields the headers named in h= in canonical form
                // followed by the DKIM-Signature header, the byte string the RSA signature is
                // checked against.
                byte[] hashed = DkimCanonicalizer.CanonicalizeSignedHeader(dkim, parser.Headers.GetBytes());
                Assert.True(rsa.VerifyData(hashed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                // Relaxed form lowercases names and drops the space after the colon, and the
                // headers follow the From:To:Subject order given to the signer.
                Assert.StartsWith("from:Alice <alice@example.org>\r\nto:Bob <bob@example.com>\r\nsubject:Quarterly figures\r\n", Encoding.ASCII.GetString(hashed));
                // What was signed ends as a verifier canonicalizes the header it receives.
                Assert.EndsWith(Encoding.ASCII.GetString(DkimCanonicalizer.CanonicalizeDkimHeader(DkimCanonAlgorithms.relaxed, new Header(header))), Encoding.ASCII.GetString(hashed));
            }
        }

        [Fact]
        public void ParserGivesHeadersBodiesAndAttachments()
        {
            byte[] mail = File.ReadAllBytes("messages/report.eml");
            MailParser parser = new MailParser();
            // Load also accepts a stream and reports whether parsing succeeded.
            Assert.True(parser.Load(new MemoryStream(mail)));

            Assert.Equal("alice@example.org", parser.From.Address);
            Assert.Equal("secretary@example.org", parser.Sender.Address);
            Assert.Equal("Monthly report", parser.Subject);
            // MessageID comes back without its angle brackets.
            Assert.Equal("report-2026-12@example.org", parser.MessageID);
            Assert.Equal(new DateTimeOffset(2026, 12, 11, 14, 0, 0, TimeSpan.Zero), parser.SentDateTime);
            // The bodies are compared as .NET strings, so any transfer encoding or charset in the
            // file must already be undone, leaving é and = as plain characters.
            Assert.Equal("Café at noon = fine, the report is in the attachment.\r\n", parser.TextBody);
            Assert.Equal("<p>Café at noon</p>\r\n", parser.HtmlBody);
            // Attachments must hold exactly one item; ToMimePart gives its name, content type and
            // decoded bytes, here 0 through 9.
            MimePart attachment = Assert.Single(parser.Attachments).ToMimePart();
            Assert.Equal(("report.bin", "application/octet-stream"), (attachment.Name, attachment.ContentType));
            Assert.Equal(Enumerable.Range(0, 10).Select(i => (byte)i), attachment.Content);

            string copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".eml");
            // With nothing changed, the saved copy must equal the loaded bytes exactly; the
            // temporary file gets a unique name and is deleted afterwards.
            parser.SaveAs(copy, false);
            Assert.Equal(mail, File.ReadAllBytes(copy));
            File.Delete(copy);
        }

        [Fact]
        public void EditedTextIsRebuiltWithTheAttachmentBesideIt()
        {
            MailParser parser = new MailParser();
            // A two-part multipart/mixed message: a plain text part and a base64 attachment whose
            // content AAEC decodes to the bytes 0, 1, 2.
            parser.Load(Encoding.ASCII.GetBytes("From: alice@example.org\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n"
                + "--b1\r\nContent-Type: text/plain; charset=us-ascii\r\n\r\nSee the file.\r\n"
                + "--b1\r\nContent-Type: application/octet-stream; name=\"a.bin\"\r\nContent-ID: <a1@example.org>\r\nContent-Transfer-Encoding: base64\r\nContent-Disposition: attachment; filename=\"a.bin\"\r\n\r\nAAEC\r\n--b1--\r\n"));

            // Setting TextBody replaces the text part's content while the attachment stays, as the
            // next two checks show before anything is rebuilt.
            parser.TextBody = "Changed.\r\n";
            Assert.Single(parser.Attachments);
            Assert.Equal("Changed.\r\n", parser.TextBody);

            // UpdateToSource rebuilds the encoded message from the edited parts; the root must
            // stay multipart/mixed and the attachment bytes must survive the round trip.
            parser.UpdateToSource();
            Assert.Equal("multipart/mixed", parser.RootMimePart.ContentType);
            Assert.Equal("Changed.\r\n", parser.TextBody);
            Assert.Equal(new byte[] { 0, 1, 2 }, Assert.Single(parser.Attachments).ToMimePart().Content);
            // Each delimiter starts its own line.
            MimeKit.MimeMessage rebuilt = MimeKit.MimeMessage.Load(new MemoryStream(parser.RootMimePart.EncodedContent));
            // MimeKit parses EncodedContent independently, so a delimiter glued to the end of the
            // text line would merge the parts and fail these two checks.
            Assert.Equal("Changed.", rebuilt.TextBody.TrimEnd());
            Assert.Single(rebuilt.Attachments);
        }

        /// <summary>
        /// RFC 6376 section 3.4.5.
        /// </summary>
        [Fact]
        public void CanonicalizationFollowsTheRfcExample()
        {
            // Header B is folded onto a second line with a tab and has spaces around its colon and
            // at its end; the body has inner whitespace runs and two trailing empty lines.
            byte[] headers = Encoding.ASCII.GetBytes("A: X\r\nB : Y\t\r\n\tZ  \r\n");
            byte[] body = Encoding.ASCII.GetBytes(" C \r\nD \t E\r\n\r\n\r\n");
            string[] names = { "A", "B" };

            // Relaxed header form lowercases names, removes whitespace around the colon, unfolds,
            // collapses runs to one space and trims the end: "B : Y\t\r\n\tZ  " becomes "b:Y Z".
            Assert.Equal("a:X\r\nb:Y Z\r\n", Encoding.ASCII.GetString(DkimCanonicalizer.CanonicalizeHeader(DkimCanonAlgorithms.relaxed, names, headers)));
            // Simple header form returns the named headers unchanged, folding included.
            Assert.Equal("A: X\r\nB : Y\t\r\n\tZ  \r\n", Encoding.ASCII.GetString(DkimCanonicalizer.CanonicalizeHeader(DkimCanonAlgorithms.simple, names, headers)));
            // Relaxed body form strips trailing whitespace per line, shrinks inner runs to one
            // space and drops trailing empty lines, but keeps the leading space of " C".
            Assert.Equal(" C\r\nD E\r\n", Encoding.ASCII.GetString(DkimCanonicalizer.CanonicalizeBody(DkimCanonAlgorithms.relaxed, body)));
            // Simple body form only drops the trailing empty lines, keeping all whitespace inside
            // lines.
            Assert.Equal(" C \r\nD \t E\r\n", Encoding.ASCII.GetString(DkimCanonicalizer.CanonicalizeBody(DkimCanonAlgorithms.simple, body)));
            // Both expected hashes are for an empty body, one per pairing of hash algorithm and
            // canonicalization, so ComputeBodyHash is checked on empty input under each.
            Assert.Equal("47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=", DkimCanonicalizer.ComputeBodyHash(new byte[0], -1, DkimHashAlgorithm.sha256, DkimCanonAlgorithms.relaxed));
            Assert.Equal("uoq1oCgLlTqpdDX/iUbLy7J1Wic=", DkimCanonicalizer.ComputeBodyHash(new byte[0], -1, DkimHashAlgorithm.sha1, DkimCanonAlgorithms.simple));
        }

        [Fact]
        public void SignatureTagsFillTheConfiguration()
        {
            // The tag list is folded with CRLF and tab, h= has spaces around a colon, and b= is
            // split by folding whitespace, so parsing must unfold and drop whitespace inside the
            // base64 before decoding.
            DkimConfiguration dkim = new DkimConfiguration
            {
                Tags = new TagValueCollection("v=1; a=rsa-sha1; c=simple/relaxed; d=example.org; s=sel1;\r\n\ti=alice@example.org; l=120; h=From : To:Subject;\r\n\tbh=YWJj; b=dGVz\r\n\t dA==")
            };

            // a=rsa-sha1 selects sha1, and c=simple/relaxed sets the header algorithm from the
            // first name and the body algorithm from the second.
            Assert.Equal(("1", DkimHashAlgorithm.sha1, DkimCanonAlgorithms.simple, DkimCanonAlgorithms.relaxed), (dkim.Version, dkim.HashAlgorithm, dkim.HeaderCanonAlgorithms, dkim.BodyCanonAlgorithms));
            // l=120 is read into SignLength as the integer 120.
            Assert.Equal(("example.org", "sel1", "alice@example.org", 120), (dkim.Domain, dkim.Selector, dkim.Identity, dkim.SignLength));
            // h= is split on colons and each name trimmed, so "From : To" yields From and To.
            Assert.Equal(new[] { "From", "To", "Subject" }, dkim.HeadersToCanon);
            Assert.Equal("YWJj", dkim.BodyHash);
            Assert.Equal("test", Encoding.ASCII.GetString(Convert.FromBase64String(dkim.Signature)));
        }

        [Fact]
        public void TagListsAndDmarcRecordsAreWrittenAsTheyAreRead()
        {
            // ToString writes a semicolon after the last tag even when the input had none.
            Assert.Equal("text/plain; charset=utf-8; format=flowed;", new TagValueCollection("text/plain; charset=utf-8; format=flowed").ToString());
            Assert.Equal("charset=utf-8", string.Format("{0}", new TagValue("charset", "utf-8")));
            Header disposition = new Header("Content-Disposition", "attachment");
            // The header prints with the new value once PrimaryValue is changed and
            // UpdateSubValues has been called.
            disposition.PrimaryValue = "inline";
            disposition.UpdateSubValues();
            Assert.Equal("Content-Disposition: inline", disposition.ToString());

            DmarcConfiguration dmarc = new DmarcConfiguration("v=DMARC1; p=reject; adkim=r; aspf=r");
            Assert.Equal((DmarcAlignmentMode.relaxed, DmarcAlignmentMode.relaxed), (dmarc.DkimAlignmentMode, dmarc.SpfAlignmentMode));
            dmarc.SpfAlignmentMode = DmarcAlignmentMode.relaxed;
            // ToDmarcText writes v first and then adkim, aspf and p, each followed by "; ", not in
            // the order they were read.
            Assert.Equal("v=DMARC1; adkim=r; aspf=r; p=reject; ", dmarc.ToDmarcText());
        }

        [Fact]
        public void QuotedPrintableEncodesTheRangeWithItsLineBreaks()
        {
            byte[] text = Encoding.ASCII.GetBytes("xxa=b\r\n\r\ncyy");

            // Start 2 and length 8 cover "a=b\r\n\r\nc", leaving out the xx and yy around it; '='
            // becomes =3D while each CRLF stays a line break.
            Assert.Equal("a=3Db\r\n\r\nc", new QuotedPrintable().Encode(text, 2, 8));
        }

        [Fact]
        public void ReferencesAndDatesKeepTheirHeaderForms()
        {
            MailParser parser = new MailParser();
            // The References value is folded with CRLF and tab and separated by a tab, yet parses
            // into three ids without brackets.
            parser.Load(Encoding.ASCII.GetBytes("From: alice@example.org\r\nReferences: <a@example.org>\r\n\t<b@example.org>\t<c@example.org>\r\n\r\nHello\r\n"));
            Assert.Equal(new[] { "a@example.org", "b@example.org", "c@example.org" }, parser.References);

            // ToHeaderValue puts the brackets back and joins ids with single spaces.
            Assert.Equal("<a@example.org> <b@example.org>", new ReferenceList { "a@example.org", "b@example.org" }.ToHeaderValue());
            // GetString keeps the value's own offset, written as -0500, and zero-pads the time
            // fields.
            Assert.Equal("Fri, 11 Dec 2026 09:05:03 -0500", GMTDateTime.GetString(new DateTimeOffset(2026, 12, 11, 9, 5, 3, TimeSpan.FromHours(-5))));
        }

        /// <summary>
        /// The rows cover a bracketed address in parentheses, an IPv6 literal that is also the
        /// address, a hop with no address, and a by-only header whose remote fields are empty; the
        /// protocol keeps its case.
        /// </summary>
        [Theory]
        [InlineData("from mail.example.org (mail.example.org [192.0.2.10]) by mx.example.com (Postfix) with ESMTPS id 4Abc12; Fri, 11 Dec 2026 09:30:05 +0000", "mail.example.org", "192.0.2.10", "mx.example.com", "ESMTPS")]
        [InlineData("from [IPv6:2001:db8::1] (helo=laptop) by relay.example.com with esmtpa; Fri, 11 Dec 2026 09:30:05 +0000", "[IPv6:2001:db8::1]", "2001:db8::1", "relay.example.com", "esmtpa")]
        [InlineData("from mail.example.org (helo=mail) by mx.example.com with ESMTP; Fri, 11 Dec 2026 09:30:05 +0000", "mail.example.org", "", "mx.example.com", "ESMTP")]
        [InlineData("by mx.example.com (Postfix, from userid 1000) id 4Abc12; Fri, 11 Dec 2026 09:30:05 +0000", "", "", "mx.example.com", "")]
        public void ReceivedHeadersGiveTheHops(string value, string remoteDomain, string remoteAddress, string localDomain, string protocol)
        {
            ReceivedTimeStamp received = new ReceivedTimeStamp(value);

            Assert.Equal((remoteDomain, remoteAddress, localDomain, protocol), (received.RemoteDomain, received.RemoteAddress, received.LocalDomain, received.Protocol));
            // Every row carries the same date after its last semicolon.
            Assert.Equal(new DateTimeOffset(2026, 12, 11, 9, 30, 5, TimeSpan.Zero), received.ReceivedDateTime);
        }
    }
}
