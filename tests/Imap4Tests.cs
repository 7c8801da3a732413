/*
 * Runs the IMAP4 backup provider against a live server: detection, account checks, folder listing
 * and selection, backup of folders with UIDs and flags, and restore into the right folder, into
 * INBOX as a fallback, and past a refused append. Each test puts its messages under a fresh
 * subject from Servers.Unique and filters by it, so mail left in the shared mailboxes by other
 * tests does not change the asserts. Backups go through the backup store in a new temp folder, and
 * the server side is checked with doveadm through Servers.
 */
using System;
using System.IO;
using System.Linq;
using MailMsgMigrMng;
using Xunit;

namespace TCPmailsrvprovider.Tests
{
    public class Imap4Tests
    {
        /// <summary>
        /// xUnit makes a new class instance for each test, so every test gets its own provider set
        /// to the local server and the IMAP port.
        /// </summary>
        readonly IMAP4MailSrvBackupProvider m_provider = Servers.Provider<IMAP4MailSrvBackupProvider>(Servers.Imap4Port);

        static CMailAccount account(String User) { return new CMailAccount(User, Servers.Password, "example.org"); }

        [Fact]
        public void DetectsTheServer()
        {
            Assert.True(m_provider.Installed);
            Assert.Contains("Dovecot", m_provider.Version);
            Assert.Equal(16, m_provider.Priotity);
        }

        [Fact]
        public void ChecksTheAccountAndRefusesAWrongPassword()
        {
            Assert.True(m_provider.CheckAccount(account("bob")));
            // A wrong password must throw MailSrvProviderAccounException rather than return false.
            Assert.Throws<MailSrvProviderAccounException>(() => m_provider.CheckAccount(new CMailAccount("bob", "wrong", "example.org")));
        }

        [Fact]
        public void ListsTheFoldersAndSelectsOnlyThoseThatExist()
        {
            String box = Servers.Unique();
            Servers.Put("bob", box + ".sub", box, Servers.Message("carol@example.org", box, "x"));

            // Listed names carry the delimiter mark in place of the server's "." (for example
            // "t1a2b<?FolderDelimiter?>sub"), while SelectBox takes the server's own name; a box
            // that does not exist must throw MailSrvProviderServerException.
            Assert.Contains(box + "<?FolderDelimiter?>sub", m_provider.loadFolders(account("bob")));
            m_provider.SelectBox(account("bob"), box + ".sub");
            Assert.Throws<MailSrvProviderServerException>(() => m_provider.SelectBox(account("bob"), box + ".missing"));
        }

        [Fact]
        public void BacksUpEachFolderWithUidsAndFlagsAndLeavesTheFlagsAsTheyWere()
        {
            String subject = Servers.Unique();
            String unread = Servers.Message("carol@example.org", subject, "unread");
            String flagged = Servers.Message("dave@example.org", subject, "flagged\r\n.dot line");
            Servers.Put("bob", "INBOX", subject, unread);
            Servers.Put("bob", subject, subject, flagged, "\\Seen \\Flagged");
            String folder = Directory.CreateTempSubdirectory().FullName;

            m_provider.BackupMessages(account("bob"), new MailBackupWriter(folder));

            // Ordering by "is INBOX" puts false first, so stored[0] is the message in the subject
            // box and stored[1] the one in INBOX; the backed-up list is ordered the same way.
            var stored = Servers.Fetch("bob", subject).OrderBy(m => m.Box == "INBOX").ToList();
            // The backup covers all of bob's mail, so only messages whose body holds this test's
            // subject are compared.
            var backedUp = new MailBackupReader(folder).Messages.Where(m => File.ReadAllText(m.BodyPath).Contains(subject))
                .Select(m => (m.Id, m.FolderName, m.MailMessageFlagsToString(), File.ReadAllText(m.BodyPath))).OrderBy(m => m.FolderName == "INBOX");
            // Id must be the server UID, FolderName the server's box name, the flags in enum
            // order, and the body text unchanged, including the line that starts with a dot.
            Assert.Equal(new[] { (stored[0].Uid, subject, "\\Seen \\Flagged", flagged), (stored[1].Uid, "INBOX", "", unread) }, backedUp);
            // doveadm lists flags in its own order; the INBOX message still has no \Seen, so
            // reading the bodies for the backup did not mark it read.
            Assert.Equal(new[] { (subject, "\\Flagged \\Seen"), ("INBOX", "") }, stored.Select(m => (m.Box, m.Flags)));
        }

        [Fact]
        public void RestoresIntoItsFolderWithItsFlagsCreatingParentsFirst()
        {
            String subject = Servers.Unique();
            String text = Servers.Message("carol@example.org", subject, "nested, 8-bit: Grüße");
            // The folder is stored with the delimiter mark, so the restore has to turn it into
            // "subject.sub" on this server; the text holds non-ASCII characters, stored as UTF-8.
            MailBackupReader reader = Servers.Store((subject + "<?FolderDelimiter?>sub", CIMAP4MailMessageFlags.Seen | CIMAP4MailMessageFlags.Answered, text));

            m_provider.RestoreMessage(account("carol"), reader.Messages[0], reader);

            // doveadm gives the text with LF line ends, hence the Replace on the expected text.
            Assert.Equal(new[] { (subject + ".sub", "\\Answered \\Seen", text.Replace("\r\n", "\n")) }, Servers.Fetch("carol", subject).Select(m => (m.Box, m.Flags, m.Text)));
            // The parent box exists as well, so it was created along with the child.
            Assert.True(Servers.Exists("carol", subject));
        }

        [Fact]
        public void RestoresIntoInboxWhenTheFolderCannotBeCreated()
        {
            String subject = Servers.Unique();
            MailBackupReader reader = Servers.Store((subject, 0, Servers.Message("carol@example.org", subject, "first")),
                (subject + "/x", 0, Servers.Message("carol@example.org", subject, "second")));

            foreach (MailMessage message in reader.Messages)
                m_provider.RestoreMessage(account("carol"), message, reader);

            // Both messages must arrive: the first in its own box, the second in INBOX because its
            // folder could not be made.
            Assert.Equal(new[] { "INBOX", subject }, Servers.Fetch("carol", subject).Select(m => m.Box).OrderBy(b => b));
        }

        [Fact]
        public void ReportsAnAppendThatTheServerRefusesAndGoesOn()
        {
            String subject = Servers.Unique();
            // The first message is empty, which the test expects the server to refuse.
            MailBackupReader reader = Servers.Store(("INBOX", 0, ""), ("INBOX", 0, Servers.Message("carol@example.org", subject, "after")));

            Assert.Throws<MailSrvProviderServerException>(() => m_provider.RestoreMessage(account("carol"), reader.Messages[0], reader));
            // The same provider must still restore the next message after the refused one.
            m_provider.RestoreMessage(account("carol"), reader.Messages[1], reader);

            Assert.Single(Servers.Fetch("carol", subject));
        }
    }
}
