using System;

namespace DalroTo.Common
{
    /// <summary>
    /// The maker's own logging class, written here with only the members this library calls.
    /// Writes one line per call, with its level, the logger's name and the text, through
    /// System.Diagnostics.Trace. Under Mono, MONO_TRACE_LISTENER=Console.Error shows the lines.
    /// </summary>
    public class BaseLogger
    {
        private string m_strApplication;
        private string m_strName;

        public BaseLogger(string strApplication, string strName)
        {
            m_strApplication = strApplication;
            m_strName = strName;
        }

        public void Trace(string strFormat, params object[] args)
        {
            Write("TRACE", strFormat, args);
        }

        public void Info(string strFormat, params object[] args)
        {
            Write("INFO", strFormat, args);
        }

        public void Error(string strFormat, params object[] args)
        {
            Write("ERROR", strFormat, args);
        }

        public void Error(Exception exception)
        {
            Write("ERROR", "{0}: {1}", new object[] { exception.GetType(), exception.Message });
        }

        /// <summary>
        /// Formats only when arguments are given, so a text passed alone (an exception's message,
        /// a mail body) may hold braces.
        /// </summary>
        private void Write(string strLevel, string strFormat, object[] args)
        {
            string text = (args == null || args.Length == 0) ? strFormat : String.Format(strFormat, args);
            System.Diagnostics.Trace.WriteLine(String.Format("{0} {1}/{2}: {3}", strLevel, m_strApplication, m_strName, text));
        }
    }
}
