/*
 * Tests drive each of the six CCTPSendSmtp send methods through ICCTPSendSmtp. Each test then
 * parses what arrived, either from netDumbster's SimpleSmtpServer or from SmtpResponder, and
 * checks the recipients, subject, body, attachment, login and the returned codes. Calls without a
 * port argument need a server on 25, so those tests bind 25, and the Ex variants get a free port.
 * The constructor writes a small attachment file. Dispose deletes that file and the settings key,
 * so every test starts with no file left over and no settings. Parallel runs are disabled because
 * tests share port 25, that file path and that key.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using netDumbster.smtp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CCTPSendSmtp.Tests
{
    /// <summary>
    /// Each call goes through CCTPSendSmtp as a COM client holds it, against netDumbster or the
    /// SmtpResponder on this machine. Settings live in the throw-away registry that
    /// MONO_REGISTRY_PATH names, and the key is removed after each test.
    /// </summary>
    public class CCTPSendSmtpTests : IDisposable
    {
        /// <summary>
        /// Subkey under HKEY_LOCAL_MACHINE that Dispose removes with its whole tree after every
        /// test.
        /// </summary>
        const string Key = @"SOFTWARE\DalroTo\CCTPSendSmtp";
        /// <summary>
        /// Same temp path in every test; xUnit builds a fresh instance per test, so the file is
        /// rewritten before each one.
        /// </summary>
        readonly string attachment = Path.Combine(Path.GetTempPath(), "note.txt");

        public CCTPSendSmtpTests()
        {
            File.WriteAllText(attachment, "attached text");
        }

        public void Dispose()
        {
            File.Delete(attachment);
            // The false argument makes a missing key raise nothing, since most tests write no
            // setting.
            Registry.LocalMachine.DeleteSubKeyTree(Key, false);
        }

        /// <summary>
        /// Single throws unless exactly one message arrived, so callers also assert that nothing
        /// was sent twice.
        /// </summary>
        static MailMessage Single(SimpleSmtpServer server)
        {
            return MailMessageMimeParser.ParseMessage(server.ReceivedEmail.Single().Data);
        }

        [Fact]
        public void IssueMessage_SendsSubjectBodyAndAttachmentToEachRecipient()
        {
            // IssueMessage takes no port, so the responder must listen on 25.
            using (var responder = new SmtpResponder(25))
            {
                ICCTPSendSmtp smtp = new CCTPSendSmtp();
                // The doubled semicolon leaves an empty entry; the test expects it skipped, giving
                // two recipients in the given order.
                Assert.Equal(0, smtp.IssueMessage("127.0.0.1", "me@example.org", "a@example.org;;b@example.org", "Hello", "Hi there", attachment, out int code));
                Assert.Equal(0, code);
                MailMessage mail = responder.Message;
                Assert.Equal(new[] { "a@example.org", "b@example.org" }, mail.To.Select(a => a.Address));
                Assert.Equal("Hello", mail.Subject);
                // Trim drops the line break that the body can carry after parsing.
                Assert.Equal("Hi there", mail.Body.Trim());
                Assert.Equal("note.txt", mail.Attachments.Single().Name);
                Assert.Equal("attached text", new StreamReader(mail.Attachments.Single().ContentStream).ReadToEnd());
            }
        }

        [Fact]
        public void IssueMessageEx_SendsAnHtmlBodyToTheGivenPort()
        {
            using (var server = SimpleSmtpServer.Start())
            {
                ICCTPSendSmtp smtp = new CCTPSendSmtp();
                // With the ninth argument true the body is expected to arrive as HTML.
                Assert.Equal(0, smtp.IssueMessageEx("127.0.0.1", "me@example.org", "a@example.org", "Hello", "<b>Hi</b>", "", server.Configuration.Port, false, true, out int code));
                MailMessage mail = Single(server);
                Assert.True(mail.IsBodyHtml);
                Assert.Equal("<b>Hi</b>", mail.Body.Trim());
            }
        }

        [Fact]
        public void IssueMessageAuth_LogsInWithTheLoginPartAndSendsFromTheAddress()
        {
            using (var responder = new SmtpResponder(25))
            {
                ICCTPSendSmtp smtp = new CCTPSendSmtp();
                // The part before the colon is the login and the part after it is the From
                // address.
                Assert.Equal(0, smtp.IssueMessageAuth("127.0.0.1", "me:me@example.org", "secret", "a@example.org", "Hello", "Hi", "", out int code));
                // An AUTH PLAIN payload is an empty authorization id, the login and the password,
                // each separated by NUL.
                Assert.Equal("\0me\0secret", responder.Login);
                Assert.Equal("me@example.org", responder.Message.From.Address);
            }
        }

        [Fact]
        public void IssueMessageAuthEx_LogsInAtTheGivenPortWithALoginThatHoldsColons()
        {
            using (var responder = new SmtpResponder())
            {
                ICCTPSendSmtp smtp = new CCTPSendSmtp();
                // With two colons the login keeps the first one: only the last colon separates
                // login from address.
                Assert.Equal(0, smtp.IssueMessageAuthEx("127.0.0.1", "dom:me:me@example.org", "secret", "a@example.org", "Hello", "Hi", "", responder.Port, false, false, out int code));
                Assert.Equal("\0dom:me\0secret", responder.Login);
                Assert.Equal("me@example.org", responder.Message.From.Address);
            }
        }

        [Fact]
        public void IssueRFC822Message_SendsTheBodyWithNoSubject()
        {
            using (var server = SimpleSmtpServer.Start(25))
            {
                ICCTPSendSmtp smtp = new CCTPSendSmtp();
                // Port 25 again because this call has no port parameter.
                Assert.Equal(0, smtp.IssueRFC822Message("127.0.0.1", "me@example.org", "a@example.org", "Just the body", out int code));
                MailMessage mail = Single(server);
                Assert.Equal("", mail.Subject);
                Assert.Equal("Just the body", mail.Body.Trim());
            }
        }

        [Fact]
        public void IssueRFC822MessageAuth_LogsInAndSendsTheBodyWithNoSubject()
        {
            using (var responder = new SmtpResponder(25))
            {
                ICCTPSendSmtp smtp = new CCTPSendSmtp();
                Assert.Equal(0, smtp.IssueRFC822MessageAuth("127.0.0.1", "me:me@example.org", "secret", "a@example.org", "Just the body", out int code));
                Assert.Equal("\0me\0secret", responder.Login);
                Assert.Equal("", responder.Message.Subject);
                Assert.Equal("Just the body", responder.Message.Body.Trim());
            }
        }

        [Fact]
        public void SenderAddressSetting_BecomesFromWhileTheFromArgumentBecomesSender()
        {
            // The setting is written before the call; From is then taken from the setting, and the
            // from argument moves to Sender.
            Assert.True(new MyRegistry().WriteString("SenderAddress", "office@example.org"));
            using (var server = SimpleSmtpServer.Start())
            {
                ICCTPSendSmtp smtp = new CCTPSendSmtp();
                Assert.Equal(0, smtp.IssueMessageEx("127.0.0.1", "me@example.org", "a@example.org", "Hello", "Hi", "", server.Configuration.Port, false, false, out int code));
                MailMessage mail = Single(server);
                Assert.Equal("office@example.org", mail.From.Address);
                Assert.Equal("me@example.org", mail.Sender.Address);
            }
        }

        [Fact]
        public void SelfSignedCertificate_IsRefusedUnlessIgnoreServerCertificateErrorsIsOne()
        {
            var certificate = new X509Certificate2("server.pfx", "test");
            // Port 0 lets the system choose a free port, and the certificate makes the responder
            // offer STARTTLS.
            using (var responder = new SmtpResponder(0, certificate))
            {
                ICCTPSendSmtp smtp = new CCTPSendSmtp();
                // With the eighth argument true the client starts TLS, refuses the self-signed
                // certificate and returns a negative result without ever reaching DATA.
                Assert.True(smtp.IssueMessageEx("127.0.0.1", "me@example.org", "a@example.org", "Hello", "Hi", "", responder.Port, true, false, out int code) < 0);
                Assert.DoesNotContain("DATA", responder.Received);
            }

            // Once the setting is 1, the same call and certificate are accepted and the message
            // gets through.
            Assert.True(new MyRegistry().WriteInt("IgnoreServerCertificateErrors", 1));
            using (var responder = new SmtpResponder(0, certificate))
            {
                ICCTPSendSmtp smtp = new CCTPSendSmtp();
                Assert.Equal(0, smtp.IssueMessageEx("127.0.0.1", "me@example.org", "a@example.org", "Hello", "Hi", "", responder.Port, true, false, out int code));
                Assert.Contains("DATA", responder.Received);
            }
        }

        [Fact]
        public void Failures_AreReturnedAsNegativeCodes()
        {
            ICCTPSendSmtp smtp = new CCTPSendSmtp();
            using (var server = SimpleSmtpServer.Start())
            {
                // A malformed from address gives -1; code stays 0 because no server reply was
                // involved.
                Assert.Equal(-1, smtp.IssueMessageEx("127.0.0.1", "not an address", "a@example.org", "Hello", "Hi", "", server.Configuration.Port, false, false, out int code));
                Assert.Equal(0, code);
                Assert.Equal(-4, smtp.IssueMessageEx("127.0.0.1", "me@example.org", null, "Hello", "Hi", "", server.Configuration.Port, false, false, out code));
                Assert.Equal(0, code);
                Assert.Equal(0, server.ReceivedEmailCount);
            }

            // This responder answers MAIL with 550, so the call fails with -4 and the server's
            // reply code comes back through code.
            using (var responder = new SmtpResponder(0, null, "550 no such sender"))
            {
                Assert.Equal(-4, smtp.IssueMessageEx("127.0.0.1", "me@example.org", "a@example.org", "Hello", "Hi", "", responder.Port, false, false, out int code));
                Assert.Equal(550, code);
            }
        }

        [Fact]
        public void Attachment_ThatIsMissingIsLeftOutAndOneWithTheLongPathPrefixIsAttached()
        {
            ICCTPSendSmtp smtp = new CCTPSendSmtp();
            using (var responder = new SmtpResponder())
            {
                // A missing attachment is skipped without failing the send.
                Assert.Equal(0, smtp.IssueMessageEx("127.0.0.1", "me@example.org", "a@example.org", "Hello", "Hi", attachment + ".missing", responder.Port, false, false, out int code));
                Assert.Empty(responder.Message.Attachments);
            }

            using (var responder = new SmtpResponder())
            {
                // The \\?\ long-path prefix still resolves the file, and the attachment keeps its
                // plain file name.
                Assert.Equal(0, smtp.IssueMessageEx("127.0.0.1", "me@example.org", "a@example.org", "Hello", "Hi", @"\\?\" + attachment, responder.Port, false, false, out int code));
                Assert.Equal("note.txt", responder.Message.Attachments.Single().Name);
            }
        }

        [Fact]
        public void MyRegistry_MatchesNamesInAnyCaseAndGivesTheDefaultForAnotherTypeOrAMissingValue()
        {
            var registry = new MyRegistry();
            // Written in lower case, read back in mixed case.
            Assert.True(registry.WriteString("senderaddress", "office@example.org"));
            Assert.Equal("office@example.org", registry.ReadString("SenderAddress"));

            // Stored as a string, so ReadInt ignores it and returns the default 60001.
            Assert.True(registry.WriteString("ConnectionTimeout", "5000"));
            Assert.Equal(60001, registry.ReadInt("ConnectionTimeout", 60001));
            Assert.Equal(7, registry.ReadInt("NoSuchValue", 7));
        }
    }
}
