/*
 * Shared helpers for the tests against the servers that mailservers.sh starts: ports and the
 * doveadm configuration from environment variables with defaults, providers set up with host and
 * port, and messages put into and read from mailboxes through the doveadm command. Store builds a
 * backup store the way the host writes one, for the restore tests. Test parallelization is off for
 * the whole assembly because every test works on the same users' mailboxes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using MailMsgMigrMng;
using TCPmailsrvprovider;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TCPmailsrvprovider.Tests
{
    /// <summary>
    /// The servers that mailservers.sh starts; doveadm puts the messages that a test reads and reads what it restores
    /// </summary>
    static class Servers
    {
        public const String Host = "127.0.0.1";
        public const String Password = "secret";
        /// <summary>
        /// An environment variable overrides the default port; UInt16.Parse throws if its value is
        /// not a number from 0 to 65535.
        /// </summary>
        public static readonly UInt16 Pop3Port = port("POP3_PORT", 10110);
        public static readonly UInt16 Imap4Port = port("IMAP_PORT", 10143);
        public static readonly UInt16 SmtpPort = port("SMTP_PORT", 10025);
        /// <summary>
        /// The configuration lies under MAILSERVERS_DIR, or else under .mailservers in the folder
        /// that holds mailservers.sh.
        /// </summary>
        static readonly String m_conf = Path.Combine(Environment.GetEnvironmentVariable("MAILSERVERS_DIR") ?? Path.Combine(root(), ".mailservers"), "dovecot.conf");

        static UInt16 port(String name, UInt16 fallback)
        {
            String value = Environment.GetEnvironmentVariable(name);
            return value == null ? fallback : UInt16.Parse(value);
        }

        /// <summary>
        /// Walks up from the test binaries' folder; if no folder above holds mailservers.sh,
        /// GetDirectoryName gives null at the root and Path.Combine then throws
        /// ArgumentNullException.
        /// </summary>
        static String root()
        {
            String dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "mailservers.sh")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// The provider with its server set, as the host sets it
        /// </summary>
        public static T Provider<T>(UInt16 Port) where T : TCPMailSrvProvider, new()
        {
            // The two settings are set between BeginUpdate and EndUpdate, so a change notice
            // raised through the base class is held until both are set.
            T provider = new T();
            provider.BeginUpdate();
            provider.ServerName = Host;
            provider.ServerPort = Port;
            provider.EndUpdate();
            return provider;
        }

        /// <summary>
        /// A "t" and 12 hex digits, for example "t3f9a0c1b2d4e", used both as a subject and as a
        /// box name.
        /// </summary>
        public static String Unique() { return "t" + Guid.NewGuid().ToString("N").Substring(0, 12); }

        public static String Message(String From, String Subject, String Body)
        {
            // CRLF after each header and a blank line before the body, and the body ends with
            // CRLF.
            return "From: " + From + "\r\nSubject: " + Subject + "\r\n\r\n" + Body + "\r\n";
        }

        /// <summary>
        /// A backup store holding the messages, as the host's backup writes it
        /// </summary>
        public static MailBackupReader Store(params (String Folder, CIMAP4MailMessageFlags Flags, String Text)[] Messages)
        {
            String folder = Directory.CreateTempSubdirectory().FullName;
            MailBackupWriter writer = new MailBackupWriter(folder);
            foreach (var m in Messages)
            {
                MailMessage message = new MailMessage(Unique()) { MailMessageFlags = m.Flags };
                message.SetFolderName(m.Folder);
                // The text is stored as UTF-8 bytes, so non-ASCII characters take more than one
                // byte in the body file; the account argument is null.
                message.BodyPath = writer.SaveMailMessageBodyFromStream(null, new MemoryStream(Encoding.UTF8.GetBytes(m.Text)));
                writer.DumpMessage(message);
            }
            return new MailBackupReader(folder);
        }

        static String doveadm(String Input, params String[] Args)
        {
            ProcessStartInfo info = new ProcessStartInfo("doveadm") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add("-c");
            info.ArgumentList.Add(m_conf);
            foreach (String arg in Args)
                info.ArgumentList.Add(arg);
            using (Process process = Process.Start(info))
            {
                // Closing standard input ends the input, so doveadm save knows the message is
                // complete.
                process.StandardInput.Write(Input);
                process.StandardInput.Close();
                String output = process.StandardOutput.ReadToEnd();
                String error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit becomes an InvalidOperationException with the error output;
                // Exists relies on this.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("doveadm " + String.Join(" ", Args) + ": " + error);
                return output;
            }
        }

        /// <summary>
        /// Stores a message (Subject is unique) in a box of the user, creating the box unless it is INBOX, with flags such as \Seen
        /// </summary>
        public static void Put(String User, String Box, String Subject, String Text, String Flags = null)
        {
            if (Box != "INBOX")
                doveadm("", "mailbox", "create", "-u", User, Box);
            doveadm(Text, "save", "-u", User, "-m", Box);
            if (Flags != null)
                doveadm("", "flags", "add", "-u", User, Flags, "mailbox", Box, "subject", Subject);
        }

        /// <summary>
        /// The messages of the user whose subject has Subject in it: uid, guid, box, flags (without \Recent), text with LF line ends
        /// </summary>
        public static List<(String Uid, String Guid, String Box, String Flags, String Text)> Fetch(String User, String Subject)
        {
            // Records are split at a form feed followed by a newline, and empty pieces are
            // dropped.
            return doveadm("", "fetch", "-u", User, "uid guid mailbox flags text", "subject", Subject).Split("\f\n")
                .Where(m => m.Length > 0)
                .Select(m =>
                {
                    // A limit of 5 keeps the whole text in the last piece; the Substring lengths
                    // skip the labels "uid: ", "guid: ", "mailbox: ", "flags: " and "text:" with
                    // its newline, so "uid: 7" gives "7".
                    String[] lines = m.Split('\n', 5);
                    // \Recent is removed and the rest trimmed, so "\Seen \Recent" gives "\Seen".
                    return (lines[0].Substring(5), lines[1].Substring(6), lines[2].Substring(9), lines[3].Substring(7).Replace("\\Recent", "").Trim(), lines[4].Substring(6));
                }).ToList();
        }

        public static Boolean Exists(String User, String Box)
        {
            // A box that does not exist makes the status command fail, which doveadm turns into
            // the exception caught here.
            try { doveadm("", "mailbox", "status", "-u", User, "guid", Box); return true; }
            catch (InvalidOperationException) { return false; }
        }
    }
}
