using System;
using CCTPSendSmtp;

namespace SendMail
{
    /// <summary>
    /// Does a COM client's part where there is no COM: creates CCTPSendSmtp, holds it as
    /// ICCTPSendSmtp, calls the method named by the first argument with the others as its
    /// parameters in their order, and prints the return value and SmtpResponseCode.
    /// </summary>
    static class Program
    {
        static void Main(string[] a)
        {
            ICCTPSendSmtp smtp = new CCTPSendSmtp.CCTPSendSmtp();
            int result;
            int code;
            switch (a[0])
            {
                case "IssueMessage":
                    result = smtp.IssueMessage(a[1], a[2], a[3], a[4], a[5], a[6], out code);
                    break;
                case "IssueMessageEx":
                    result = smtp.IssueMessageEx(a[1], a[2], a[3], a[4], a[5], a[6], int.Parse(a[7]), bool.Parse(a[8]), bool.Parse(a[9]), out code);
                    break;
                case "IssueMessageAuth":
                    result = smtp.IssueMessageAuth(a[1], a[2], a[3], a[4], a[5], a[6], a[7], out code);
                    break;
                case "IssueMessageAuthEx":
                    result = smtp.IssueMessageAuthEx(a[1], a[2], a[3], a[4], a[5], a[6], a[7], int.Parse(a[8]), bool.Parse(a[9]), bool.Parse(a[10]), out code);
                    break;
                case "IssueRFC822Message":
                    result = smtp.IssueRFC822Message(a[1], a[2], a[3], a[4], out code);
                    break;
                case "IssueRFC822MessageAuth":
                    result = smtp.IssueRFC822MessageAuth(a[1], a[2], a[3], a[4], a[5], out code);
                    break;
                default:
                    throw new ArgumentException("Unknown call: " + a[0]);
            }
            Console.WriteLine("{0} {1}", result, code);
        }
    }
}
