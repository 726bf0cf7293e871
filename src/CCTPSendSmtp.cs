/*
 * Sends e-mail over SMTP for COM callers through CCTPSendSmtp, which implements ICCTPSendSmtp.
 * Each public send method fills in defaults and passes the work to IssueMessageEx or
 * IssueMessageAuthEx. Those build a MailMessage and send it with a new SmtpClient.
 * ProcessException turns any exception into a negative integer code plus the SMTP status. Settings
 * come from Configuration, which MyRegistry fills from a fixed key under HKEY_LOCAL_MACHINE each
 * time a CCTPSendSmtp is constructed. The constructor also installs the process-wide certificate
 * callback, which reads that configuration.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Configuration;
using System.IO;
using System.Runtime.InteropServices;


namespace CCTPSendSmtp
{
    /// <summary>
    /// Holds the settings read by Load. Until Load runs, the ints are 0 and the strings are null.
    /// Each property is a plain get and set over its field, with no validation.
    /// </summary>
    public class Configuration
    {
        private const string REG_CONNECTIONTIMEOUT = "ConnectionTimeout";
        private const string REG_SMTP_HOST = "DefaultHost";
        private const string REG_SMTP_USER = "DefaultUser";
        private const string REG_SMTP_PASS = "DefaultPass";
        private const string REG_SENDER_ADDRESS = "SenderAddress";
        private const string REG_IGNORESSLEXCEPTION = "IgnoreServerCertificateErrors";

        private int m_iConnTimeout;                       // 1/1000sec for SMTPsend
        private string m_strDefaultHost;
        private string m_strDefaultUser;
        private string m_strDefaultPass;
        private string m_strSenderAddress;
        private int m_iIgnoreSSLException;

        private static DalroTo.Common.BaseLogger m_myLogger = new DalroTo.Common.BaseLogger("CCTPSendSmtp", "CCTPSendSmtp");

        public void Load()
        {
            MyRegistry mr = new MyRegistry();

            // A missing or non-DWORD value gives 60001, about one minute, which SmtpClient.Timeout
            // later takes as milliseconds.
            m_iConnTimeout = mr.ReadInt(REG_CONNECTIONTIMEOUT, 60001);
            m_strDefaultHost = mr.ReadString(REG_SMTP_HOST, "");
            m_strDefaultUser = mr.ReadString(REG_SMTP_USER, "");
            m_strDefaultPass = mr.ReadString(REG_SMTP_PASS, "");
            // When this is empty, IssueMessageEx and IssueMessageAuthEx use the caller's From
            // address for the From header instead.
            m_strSenderAddress = mr.ReadString(REG_SENDER_ADDRESS, "");
            // Only the value 1 makes ServerCertificateValidationCallback accept a certificate with
            // policy errors. The default 0, and any other value, reject it.
            m_iIgnoreSSLException = mr.ReadInt(REG_IGNORESSLEXCEPTION, 0);
        }

        public int ConnTimeout
        {
            get { return m_iConnTimeout; }
            set { m_iConnTimeout = value; }
        }

        public string DefaultHost
        {
            get { return m_strDefaultHost; }
            set { m_strDefaultHost = value; }
        }

        public string DefaultUser
        {
            get { return m_strDefaultUser; }
            set { m_strDefaultUser = value; }
        }

        public string DefaultPass
        {
            get { return m_strDefaultPass; }
            set { m_strDefaultPass = value; }
        }

        public string SenderAddress
        {
            get { return m_strSenderAddress; }
            set { m_strSenderAddress = value; }
        }

        public int IgnoreSSLExceptions
        {
            get { return m_iIgnoreSSLException; }
            set { m_iIgnoreSSLException = value; }
        }
    }

    /// <summary>
    /// Reads and writes values under one fixed subkey of HKEY_LOCAL_MACHINE, upper-casing every
    /// value name. Each read opens the key afresh and returns the given default when the key, the
    /// value or the expected type is missing. Writes create the key when absent and report failure
    /// as false instead of throwing.
    /// </summary>
    public class MyRegistry
    {
        Microsoft.Win32.RegistryKey m_Hklm = Microsoft.Win32.Registry.LocalMachine;
        string m_strSubKey = @"SOFTWARE\DalroTo\CCTPSendSmtp";

        public int ReadInt(string KeyName, int iDefault = 0)
        {
            int result = iDefault;
            Microsoft.Win32.RegistryKey Rkey = this.m_Hklm.OpenSubKey(m_strSubKey);

            if (Rkey != null)
            {
                try
                {
                    object ob;
                    // GetValue returns null for an absent value. The GetType call below then
                    // throws, the empty catch swallows it, and the default stands.
                    ob = Rkey.GetValue(KeyName.ToUpper());
                    // Only a DWORD value comes back as Int32, so a string value such as "30000" is
                    // ignored and the default is returned.
                    if (ob.GetType() == typeof(Int32))
                    {
                        result = (int)ob;
                    }
                }
                catch
                {
                }
                // Closed after the try, so the key is released whether or not the read failed.
                Rkey.Close();
            }
            return result;
        }

        public string ReadString(string KeyName, string strDefault = "")
        {
            string result = strDefault;
            Microsoft.Win32.RegistryKey Rkey = this.m_Hklm.OpenSubKey(m_strSubKey);

            if (Rkey != null)
            {
                try
                {
                    object ob;
                    ob = Rkey.GetValue(KeyName.ToUpper());
                    // A DWORD or multi-string value fails this test and the default is returned.
                    if (ob.GetType() == typeof(System.String))
                    {
                        result = (string)ob;
                    }
                }
                catch
                {
                }
                Rkey.Close();
            }
            return result;
        }

        public string[] ReadMultiString(string KeyName, string[] arrDefault = null)
        {
            // The default may be null, so a caller that passes none gets null back when the value
            // is absent.
            string[] result = arrDefault;
            Microsoft.Win32.RegistryKey Rkey = this.m_Hklm.OpenSubKey(m_strSubKey);

            if (Rkey != null)
            {
                try
                {
                    object ob = Rkey.GetValue(KeyName.ToUpper());
                    if (ob.GetType() == typeof(String[]))
                    {
                        result = (String[])ob;
                    }
                }
                catch
                {
                }
                Rkey.Close();
            }
            return result;
        }

        public bool WriteInt(string strKeyName, int iValue)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it when needed. Without write
                // access to HKEY_LOCAL_MACHINE it throws, and the method returns false.
                Microsoft.Win32.RegistryKey subKey = this.m_Hklm.CreateSubKey(m_strSubKey);

                subKey.SetValue(strKeyName.ToUpper(), iValue);
                return true;
            }
            catch
            {
            }
            return false;
        }

        public bool WriteString(string strKeyName, string strValue)
        {
            try
            {
                Microsoft.Win32.RegistryKey subKey = this.m_Hklm.CreateSubKey(m_strSubKey);

                subKey.SetValue(strKeyName.ToUpper(), strValue);
                return true;
            }
            catch
            {
            }
            return false;
        }

        public bool WriteMultiString(string strKeyName, string[] arrValue)
        {
            try
            {
                Microsoft.Win32.RegistryKey subKey = this.m_Hklm.CreateSubKey(m_strSubKey);

                subKey.SetValue(strKeyName.ToUpper(), arrValue);
                return true;
            }
            catch
            {
            }
            return false;
        }
    }


    //////////////////////////////////////////////////////////////////////////////////////////////
    // class CCTPSendSmtp
    //////////////////////////////////////
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("FC96B049-E797-4C8E-843B-CD6AC66E4023")]
    [ComVisible(true)]
    public class CCTPSendSmtp : ICCTPSendSmtp
    {
        private static DalroTo.Common.BaseLogger myLogger = new DalroTo.Common.BaseLogger("CCTPSendSmtp", "CCTPSendSmtp");

        /// <summary>
        /// These values go back to COM callers as ints: 0 for success, negatives for failure. A
        /// send returns E_OK only when Send completes without an exception.
        /// </summary>
        enum TErrorCode
        {
            E_OK = 0,
            E_ErrorArgument = -1,
            E_ErrorSock = -2,
            E_ErrorServerConnection = -3,
            E_ErrorSendMessageFailed = -4
        };
        const int PORT_NUMBER_DEFAULT = 25;
        /// <summary>
        /// Loaded in the constructor, so registry changes reach only instances created afterwards.
        /// </summary>
        Configuration m_objConfig = new Configuration();
            
        const bool SSL_ENABLED_DEFAULT = false;
        const bool IS_BODY_HTML_DEFAULT = false;

        public CCTPSendSmtp()
        {
            // Load must run before any send, because Timeout, SenderAddress and
            // IgnoreSSLExceptions are read from it. The ServicePointManager callback assigned next
            // is a static shared by the whole process, so the instance constructed last decides
            // which configuration every validation sees.
            m_objConfig.Load();

            // Register a callback to be called when a certificate 
            // must be validated.
            ServicePointManager.ServerCertificateValidationCallback =
                new RemoteCertificateValidationCallback(ServerCertificateValidationCallback);
        }

        /// <summary>
        /// Sends without authentication on port 25, with SSL off and a plain-text body, by
        /// delegating to IssueMessageEx. Its return value and SmtpResponseCode are those of
        /// IssueMessageEx.
        /// </summary>
        public int IssueMessage(string Server, string From, string To, string Subject, string Body, string AttPath, out int SmtpResponseCode)
        {
            myLogger.Trace("IssueMessage...");

            int port = PORT_NUMBER_DEFAULT;
            bool enableSSL = SSL_ENABLED_DEFAULT;
            bool isBodyHtml = IS_BODY_HTML_DEFAULT;

            return IssueMessageEx(Server, From, To, Subject, Body, AttPath, port, enableSSL, isBodyHtml, out SmtpResponseCode);
        }

        public int IssueMessageEx(string Server, string From, string To, string Subject, string Body, string AttPath, int Port, bool EnableSsl, bool IsBodyHtml, out int SmtpResponseCode)
        {
            // Strips a \\?\ long-path prefix so File.Exists and Attachment get an ordinary path.
            // Null becomes empty, which skips the attachment.
            AttPath = MakeShortPath(AttPath);

            // A configured sender overrides From in the From header, while From still becomes the
            // Sender below.
            string senderAddress = m_objConfig.SenderAddress;
            if (String.IsNullOrEmpty(senderAddress))
            {
                senderAddress = From;
            }

            myLogger.Trace("IssueMessageEx...");
            myLogger.Trace("server='{0}'", Server);
            myLogger.Trace("from='{0}'", senderAddress);
            myLogger.Trace("to='{0}'", To);
            myLogger.Trace("subject='{0}'", Subject);
            myLogger.Trace("body='{0}'", Body);
            myLogger.Trace("attpath='{0}'", AttPath);
            myLogger.Trace("port='{0}'", Port);
            myLogger.Trace("enableSsl='{0}'", EnableSsl);
            myLogger.Trace("IsBodyHtml='{0}'", IsBodyHtml);

            // These assignments run before the try. An exception they raise, such as a Port
            // outside 1 to 65535, reaches the caller instead of becoming a code.
            SmtpClient smtpClient = new SmtpClient();
            smtpClient.Host = Server;
            smtpClient.Port = Port;
            smtpClient.Timeout = m_objConfig.ConnTimeout;
            smtpClient.EnableSsl = EnableSsl;

            MailMessage mailMsg = null;
            Attachment mailAtt = null;
            TErrorCode errorCode = TErrorCode.E_OK;
            // Cleared before the try so a successful send reports 0. Only ProcessException sets a
            // status.
            SmtpResponseCode = 0;

            try
            {
                mailMsg = new MailMessage();
                mailMsg.From = new MailAddress(senderAddress);

                // Recipients are separated by ';' and empty pieces are skipped, so "a@x;;b@y;"
                // yields two recipients.
                string[] toArr = To.Split(';');
                foreach (string to in toArr)
                {
                    if (!String.IsNullOrEmpty(to))
                    {
                        mailMsg.To.Add(new MailAddress(to));
                    }
                }

                mailMsg.Subject = Subject;
                mailMsg.Body = Body;
                mailMsg.IsBodyHtml = IsBodyHtml;

                // Sender holds the caller's From even when the configured address replaced the
                // From header. A malformed From throws FormatException here, which maps to
                // E_ErrorArgument.
                mailMsg.Sender = new MailAddress(From);

                if (!String.IsNullOrEmpty(AttPath))
                {
                    // A missing file only logs a trace. The mail goes out without the attachment
                    // and still returns E_OK.
                    if (File.Exists(AttPath))
                    {
                        mailAtt = new Attachment(AttPath);
                        // Shows the bare file name, for example "report.pdf" for
                        // "C:\out\report.pdf".
                        mailAtt.Name = Path.GetFileName(AttPath);
                        mailMsg.Attachments.Add(mailAtt);
                    }
                    else
                    {
                        myLogger.Trace("Attachment not found: '{0}'", AttPath);
                    }
                }

                smtpClient.Send(mailMsg);
                myLogger.Trace("Send mail successful.");
            }
            catch (Exception exception)
            {
                // Every exception is turned into a code, so no exception reaches the COM caller. A
                // null To throws NullReferenceException, which is not mapped and returns
                // E_ErrorSendMessageFailed.
                errorCode = ProcessException(exception, out SmtpResponseCode);
            }
            finally
            {
                // Runs on success and failure alike. The null checks cover a failure that happens
                // before either object was created.
                if (mailAtt != null)
                {
                    mailAtt.Dispose();
                }

                if (mailMsg != null)
                {
                    mailMsg.Dispose();
                }

                smtpClient.Dispose();
            }
            return (int)errorCode;
        }

        /// <summary>
        /// Points the AppDomain's configuration file at a .dll.config file named after this
        /// assembly and placed beside it. It then clears private static fields of
        /// ConfigurationManager and ClientConfigPaths through reflection, so the configuration
        /// system rebuilds itself on its next read. It throws FileNotFoundException when that file
        /// is absent.
        /// </summary>
        private void ResetConfiguration()
        {
            myLogger.Trace("ResetConfiguration");

            string assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            string configFile = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase).Replace(@"file:\", string.Empty) + "\\" + assemblyName + ".dll.config";
            myLogger.Trace("configFile: {0}", configFile);

            if (!File.Exists(configFile))
            {
                myLogger.Error("File not found: '{0}'", configFile);
                throw new FileNotFoundException("File not found", configFile);
            }

            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", configFile);
            // Resetting the init state and the config system makes ConfigurationManager initialize
            // again from APP_CONFIG_FILE on its next access.
            typeof(ConfigurationManager).GetField("s_initState", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
            typeof(ConfigurationManager).GetField("s_configSystem", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

            // ClientConfigPaths is not public, so it is looked up by full name among the
            // assembly's types. First throws if no such type exists.
            typeof(ConfigurationManager).Assembly.GetTypes().Where(x => x.FullName == "System.Configuration.ClientConfigPaths").First().GetField("s_current", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>
        /// Authenticated counterpart of IssueMessage: port 25, no SSL and a plain-text body,
        /// delegating to IssueMessageAuthEx.
        /// </summary>
        public int IssueMessageAuth(string Server, string From, string Pw, string To, string Subject, string Msg, string Att, out int SmtpResponseCode)
        {
            myLogger.Trace("IssueMessageAuth...");

            int port = PORT_NUMBER_DEFAULT;
            bool enableSSL = SSL_ENABLED_DEFAULT;
            bool isBodyHtml = IS_BODY_HTML_DEFAULT;

            return IssueMessageAuthEx(Server, From, Pw, To, Subject, Msg, Att, port, enableSSL, isBodyHtml, out SmtpResponseCode);
        }

        public int IssueMessageAuthEx(string Server, string From, string Pw, string To, string Subject, string Msg, string Att, int Port, bool EnableSsl, bool IsBodyHtml, out int SmtpResponseCode)
        {
            myLogger.Trace("IssueMessageAuthEx...");

            Att = MakeShortPath(Att);

            string mailAccountName;
            string fromMailAddress;
            // From may carry an account name before its last ':' (see SplitFromAddress). A null
            // From throws here, before the try, so that exception reaches the caller.
            SplitFromAddress(From, out mailAccountName, out fromMailAddress);

            string senderAddress = m_objConfig.SenderAddress;
            if (String.IsNullOrEmpty(senderAddress))
            {
                senderAddress = fromMailAddress;
            }

            SmtpClient smtpClient = new SmtpClient();
            smtpClient.Host = Server;
            smtpClient.Port = Port;
            smtpClient.Timeout = m_objConfig.ConnTimeout;
            smtpClient.EnableSsl = EnableSsl;
            smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;

            // Credentials are sent only when both the split account name and Pw are non-empty. A
            // From such as ":a@x" gives an empty account and so falls back.
            if (String.IsNullOrEmpty(mailAccountName) || String.IsNullOrEmpty(Pw))
            {
                // Attempt to use account used to start the process. 
                smtpClient.UseDefaultCredentials = true;
            }
            else
            {
                NetworkCredential SMTPUserInfo = new NetworkCredential(mailAccountName, Pw);
                smtpClient.Credentials = SMTPUserInfo;
            }

            MailMessage mailMsg = null;
            Attachment mailAtt = null;
            TErrorCode errorCode = TErrorCode.E_OK;
            SmtpResponseCode = 0;

            try
            {
                mailMsg = new MailMessage();
                mailMsg.From = new MailAddress(senderAddress);

                // Same ';' splitting as in IssueMessageEx: empty pieces are skipped.
                string[] toArr = To.Split(';');
                foreach (string to in toArr)
                {
                    if (!String.IsNullOrEmpty(to))
                    {
                        mailMsg.To.Add(new MailAddress(to));
                    }
                }

                mailMsg.Subject = Subject;
                mailMsg.Body = Msg;
                mailMsg.IsBodyHtml = IsBodyHtml;

                // This is the email address that notifications get sent to if the email fails. 
                mailMsg.Sender = new MailAddress(fromMailAddress);

                if (!String.IsNullOrEmpty(Att))
                {
                    if (File.Exists(Att))
                    {
                        mailAtt = new Attachment(Att);
                        mailAtt.Name = Path.GetFileName(Att);
                        mailMsg.Attachments.Add(mailAtt);
                    }
                    else
                    {
                        myLogger.Trace("Attachment not found: '{0}'", Att);
                    }
                }
                else
                {
                    myLogger.Info("No attachment added.");
                }

                // Pw is not part of this log line; the account name and the recipients are.
                myLogger.Info("Sending mail to user '{0}'. From: {1}, SMTPServerName: {2}, SMTPServerPort: {3}, AuthenticationUserAccountName: {4}, UseSsl: {5}.", To, fromMailAddress, Server, Port, mailAccountName, EnableSsl);
                smtpClient.Send(mailMsg);
                myLogger.Trace("Send mail successful.");
            }
            catch (Exception exception)
            {
                // Logs the exception at error level before mapping it, which IssueMessageEx does
                // not do.
                myLogger.Error(exception);
                errorCode = ProcessException(exception, out SmtpResponseCode);
            }
            finally
            {
                if (mailAtt != null)
                {
                    mailAtt.Dispose();
                }

                if (mailMsg != null)
                {
                    mailMsg.Dispose();
                }

                smtpClient.Dispose();
            }

            return (int)errorCode;
        }

        private void SplitFromAddress(string inputString, out string accountName, out string mailAddress)
        {
            if (!inputString.Contains(":"))
            {
                accountName = inputString;
                mailAddress = inputString;
            }
            else
            {
                accountName = inputString.Substring(0, inputString.LastIndexOf(':'));
                mailAddress = inputString.Substring(inputString.LastIndexOf(':') + 1);
            }

            myLogger.Info("Split '{0}' into accountName '{1}' and mailAddress '{2}'.", inputString, accountName, mailAddress);
        }

        /// <summary>
        /// Sends Body with an empty subject and no attachment through IssueMessage, so it uses the
        /// same port 25, no-SSL, plain-text defaults. Body is set as the message text as given.
        /// </summary>
        public int IssueRFC822Message(string Server, string From, string To, string Body, out int SmtpResponseCode)
        {
            myLogger.Trace("IssueRFC822Message...");

            string subject = String.Empty;
            string att = String.Empty;

            return IssueMessage(Server, From, To, subject, Body, att, out SmtpResponseCode);
        }

        /// <summary>
        /// Authenticated variant, going through IssueMessageAuth with an empty subject and no
        /// attachment.
        /// </summary>
        public int IssueRFC822MessageAuth(string Server, string From, string Pw, string To, string Body, out int SmtpResponseCode)
        {
            myLogger.Trace("IssueRFC822MessageAuth...");

            string subject = String.Empty;
            string att = String.Empty;

            return IssueMessageAuth(Server, From, Pw, To, subject, Body, att, out SmtpResponseCode);
        }

        /// <summary>
        /// Compares exact types, so a subclass of a listed exception falls through. Any unlisted
        /// exception returns E_ErrorSendMessageFailed.
        /// </summary>
        private TErrorCode ProcessException(Exception exception, out int SmtpResponseCode)
        {
            myLogger.Error("ProcessException...");
            Type type = exception.GetType();
            myLogger.Trace(type.ToString());
            myLogger.Trace(exception.Message);
            if (exception.InnerException != null)
            {
                myLogger.Trace("InnerException: {0}", exception.InnerException.GetType().ToString());
                myLogger.Trace("InnerException: {0}", exception.InnerException.Message);
            }

            // Starts at E_ErrorSendMessageFailed, so the branches for recipient failures and
            // InvalidOperationException return the same value as the default.
            TErrorCode errorCode = TErrorCode.E_ErrorSendMessageFailed;
            SmtpResponseCode = 0;

            if (type == typeof(ArgumentNullException))
            {
                errorCode = TErrorCode.E_ErrorArgument;
            }
            else if (type == typeof(ObjectDisposedException))
            {
                // ObjectDisposedException maps to E_ErrorSock (-2).
                errorCode = TErrorCode.E_ErrorSock;
            }
            else if (type == typeof(SmtpFailedRecipientsException))
            {
                errorCode = TErrorCode.E_ErrorSendMessageFailed;
            }
            else if (type == typeof(SmtpFailedRecipientException))
            {
                errorCode = TErrorCode.E_ErrorSendMessageFailed;
            }
            else if (type == typeof(InvalidOperationException))
            {
                errorCode = TErrorCode.E_ErrorSendMessageFailed;
            }
            else if (type == typeof(SmtpException))
            {
                SmtpException e = (SmtpException)exception;
                // SmtpStatusCode values equal SMTP reply codes, so a rejected mailbox yields
                // SmtpResponseCode 550 (MailboxUnavailable). Every other exception type leaves it
                // at 0.
                SmtpResponseCode = (int)e.StatusCode;
                myLogger.Trace("SmtpStatusCode: {0}", e.StatusCode.ToString());
                errorCode = TErrorCode.E_ErrorSendMessageFailed;
                if (exception.InnerException != null)
                {
                    // A WebException inside the SmtpException marks a connection-level failure. It
                    // gives E_ErrorServerConnection (-3) and keeps the status code already set.
                    if (exception.InnerException.GetType() == typeof(WebException))
                    {
                        WebException we = (WebException)exception.InnerException;
                        myLogger.Trace("WebException status: {0}", we.Status.ToString());
                        errorCode = TErrorCode.E_ErrorServerConnection;
                    }
                }
            }
            else if (type == typeof(ArgumentException))
            {
                // MailAddress throws ArgumentException for an empty address and FormatException
                // for a malformed one. Both map to E_ErrorArgument (-1).
                errorCode = TErrorCode.E_ErrorArgument;
            }
            else if (type == typeof(FormatException))
            {
                errorCode = TErrorCode.E_ErrorArgument;
            }
            myLogger.Trace("ErrorCode {0}", errorCode.ToString());
            return errorCode;
        }

        /// <summary>
        /// Turns null or empty into "" and otherwise removes a leading long-path prefix, leaving
        /// any other path unchanged.
        /// </summary>
        private string MakeShortPath(string strPath)
        {
            if (String.IsNullOrEmpty(strPath))
                return "";

            if (strPath.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
            {
                // \\?\UNC\ is 8 characters long, so "\\?\UNC\srv\share\a.txt" becomes
                // "\\srv\share\a.txt".
                return @"\\" + strPath.Substring(8);
            }
            if (strPath.StartsWith(@"\\?\", StringComparison.Ordinal))
            {
                // \\?\ is 4 characters long, so "\\?\C:\a.txt" becomes "C:\a.txt". The UNC test
                // must come first, because every \\?\UNC\ path also starts with \\?\.
                return strPath.Substring(4);
            }
            return strPath;
        }

        /// <summary>
        /// Judges every certificate validation routed through ServicePointManager in this process,
        /// not only this class's sends. It accepts a certificate with no policy errors. Otherwise
        /// it logs each chain status and accepts only when IgnoreSSLExceptions is 1.
        /// </summary>
        private bool ServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            myLogger.Info("ServerCertificateValidationCallback...");

            try
            {
                // no policy errors
                if (sslPolicyErrors == SslPolicyErrors.None)
                {
                    myLogger.Info("No server certificate errors.");
                    return true;
                }

                // check policy errors
                chain.Build(new X509Certificate2(certificate));
                // The Build call above re-evaluates the chain so that ChainStatus lists the
                // reasons. Its result only feeds the log, not the decision.
                foreach (X509ChainStatus status in chain.ChainStatus)
                {
                    myLogger.Info("The following chain status occured: '{0}'.\n", status.StatusInformation);
                }

                if(m_objConfig.IgnoreSSLExceptions == 1)
                {
                    myLogger.Info(string.Format("Ignore server certificate errors: '{0}'", sslPolicyErrors));
                    return true;
                }

                myLogger.Info(string.Format("Server certificate errors: '{0}'", sslPolicyErrors));

                return false;
            }
            finally
            {
                // Logs completion on every return path, including an exception thrown by Build.
                myLogger.Info("ServerCertificateValidationCallback...finished.");
            }
        }
    }
}
