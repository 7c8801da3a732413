/*
 * Runs the SMTP provider against the local server: detection from the greeting, the account check
 * with a known and an unknown user, and a restore that delivers each stored message to the
 * account. The delivered texts are read back through doveadm and checked for the sender taken from
 * the From header and for an unchanged body.
 */
using System;
using System.Linq;
using MailMsgMigrMng;
using Xunit;

namespace TCPmailsrvprovider.Tests
{
    public class SmtpTests
    {
        readonly CSMTPMaiSrvProvider m_provider = Servers.Provider<CSMTPMaiSrvProvider>(Servers.SmtpPort);

        [Fact]
        public void DetectsTheServer()
        {
            Assert.True(m_provider.Installed);
            Assert.Contains("ESMTP", m_provider.Version);
        }

        [Fact]
        public void ChecksTheAccountByVrfy()
        {
            Assert.True(m_provider.CheckAccount(new CMailAccount("dave", Servers.Password, "example.org")));
            // An unknown user gives false, not an exception.
            Assert.False(m_provider.CheckAccount(new CMailAccount("nobody", Servers.Password, "example.org")));
            m_provider.CloseObjects();
        }

        [Fact]
        public void RestoresByDeliveryFromTheFromHeader()
        {
            String subject = Servers.Unique();
            // The second message has its address in angle brackets and, after TrimEnd, no line end
            // at its end.
            String[] texts = { Servers.Message("carol@example.org", subject, "first\r\n.dot line"), Servers.Message("<erin@example.org>", subject, "second, 8-bit: Grüße, no line end").TrimEnd() };
            // A null folder is written as an empty field and read back as no folder.
            MailBackupReader reader = Servers.Store((null, 0, texts[0]), (null, 0, texts[1]));

            foreach (MailMessage message in reader.Messages)
                m_provider.RestoreMessage(new CMailAccount("dave", Servers.Password, "example.org"), message, reader);
            m_provider.CloseObjects();

            var delivered = Servers.Fetch("dave", subject).Select(m => m.Text).ToList();
            Assert.Equal(2, delivered.Count);
            // The server records the envelope sender in a header line it adds, so the address from
            // the From header must show up there, in brackets once even when the header already
            // had them.
            Assert.Contains("envelope-from <carol@example.org>", delivered[0]);
            // The delivered text ends with the original, so the line starting with a dot arrives
            // unstuffed.
            Assert.EndsWith(texts[0].Replace("\r\n", "\n"), delivered[0]);
            Assert.Contains("envelope-from <erin@example.org>", delivered[1]);
            // The last line gains a line end on delivery, hence the extra "\n".
            Assert.EndsWith(texts[1].Replace("\r\n", "\n") + "\n", delivered[1]);
        }
    }
}
