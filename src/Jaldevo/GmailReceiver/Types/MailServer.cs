/*
 * Describes one mail server endpoint: host name, port, whether the connection uses SSL, and
 * whether STARTTLS should be used when supported. Each property is stored through the inherited
 * SetField, and the constructors assign through the properties rather than the fields.
 */
using Jaldevo.GmailReceiver.Core;

namespace Jaldevo.GmailReceiver.Types
{
    public class MailServer : ObservableData
    {
        private string server = null!;
        private int port;
        private bool isSslConnection;
        private bool useStartTlsIfSupported;

        public string Server { get => server; set => SetField(ref server, value); }
        public int Port { get => port; set => SetField(ref port, value); }
        public bool IsSslConnection { get => isSslConnection; set => SetField(ref isSslConnection, value); }
        public bool UseStartTlsIfSupported { get => useStartTlsIfSupported; set => SetField(ref useStartTlsIfSupported, value); }

        public MailServer()
        {
        }

        /// <summary>
        /// This form leaves UseStartTlsIfSupported at false. Use the four-argument constructor to
        /// set it.
        /// </summary>
        public MailServer(string server, int port, bool isSsl)
        {
            this.Server = server;
            this.Port = port;
            this.IsSslConnection = isSsl;
        }

        public MailServer(string server, int port, bool isSsl, bool useStartTlsIfSupported)
        {
            this.Server = server;
            this.Port = port;
            this.IsSslConnection = isSsl;
            this.UseStartTlsIfSupported = useStartTlsIfSupported;
        }
    }
}
