/*
 * Declares the COM-visible contract that CCTPSendSmtp implements: six send methods that return 0
 * or a negative error code and report the SMTP status through an out parameter.
 */
using System.Runtime.InteropServices;

namespace CCTPSendSmtp
{
    [ComVisible(true)]
    [Guid("64DC158D-0E70-4C2D-AB90-66ADCF1CABB8")]
    public interface ICCTPSendSmtp
    {
        int IssueMessage(string Server, string From, string To, string Subject, string Body, string AttPath, out int SmtpResponseCode);

        int IssueMessageEx(string Server, string From, string To, string Subject, string Body, string AttPath, int Port, bool EnableSsl, bool IsBodyHtml, out int SmtpResponseCode);

        int IssueMessageAuth(string Server, string From, string Pw, string To, string Subject, string Msg, string Att, out int SmtpResponseCode);

        int IssueMessageAuthEx(string Server, string From, string Pw, string To, string Subject, string Msg, string Att, int Port, bool EnableSsl, bool IsBodyHtml, out int SmtpResponseCode);

        /// <summary>
        /// The out parameter is named ResponseCode here, while the implementing method calls it
        /// SmtpResponseCode. Both carry the same value.
        /// </summary>
        int IssueRFC822Message(string Server, string From, string To, string Body, out int ResponseCode);

        int IssueRFC822MessageAuth(string Server, string From, string Pw, string To, string Body, out int SmtpResponseCode);
    }
}
