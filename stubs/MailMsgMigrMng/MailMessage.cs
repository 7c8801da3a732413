// Stands in for the host application's SDK (MailMsgMigrMng): the mail account and the message of the backup store.
using System;
using System.Collections.Generic;

namespace MailMsgMigrMng
{
    public class CMailAccount
    {
        public CMailAccount(String UserName, String UserPassword, String Domain)
        {
            this.UserName = UserName;
            this.UserPassword = UserPassword;
            this.Domain = Domain;
        }

        public String UserName { get; private set; }
        public String UserPassword { get; private set; }
        public String Domain { get; private set; }

        /// <summary>
        /// user@domain, the bare user name when there is no domain
        /// </summary>
        public String UserNameWithDomain
        {
            get { return String.IsNullOrEmpty(Domain) ? UserName : UserName + "@" + Domain; }
        }

        public String DisplayName { get { return UserNameWithDomain; } }
    }

    /// <summary>
    /// IMAP system flags that a client may set (never \Recent)
    /// </summary>
    [Flags]
    public enum CIMAP4MailMessageFlags
    {
        Seen = 1,
        Answered = 2,
        Flagged = 4,
        Deleted = 8,
        Draft = 16
    }

    public class MailMessage
    {
        public const String FolderDelimiter = "<?FolderDelimiter?>";

        public MailMessage(String Id)
        {
            this.Id = Id;
        }

        public String Id { get; private set; }
        public String BodyPath { get; set; }
        public String FolderName { get; private set; }
        public CIMAP4MailMessageFlags MailMessageFlags { get; set; }

        public void SetFolderName(String FolderName)
        {
            this.FolderName = FolderName;
        }

        /// <summary>
        /// The flags in IMAP syntax: \Seen \Flagged
        /// </summary>
        public String MailMessageFlagsToString()
        {
            List<String> names = new List<String>();
            foreach (CIMAP4MailMessageFlags flag in Enum.GetValues(typeof(CIMAP4MailMessageFlags)))
                if ((MailMessageFlags & flag) != 0)
                    names.Add("\\" + flag);
            return String.Join(" ", names);
        }

        /// <summary>
        /// Reads IMAP flags such as "(\Seen \Recent"; keeps only the flags a client may set
        /// </summary>
        public static CIMAP4MailMessageFlags GetMailMessageFlagsFromString(String Flags)
        {
            CIMAP4MailMessageFlags result = 0;
            foreach (String word in Flags.Trim('(', ')', ' ').Split(' '))
            {
                CIMAP4MailMessageFlags flag;
                if (word.StartsWith("\\") && Enum.TryParse(word.Substring(1), true, out flag))
                    result |= flag;
            }
            return result;
        }

        /// <summary>
        /// Puts the server's delimiter for each folder delimiter mark
        /// </summary>
        public static String MakeFolderName(String Name, String Delimiter)
        {
            return Name.Replace(FolderDelimiter, Delimiter);
        }
    }
}
