// Stand-in for the payment gateway and its card terminals, not the real service.
// Usage: dotnet run --project stubs/Gateway -- PORT APIKEY PIN CERTFILE
// Writes the certificate that clients trust (SSL_CERT_FILE) to CERTFILE, prints one line when it is
// ready, and serves until it is stopped (Ctrl+C).
using System;
using System.IO;
using System.Threading;
using Gateway;

if (args.Length != 4)
{
    Console.Error.WriteLine("usage: Gateway PORT APIKEY PIN CERTFILE");
    return 2;
}
var server = new GatewayServer(args[1], args[2]);
server.Start(int.Parse(args[0]));
File.WriteAllText(args[3], server.Certificate.ExportCertificatePem());
Console.WriteLine("Gateway stand-in ready: HTTPS_PROXY=http://127.0.0.1:" + server.Port + " SSL_CERT_FILE=" + args[3]);
Thread.Sleep(Timeout.Infinite);
return 0;
