namespace MelleLia.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using Gateway;
    using Xunit;

    /// <summary>
    /// Starts the gateway stand-in in this process and points the library at it with the two
    /// process-wide settings a caller's program would have: the proxy, and trust in the
    /// stand-in's own certificate and nothing else.
    /// </summary>
    public class GatewayFixture
    {
        public const string ApiKey = "_V87Qtb513Cd3vabM7RC0TbtJWeSo8p7";
        public const string Pin = "123456";

        public GatewayServer Gateway { get; } = new GatewayServer(ApiKey, Pin);
        public Middleware Middleware { get; }
        private readonly Lazy<Device> pairedDevice;

        public GatewayFixture()
        {
            Gateway.Start(0);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Gateway.Port);
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            {
                using (var own = new X509Chain())
                {
                    own.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    own.ChainPolicy.CustomTrustStore.Add(Gateway.Certificate);
                    own.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    return own.Build(new X509Certificate2(certificate));
                }
            };
            Middleware = new Middleware(ApiKey, Pin);
            pairedDevice = new Lazy<Device>(() =>
            {
                Device device = Register("Paired terminal");
                Thread.Sleep(2500);
                return device;
            });
        }

        /// <summary>
        /// A terminal that has paired, registered once for the tests that need one.
        /// </summary>
        public Device PairedDevice => pairedDevice.Value;

        public Device Register(string name)
        {
            return Assert.IsType<Device>(Result(done => Middleware.RegisterDevice(name, done, done)));
        }

        /// <summary>
        /// The gateway's reply to a signed GET, as text.
        /// </summary>
        public string Get(string uri)
        {
            return Read((done, fail) => Middleware.RestGet(uri, done, fail));
        }

        /// <summary>
        /// Starts a call and returns the first value that its callback or onError hands to done,
        /// waiting 30 s at most.
        /// </summary>
        public static object Result(Action<Action<object>> start)
        {
            var results = new BlockingCollection<object>();
            start(results.Add);
            return Take(results);
        }

        /// <summary>
        /// Starts a raw call and returns the reply's text, read inside the callback, as the stream
        /// is closed once the callback returns.
        /// </summary>
        public static string Read(Action<Action<Stream>, Action<MiddlewareException>> call)
        {
            return Assert.IsType<string>(Result(done => call(stream => done(new StreamReader(stream).ReadToEnd()), done)));
        }

        /// <summary>
        /// The next value that a callback added, waiting 30 s at most.
        /// </summary>
        public static T Take<T>(BlockingCollection<T> values)
        {
            Assert.True(values.TryTake(out T value, TimeSpan.FromSeconds(30)), "no callback within 30 s");
            return value;
        }
    }

    [CollectionDefinition("Gateway")]
    public class GatewayCollection : ICollectionFixture<GatewayFixture>
    {
    }
}
