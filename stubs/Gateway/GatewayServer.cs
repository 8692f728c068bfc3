// Stand-in for the payment gateway and its card terminals, not the real service. It is an HTTP
// proxy on 127.0.0.1 that answers CONNECT itself: on each tunnel it speaks TLS with a certificate
// for the host asked for, issued by its own authority (Certificate), and serves the gateway's
// endpoints from Terminals.
namespace Gateway
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;

    public class GatewayServer
    {
        private readonly Terminals terminals;
        private readonly ConcurrentDictionary<string, X509Certificate2> hostCertificates = new ConcurrentDictionary<string, X509Certificate2>();
        private TcpListener listener;

        /// <summary>
        /// The authority, created at start, that signs the certificate of every host; a client
        /// trusts the stand-in by trusting this certificate.
        /// </summary>
        public X509Certificate2 Certificate { get; }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public GatewayServer(string apiKey, string pin)
        {
            terminals = new Terminals(apiKey, pin);
            var request = new CertificateRequest("CN=Gateway stand-in authority", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        }

        /// <summary>
        /// Listens on 127.0.0.1 (port 0 takes a free one) and serves each connection on its own thread.
        /// </summary>
        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream network = client.GetStream();
                    string[] connect = ReadLine(network).Split(' ');
                    while (ReadLine(network).Length > 0) { }
                    if (connect[0] != "CONNECT")
                        return;
                    Write(network, "HTTP/1.1 200 Connection established\r\n\r\n");
                    using (var tls = new SslStream(network))
                    {
                        tls.AuthenticateAsServer(hostCertificates.GetOrAdd(connect[1].Split(':')[0], IssueCertificate));
                        var input = new BufferedStream(tls);
                        string[] requestLine;
                        while ((requestLine = ReadLine(input).Split(' ')).Length == 3)
                        {
                            string authorization = null;
                            int length = 0;
                            for (string header; (header = ReadLine(input)).Length > 0;)
                            {
                                string[] field = header.Split(':', 2);
                                if (field[0].Equals("Authorization", StringComparison.OrdinalIgnoreCase))
                                    authorization = field[1].Trim();
                                if (field[0].Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                                    length = int.Parse(field[1]);
                            }
                            byte[] body = new byte[length];
                            input.ReadExactly(body);
                            var (status, reply) = terminals.Handle(requestLine[0], requestLine[1], authorization, Encoding.UTF8.GetString(body));
                            byte[] content = Encoding.UTF8.GetBytes(reply);
                            string reason = status switch { 200 => "OK", 400 => "Bad Request", 401 => "Unauthorized", _ => "Not Found" };
                            Write(tls, "HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: application/json\r\nContent-Length: " + content.Length + "\r\n\r\n");
                            tls.Write(content);
                        }
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
            }
        }

        private X509Certificate2 IssueCertificate(string host)
        {
            RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(host);
            request.CertificateExtensions.Add(names.Build());
            using (X509Certificate2 issued = request.Create(Certificate, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), RandomNumberGenerator.GetBytes(8)))
            {
                return issued.CopyWithPrivateKey(key);
            }
        }

        /// <summary>
        /// Reads one header line byte by byte, so nothing past it is taken from the stream; empty at
        /// the end of the stream.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            for (int b; (b = stream.ReadByte()) >= 0 && b != '\n';)
            {
                if (b != '\r')
                    line.Append((char)b);
            }
            return line.ToString();
        }

        private static void Write(Stream stream, string text)
        {
            stream.Write(Encoding.ASCII.GetBytes(text));
        }
    }
}
