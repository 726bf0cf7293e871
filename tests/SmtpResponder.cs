/*
 * Runs a one-connection SMTP session on a pool thread started by the constructor. It answers each
 * command with a fixed reply and stores every client line under a lock. The Received, Login and
 * Message properties wait up to ten seconds for that session to end before reading the stored
 * lines, so they belong after the client's call has returned. The listener stops when the session
 * ends or on Dispose, whichever comes first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using netDumbster.smtp;

namespace CCTPSendSmtp.Tests
{
    /// <summary>
    /// A short SMTP peer for what netDumbster can't serve under Mono (a login, STARTTLS, an error
    /// reply, a message with an attachment): it serves one connection, records the client's lines,
    /// offers AUTH PLAIN and, given a certificate, STARTTLS, and answers MAIL with the reply it is
    /// given.
    /// </summary>
    sealed class SmtpResponder : IDisposable
    {
        readonly TcpListener listener;
        readonly X509Certificate2 certificate;
        readonly string mailReply;
        readonly Task serving;
        readonly List<string> lines = new List<string>();

        public SmtpResponder(int port = 0, X509Certificate2 certificate = null, string mailReply = "250 OK")
        {
            this.certificate = certificate;
            this.mailReply = mailReply;
            listener = new TcpListener(IPAddress.Loopback, port);
            // Lets a fixed port such as 25 be bound again right after the previous test's listener
            // closed.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            // Serve accepts one client only and then stops the listener.
            serving = Task.Run(() => Serve());
        }

        /// <summary>
        /// Valid after Start, which replaces a requested port 0 with the one the system chose.
        /// </summary>
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Every line the client sent, once it has closed the connection.</summary>
        public string[] Received
        {
            get
            {
                // If the session is still running after ten seconds, the lines received so far are
                // returned.
                serving.Wait(TimeSpan.FromSeconds(10));
                // Serve adds to the list on another thread, hence the lock and the copy.
                lock (lines) return lines.ToArray();
            }
        }

        /// <summary>The login and password of the AUTH PLAIN line.</summary>
        public string Login
        {
            get
            {
                // Single throws unless exactly one AUTH PLAIN line was sent.
                string auth = Received.Single(l => l.StartsWith("AUTH PLAIN "));
                // Skips the 11 characters of "AUTH PLAIN " and decodes the base64 rest.
                return Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(11)));
            }
        }

        /// <summary>The message sent after DATA, parsed.</summary>
        public MailMessage Message
        {
            get
            {
                string[] received = Received;
                // The message lines lie between DATA and the first lone "." after it.
                int start = Array.IndexOf(received, "DATA") + 1;
                var data = received.Skip(start).Take(Array.IndexOf(received, ".", start) - start);
                // Undoes dot-stuffing: a sent line "..x" becomes ".x".
                return MailMessageMimeParser.ParseMessage(string.Join("\r\n", data.Select(l => l.StartsWith("..") ? l.Substring(1) : l)));
            }
        }

        void Serve()
        {
            try
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Stream stream = client.GetStream();
                    var reader = new StreamReader(stream);
                    // SMTP needs CRLF line ends, and AutoFlush sends each reply at once.
                    var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                    writer.WriteLine("220 test");
                    bool inData = false;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        lock (lines) lines.Add(line);
                        if (inData)
                        {
                            // Inside DATA only the lone dot is answered, with 250 for the whole
                            // message.
                            if (line == ".") { inData = false; writer.WriteLine("250 OK"); }
                            continue;
                        }
                        // Only the first word counts, so "MAIL FROM:<...>" matches MAIL.
                        switch (line.Split(' ')[0].ToUpperInvariant())
                        {
                            case "EHLO":
                                writer.WriteLine("250-test");
                                // STARTTLS is not offered again once the stream is already
                                // encrypted.
                                if (certificate != null && !(stream is SslStream)) writer.WriteLine("250-STARTTLS");
                                writer.WriteLine("250 AUTH PLAIN");
                                break;
                            case "STARTTLS":
                                // The 220 goes out in plain text before the handshake, as the
                                // client expects.
                                writer.WriteLine("220 ready");
                                var ssl = new SslStream(stream);
                                // No client certificate is asked for and no revocation check is
                                // made.
                                ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
                                stream = ssl;
                                // New reader and writer so every later line travels over TLS.
                                reader = new StreamReader(stream);
                                writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                                break;
                            case "AUTH": writer.WriteLine("235 OK"); break;
                            case "MAIL": writer.WriteLine(mailReply); break;
                            case "DATA": writer.WriteLine("354 go on"); inData = true; break;
                            // Returning closes the client through the using block and stops the
                            // listener in finally.
                            case "QUIT": writer.WriteLine("221 bye"); return;
                            default: writer.WriteLine("250 OK"); break;
                        }
                    }
                }
            }
            catch (IOException)
            {
                // The client gave up, such as after refusing the certificate.
            }
            catch (AuthenticationException)
            {
            }
            finally
            {
                // Stops listening so no second connection is accepted.
                listener.Stop();
            }
        }

        public void Dispose()
        {
            // Frees the port even when no client ever connected.
            listener.Stop();
        }
    }
}
