/*
 * Runs the POP3 provider against a live server for the user alice: detection from the greeting,
 * the account check with a right and a wrong password, and a backup of every message. The backup
 * is compared with what doveadm reports, filtered by this test's unique subject.
 */
using System;
using System.IO;
using System.Linq;
using MailMsgMigrMng;
using Xunit;

namespace TCPmailsrvprovider.Tests
{
    public class Pop3Tests
    {
        const String User = "alice";
        readonly POP3MailSrvProvider m_provider = Servers.Provider<POP3MailSrvProvider>(Servers.Pop3Port);

        [Fact]
        public void DetectsTheServer()
        {
            Assert.True(m_provider.Installed);
            Assert.StartsWith("Dovecot", m_provider.Version);
            // DisplayName is expected to be host and port joined by a colon.
            Assert.Equal(Servers.Host + ":" + Servers.Pop3Port, m_provider.DisplayName);
        }

        [Fact]
        public void ChecksTheAccountAndRefusesAWrongPassword()
        {
            // The account has no domain, so the user name is used as it is.
            Assert.True(m_provider.CheckAccount(new CMailAccount(User, Servers.Password, null)));
            Assert.Throws<MailSrvProviderAccounException>(() => m_provider.CheckAccount(new CMailAccount(User, "wrong", null)));
        }

        [Fact]
        public void BacksUpEveryMessageWithItsUidl()
        {
            String subject = Servers.Unique();
            // A line starting with a dot is dot-stuffed in a POP3 retrieval, so the backup must
            // undo the stuffing to match the text that was put.
            String[] texts = { Servers.Message("carol@example.org", subject, "first\r\n.dot line"), Servers.Message("dave@example.org", subject, "second") };
            foreach (String text in texts)
                Servers.Put(User, "INBOX", subject, text);
            String folder = Directory.CreateTempSubdirectory().FullName;

            m_provider.BackupMessages(new CMailAccount(User, Servers.Password, null), new MailBackupWriter(folder));

            var stored = Servers.Fetch(User, subject);
            var backedUp = new MailBackupReader(folder).Messages.Where(m => File.ReadAllText(m.BodyPath).Contains(subject)).ToList();
            // Each Id must equal the GUID doveadm reports, in the order Fetch lists the messages.
            Assert.Equal(stored.Select(m => m.Guid), backedUp.Select(m => m.Id));
            // File.ReadAllText keeps the CRLF line ends, so the bodies must match the put texts
            // exactly.
            Assert.Equal(texts, backedUp.Select(m => File.ReadAllText(m.BodyPath)));
        }
    }
}
