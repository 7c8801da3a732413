// Stands in for the host application's SDK (MailMsgMigrMng, ForeignMigratorCore): its log, its texts and its IMAP string parser.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace MailMsgMigrMng
{
    /// <summary>
    /// Debug lines go to the trace listeners, the rest to the error output
    /// </summary>
    public static class MailLogger
    {
        public static void Debug(String Message)
        {
            Trace.WriteLine(Message);
        }

        public static void Debug(String Place, String Message)
        {
            Trace.WriteLine(Place + ": " + Message);
        }

        public static void Info(String Message)
        {
            Console.Error.WriteLine(Message);
        }

        public static void Warning(String Message)
        {
            Console.Error.WriteLine("Warning: " + Message);
        }

        public static void Warning(String Place, String Message)
        {
            Warning(Place + ": " + Message);
        }

        public static void IgnoreError(Exception Error)
        {
            Debug("Ignored", Error.ToString());
        }
    }

    /// <summary>
    /// English texts of the message keys
    /// </summary>
    public static class Translator
    {
        private static readonly Dictionary<String, String> m_texts = new Dictionary<String, String>
        {
            { "ERR_MAIL_SERVER_CONNECTION_FAILED", "Can not connect to the mail server {0}." },
            { "ERR_AUTHENTICATION_FAILED", "Authentication of {1} on {0} failed." },
            { "ERR_GET_MESSAGE_COUNT", "Can not get the message count of {0} on {1}." },
            { "ERR_LOAD_MESSAGES", "{0} of {1} messages of {2} on {3} were not loaded." },
            { "ERR_LOADING_MESSAGES", "Some folders of {0} on {1} were not loaded." },
            { "ERR_READ_TIMEOUT", "The server did not answer in time." },
            { "ERR_READ_MESSAGE", "Message {0} of {1} on {2} was not read." },
            { "ERR_BREAK", "The work was stopped." },
            { "SELECT_IMAP_FOLDER", "Folder {0} of {1} on {2}." },
            { "MESSAGE_COUNT", "{0} messages of {1} on {2}." },
            { "CONNECT_STARTED", "Connecting to {0}." },
            { "CONNECT_FINISHED", "Connected to {0}." },
            { "DISCONNECT", "Disconnecting from {0}." }
        };

        public static String GetString(String Key)
        {
            String text;
            return m_texts.TryGetValue(Key, out text) ? text : Key;
        }

        public static String Format(String Key, params Object[] Args)
        {
            return String.Format(GetString(Key), Args);
        }
    }
}

namespace ForeignMigratorCore
{
    public static class Parser
    {
        /// <summary>
        /// Drops the quotes of an IMAP quoted string and undoes its \" and \\
        /// </summary>
        public static String UnQuoteString(String Value)
        {
            if (Value.Length < 2 || Value[0] != '"' || Value[Value.Length - 1] != '"')
                return Value;
            return Regex.Replace(Value.Substring(1, Value.Length - 2), @"\\(.)", "$1");
        }
    }
}
