namespace MelleLia.Tests
{
    using Newtonsoft.Json.Linq;
    using Xunit;
    using static GatewayFixture;

    [Collection("Gateway")]
    public class MiddlewareTests
    {
        private readonly GatewayFixture fixture;

        public MiddlewareTests(GatewayFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void ConstructorRejectsABadKeyPinOrHost()
        {
            // The fixture key less its first character is 31 characters; these errors are thrown
            // by the constructor, not passed to a callback.
            Assert.Equal("Invalid API Key", Assert.Throws<MiddlewareException>(() => new Middleware(ApiKey.Substring(1), Pin)).Message);
            Assert.Equal("An API Pin is required", Assert.Throws<MiddlewareException>(() => new Middleware(ApiKey, "")).Message);
            Assert.Equal("Invalid gateway hostname", Assert.Throws<MiddlewareException>(() => new Middleware(ApiKey, Pin, "API.mellelia.io")).Message);
        }

        [Fact]
        public void SignedRequestsAreAcceptedAndAWrongPinIsRefused()
        {
            // Any signed GET of the device list returns a page whose type is "list".
            Assert.Contains("\"type\":\"list\"", fixture.Get("mellelia/devices"));

            var wrongPin = new Middleware(ApiKey, "654321");
            var error = Assert.IsType<MiddlewareException>(Result(done => wrongPin.LoadDeviceByKey("sa_any", done, done)));
            Assert.Equal("Invalid api key or pin", error.Message);
        }

        [Fact]
        public void RawCallsReachAnyEndpoint()
        {
            Middleware mw = fixture.Middleware;
            string posted = Read((done, fail) => mw.RestPost("mellelia/devices", new { device_name = "Raw terminal", registration_type = "standalone" }, done, fail));
            string uri = "mellelia/devices/" + JObject.Parse(posted)["key"];

            Assert.Equal("Renamed terminal", (string)JObject.Parse(Read((done, fail) => mw.RestPut(uri, new { name = "Renamed terminal" }, done, fail)))["name"]);
            Assert.Equal("Renamed terminal", (string)JObject.Parse(fixture.Get(uri))["name"]);
            Read((done, fail) => mw.RestDelete(uri, done, fail));
            // After the delete, the GET gets a 404, which reaches the error callback as a
            // MiddlewareException.
            Assert.IsType<MiddlewareException>(Result(done => mw.RestGet(uri, s => done(s), done)));
        }
    }
}
