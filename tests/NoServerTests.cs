/*
 * Checks the providers when nothing listens on the port, and checks MigrTcpClient's line and byte
 * reads against a listener the test drives by hand.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MailMsgMigrMng;
using Xunit;

namespace TCPmailsrvprovider.Tests
{
    public class NoServerTests
    {
        /// <summary>
        /// Taken to be a port with no listener on the test machine.
        /// </summary>
        const UInt16 FreePort = 10999;

        [Fact]
        public void NotInstalledAndCheckAccountCannotConnect()
        {
            TCPMailSrvProvider[] providers = { Servers.Provider<POP3MailSrvProvider>(FreePort), Servers.Provider<CSMTPMaiSrvProvider>(FreePort) };
            foreach (TCPMailSrvProvider provider in providers)
            {
                Assert.False(provider.Installed);
                // With no server, Installed is false and CheckAccount throws
                // MailSrvProviderConnectException rather than returning false, for both the POP3
                // and the SMTP provider.
                Assert.Throws<MailSrvProviderConnectException>(() => provider.CheckAccount(new CMailAccount("alice", Servers.Password, null)));
            }
        }

        [Fact]
        public void ReadsBytesPartlyBufferedAndPartlyStillToCome()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            MigrTcpClient client = new MigrTcpClient();
            client.Connect(Servers.Host, (UInt16)((IPEndPoint)listener.LocalEndpoint).Port);
            using (Socket server = listener.AcceptSocket())
            {
                // After ReadLine returns "line", "01234" may already sit in the client's buffer;
                // the second send gives the rest, so ReadBytes must use the buffered bytes first,
                // then read the socket, and stop at exactly 10 bytes.
                server.Send(Encoding.ASCII.GetBytes("line\r\n01234"));
                Assert.Equal("line", client.ReadLine());
                server.Send(Encoding.ASCII.GetBytes("56789 and more"));
                Byte[] data = new Byte[10];
                client.ReadBytes(data);
                Assert.Equal("0123456789", Encoding.ASCII.GetString(data));
            }
            client.Close();
            listener.Stop();
        }
    }
}
