namespace MelleLia.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json.Linq;
    using Xunit;
    using static GatewayFixture;

    [Collection("Gateway")]
    public class DeviceTests
    {
        private readonly GatewayFixture fixture;

        public DeviceTests(GatewayFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void RegisterDeviceReturnsATerminalWaitingForPairing()
        {
            Device device = fixture.Register("Front counter");

            Assert.NotEmpty(device.DeviceKey);
            Assert.Equal("Front counter", device.Name);
            Assert.NotEmpty(device.PairingCode);
            Assert.True(device.PairingExpiration > DateTime.UtcNow);
            // Register returns before the 2 s pairing delay has passed, so the terminal is still
            // waiting.
            Assert.Equal("waiting for device pairing", device.Status);
        }

        [Fact]
        public void OnRegistrationCompleteRunsOnceAfterPairingUnlessStopped()
        {
            Device paired = fixture.Register("Pairing terminal"), stopped = fixture.Register("Stopped terminal");
            var calls = new BlockingCollection<string>();
            paired.OnRegistrationComplete(() => calls.Add(paired.Status));
            stopped.OnRegistrationComplete(() => calls.Add("stopped terminal"));
            // Passing null replaces the callback set just before, so the stopped terminal never
            // reports.
            stopped.OnRegistrationComplete(null);

            // The callback reads Status when it runs, so this checks that it runs only once the
            // terminal is connected.
            Assert.Equal("connected", Take(calls));
            // One more polling interval: neither callback runs again.
            Thread.Sleep(6000);
            Assert.Empty(calls);
        }

        [Fact]
        public void PollingGoesOnAfterAFailedPoll()
        {
            Device device = fixture.Register("Unreachable terminal");
            var calls = new BlockingCollection<string>();
            // The first poll, 5 s on, cannot reach the gateway; the next one can.
            IWebProxy gateway = WebRequest.DefaultWebProxy;
            // Nothing is expected to answer on port 1, so the poll at about 5 s fails. Restoring
            // the proxy after 6 s lets the poll at about 10 s reach the gateway.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
            device.OnRegistrationComplete(() => calls.Add("paired"));
            device.OnStatusChange(status => calls.Add(status));
            Thread.Sleep(6000);
            WebRequest.DefaultWebProxy = gateway;

            // Sorted, because the order of the two callbacks is not asserted.
            Assert.Equal(new[] { "connected", "paired" }, new[] { Take(calls), Take(calls) }.OrderBy(s => s));
            device.Dispose();
        }

        [Fact]
        public void LoadDeviceByKeyReturnsTheTerminalOrTheGatewaysError()
        {
            Device registered = fixture.PairedDevice;
            // done serves as both the success and the error callback, so Result yields a Device or
            // a MiddlewareException, and IsType tells which.
            var device = Assert.IsType<Device>(Result(done => fixture.Middleware.LoadDeviceByKey(registered.DeviceKey, done, done)));
            Assert.Equal(registered.Name, device.Name);
            Assert.True(device.Settings.EnableStandalone);
            Assert.NotEmpty(device.Details.Serial);
            Assert.True(device.Config.EnableEMV);

            var unknown = Assert.IsType<MiddlewareException>(Result(done => fixture.Middleware.LoadDeviceByKey("sa_unknown", done, done)));
            Assert.Equal("Device not found", unknown.Message);
            Assert.Equal("40401", unknown.ErrorCode);

            var missing = Assert.IsType<MiddlewareException>(Result(done => fixture.Middleware.LoadDeviceByKey(null, done, done)));
            Assert.Equal("DeviceKey is required", missing.Message);
        }

        [Fact]
        public async Task LoadDevicesReturnsEveryTerminalAcrossPages()
        {
            var registered = Enumerable.Range(1, 11).Select(i => fixture.Register("Listed terminal " + i).DeviceKey).ToList();
            var listed = new ConcurrentQueue<string>();

            // WaitAsync turns a listing that never finishes into a failure after 30 s instead of a
            // hung test.
            await Task.Run(() => fixture.Middleware.LoadDevices(device => listed.Enqueue(device.DeviceKey))).WaitAsync(TimeSpan.FromSeconds(30));
            // Every terminal registered here must be listed; others left by earlier tests may be
            // listed too.
            Assert.Subset(listed.ToHashSet(), registered.ToHashSet());
            // No key appears twice, so consecutive pages do not overlap.
            Assert.Equal(listed.Count, listed.Distinct().Count());

            // A failure while a page is handled ends the listing with onError instead of blocking it.
            var errors = new ConcurrentQueue<MiddlewareException>();
            await Task.Run(() => fixture.Middleware.LoadDevices(device => throw new FormatException(), errors.Enqueue)).WaitAsync(TimeSpan.FromSeconds(30));
            // Exactly one error is reported, and it wraps the exception thrown in the per-device
            // callback.
            Assert.IsType<FormatException>(Assert.Single(errors).InnerException);
        }

        [Fact]
        public void RefreshReportsTheCurrentStatus()
        {
            Device device = fixture.Register("Refreshed terminal");
            Thread.Sleep(2500);

            Assert.Equal("connected", Result(done => device.Refresh(done)));
        }

        [Fact]
        public void OnStatusChangeReportsChangesUntilStopped()
        {
            Device watched = fixture.Register("Watched terminal"), cleared = fixture.Register("Cleared terminal"), disposed = fixture.Register("Disposed terminal");
            var changes = new BlockingCollection<string>();
            watched.OnStatusChange(status => changes.Add("watched " + status));
            cleared.OnStatusChange(status => changes.Add("cleared " + status));
            disposed.OnStatusChange(status => changes.Add("disposed " + status));

            // The first poll, 5 s on, finds each terminal paired.
            var first = new[] { Take(changes), Take(changes), Take(changes) };
            // Sorted, because the three terminals report in no fixed order.
            Assert.Equal(new[] { "cleared connected", "disposed connected", "watched connected" }, first.OrderBy(s => s));
            cleared.OnStatusChange(null);
            disposed.Dispose();
            // The next poll finds no change; the one after it finds the pairing that another
            // client reset just before.
            Thread.Sleep(9000);
            // Resetting sets pairing 2 s ahead. With the first report at about 5 s and 9 s of
            // sleep, the resets land near 14 s, so the poll at about 15 s sees all three waiting.
            foreach (Device device in new[] { watched, cleared, disposed })
                Read((done, fail) => fixture.Middleware.RestPost("mellelia/devices/" + device.DeviceKey + "/reset_pairing", null, done, fail));
            // Only the watched terminal reports: one callback was cleared and one terminal
            // disposed.
            Assert.Equal("watched waiting for device pairing", Take(changes));
            // This pause leaves time for any late report from the other two before checking that
            // none came.
            Thread.Sleep(500);
            watched.Dispose();
            Assert.Empty(changes);
        }

        [Fact]
        public void ResetPairingIssuesANewCode()
        {
            Device device = fixture.Register("Reset terminal");
            string oldCode = device.PairingCode;

            var code = Assert.IsType<string>(Result(done => device.ResetPairing(done, done)));
            Assert.NotEqual(oldCode, code);
            // Reading the terminal back through a raw GET shows the gateway holds the new code.
            Assert.Equal(code, (string)JObject.Parse(fixture.Get("mellelia/devices/" + device.DeviceKey))["pairing_code"]);
        }

        [Fact]
        public void DeleteRemovesTheTerminal()
        {
            Device device = fixture.Register("Removed terminal");

            // Delete's success callback takes no value, so it is wrapped to hand "deleted" to
            // done.
            Assert.Equal("deleted", Result(done => device.Delete(() => done("deleted"), done)));
            Assert.IsType<MiddlewareException>(Result(done => fixture.Middleware.LoadDeviceByKey(device.DeviceKey, done, done)));
        }

        [Fact]
        public void ToJSONUsesTheGatewaysNames()
        {
            string uri = "mellelia/devices/" + fixture.PairedDevice.DeviceKey;
            var device = Assert.IsType<Device>(Result(done => fixture.Middleware.LoadDeviceByKey(fixture.PairedDevice.DeviceKey, done, done)));

            // DeepEquals compares JSON trees, so property order and formatting do not matter; only
            // names and values must match.
            Assert.True(JToken.DeepEquals(JObject.Parse(fixture.Get(uri)), JObject.Parse(device.ToJSON())));
        }
    }
}
