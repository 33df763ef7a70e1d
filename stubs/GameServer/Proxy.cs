// Part of the stand-in game server: the HTTPS proxy that the app's HTTPS_PROXY points at. It answers
// CONNECT for the game server's host names by tunnelling to the stub's own TLS endpoint, and
// refuses every other host, and it makes the certificate for those names.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace GameServer
{
    public class Proxy
    {
        public static readonly string[] Hosts =
        {
            "www.gameserver.example", "www.app-backend.example", "www.partyhost.example", "www.triviahost.example",
            "api.triviahost.example", "www.trivia-app.example", "www.trivia-host.example", "www.trivia-backend.example",
        };

        private readonly TcpListener listener;
        private readonly int serverPort;

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public Proxy(int port, int serverPort)
        {
            this.serverPort = serverPort;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(Accept);
        }

        public void Stop() => listener.Stop();

        /// <summary>A self-signed certificate for every host name of the game server, made at each start.</summary>
        public static X509Certificate2 MakeCertificate()
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + Hosts[0], key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            foreach (string host in Hosts)
                names.AddDnsName(host);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Tunnel(client));
            }
        }

        private async Task Tunnel(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n"))
                {
                    int b = stream.ReadByte();
                    if (b < 0)
                        return;
                    head.Append((char)b);
                }
                string[] request = head.ToString().Split(' ');
                string host = request.Length > 1 ? request[1].Split(':')[0] : "";
                // Only CONNECT to the listed host names is served. A plain HTTP request through
                // the proxy, or a CONNECT to any other host, gets 502, where a general proxy would
                // forward it.
                if (request[0] != "CONNECT" || !Hosts.Contains(host))
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n"));
                    return;
                }
                using var server = new TcpClient();
                await server.ConnectAsync(IPAddress.Loopback, serverPort);
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                NetworkStream serverStream = server.GetStream();
                await Task.WhenAny(stream.CopyToAsync(serverStream), serverStream.CopyToAsync(stream));
            }
        }
    }
}
