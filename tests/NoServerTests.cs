using System;
using MailMsgMigrMng;
using Xunit;

namespace TCPmailsrvprovider.Tests
{
    public class NoServerTests
    {
        const UInt16 FreePort = 10999;

        [Fact]
        public void NotInstalledAndCheckAccountCannotConnect()
        {
            TCPMailSrvProvider[] providers = { Servers.Provider<POP3MailSrvProvider>(FreePort), Servers.Provider<CSMTPMaiSrvProvider>(FreePort) };
            foreach (TCPMailSrvProvider provider in providers)
            {
                Assert.False(provider.Installed);
                Assert.Throws<MailSrvProviderConnectException>(() => provider.CheckAccount(new CMailAccount("alice", Servers.Password, null)));
            }
        }
    }
}
