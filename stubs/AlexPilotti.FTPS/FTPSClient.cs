// Stand-in for AlexPilotti.FTPS.Client.FTPSClient of the AlexPilotti FTPS client library, which
// NuGet does not serve: only the members Datafeed calls, handed on to FluentFTP.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using AlexPilotti.FTPS.Common;
using FluentFTP;

namespace AlexPilotti.FTPS.Client {
    public class FTPSClient {
        private FtpClient m_client;

        /// <summary>
        /// Explicit TLS on the control channel, and on the data channel when requested. The
        /// server's certificate is accepted only when validateServerCertificate says so. Datafeed
        /// sends no client certificate (an empty one), no minimum strengths (0) and no timeout
        /// (-1), so FluentFTP's defaults stand for those.
        /// </summary>
        public void Connect(string hostname, int port, NetworkCredential credential, ESSLSupportMode sslSupportMode,
                            RemoteCertificateValidationCallback validateServerCertificate, X509Certificate clientCertificate,
                            int minKeyExchangeStrength, int minCipherStrength, int minHashStrength, int timeout) {
            m_client = new FtpClient(hostname, credential, port);
            if ((sslSupportMode & ESSLSupportMode.ControlChannelRequired) != 0) {
                m_client.Config.EncryptionMode = FtpEncryptionMode.Explicit;
            }
            m_client.Config.DataConnectionEncryption = (sslSupportMode & ESSLSupportMode.DataChannelRequested) != 0;
            m_client.ValidateCertificate += (control, e) => {
                e.Accept = validateServerCertificate(this, e.Certificate, e.Chain, e.PolicyErrors);
            };
            m_client.Connect();
        }

        public void SetCurrentDirectory(string directory) {
            m_client.SetWorkingDirectory(directory);
        }

        public FTPStream GetFile(string remoteFile) {
            FTPStream file = new FTPStream();
            using (Stream data = m_client.OpenRead(remoteFile)) {
                data.CopyTo(file);
            }
            file.Position = 0;
            return file;
        }

        /// <summary>
        /// null when the server gives no time for the file.
        /// </summary>
        public DateTime? GetFileModificationTime(string remoteFile) {
            DateTime time = m_client.GetModifiedTime(remoteFile);
            return time == DateTime.MinValue ? (DateTime?)null : time;
        }

        public void Close() {
            m_client.Dispose();
        }
    }
}
