using galtaFen.Modules;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace galtaFen.Tests
{
    public class ConnectionTests : Host
    {
        [Fact]
        public void PackagesGiveTheSixModules()
        {
            Assert.Equal(new[] { "LauncherModule", "VirtualKeyboardModule", "ExportCsvDialog", "BluetoothLowEnergy", "FixerModule", "TSServiceModule" }, modules.Select(module => module.Name));
        }

        [Fact]
        public async Task UsbDongleCheckRejectsWithoutDongleAndResolvesWithIt()
        {
            // Without Plug no dongle is present, so the promise rejects and the await rethrows
            // that exception with this message.
            var error = await Assert.ThrowsAsync<NullReferenceException>(() => Call(ble.usbDongleCheck));
            Assert.Equal("Device not available", error.Message);
            Plug();
            Assert.Null(await Call(ble.usbDongleCheck));
        }

        [Theory]
        [InlineData("0055")]
        [InlineData("0057")]
        public async Task ScanGivesEachPeripheralOnceWithItsName(string pid)
        {
            Plug(pid);
            var devices = await Call(promise => ble.scan(1, promise));
            // OrderBy(n => n == null) moves the nameless peripheral last, because false sorts
            // before true. The sort is stable, so HeartBand must still come before Thermo in the
            // scan's own order.
            Assert.Equal(new[] { "HeartBand", "Thermo", null }, devices.Select(d => (string)d["localName"]).OrderBy(n => n == null));
            // Three distinct ids for three entries means no peripheral is reported twice.
            Assert.Equal(3, devices.Select(d => (string)d["id"]).Distinct().Count());
        }

        [Fact]
        public async Task ConnectGivesTheHandleAndCancelEmitsDisconnectDevice()
        {
            Plug();
            var device = await Connect();
            Assert.Equal(0, (int)device["connectionHandle"]);
            Assert.Null(await Call(promise => ble.cancelDeviceConnection(device, promise)));
            // TryTake waits up to 1000 ms for the event.
            Assert.True(events.TryTake(out var e, 1000));
            Assert.Equal("disconnectDevice", e.name);
            Assert.Equal(0, (int)e.data["connectionHandle"]);
            Assert.Equal(0x0216, (int)e.data["reason"]);
        }

        [Fact]
        public async Task OnAutoDisconnectFreesOnlyTheSlotAStuckDiscoveryHolds()
        {
            Plug();
            // A running scan keeps the slot and still resolves.
            var scan = Call(promise => ble.scan(1, promise));
            // The delay lets the scan get going before onAutoDisconnect runs.
            await Task.Delay(300);
            Assert.Null(await Call(ble.onAutoDisconnect));
            Assert.Equal(3, (await scan).Count());
            // Discovery on a handle with no link never completes and keeps the command slot.
            ble.discoverAllServicesAndCharacteristics(JObject.FromObject(new Device { id = "01:02:03:04:05:06", connectionHandle = 5 }), new ReactNative.Bridge.Promise());
            await Task.Delay(300);
            Assert.Null(await Call(ble.onAutoDisconnect));
            // A later scan can finish only if onAutoDisconnect released the slot the stuck
            // discovery held.
            Assert.Equal(3, (await Call(promise => ble.scan(1, promise))).Count());
        }

        [Fact]
        public async Task DestroyDisconnectsAndClosesThePort()
        {
            Plug();
            var device = await Connect();
            // OnDestroy reaches every registered lifecycle listener. The test then expects both a
            // disconnect event and the port closing.
            context.OnDestroy();
            Assert.True(events.TryTake(out var e, 3000));
            Assert.Equal(("disconnectDevice", (int)device["connectionHandle"]), (e.name, (int)e.data["connectionHandle"]));
            Assert.True(dongle.WaitForPortClosed(TimeSpan.FromSeconds(15)));
        }
    }
}
