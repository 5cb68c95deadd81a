/*
 * Checks GATT work on a connected peripheral, namely discovery, read, write and monitor, through
 * the Discover helper. The last test builds a Device by hand and checks its handle lookups without
 * a dongle. Stored service keys are uppercase hex without dashes, while calls pass ids in either
 * case and dashed form, so lookups must match across those spellings.
 */
using galtaFen.Modules;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace galtaFen.Tests
{
    public class GattTests : Host
    {
        const string Custom = "a0b40001-926d-4d61-98df-8c5c62ee53b3";
        const string CustomCharacteristic = "a0b40002-926d-4d61-98df-8c5c62ee53b3";

        /// <summary>
        /// Plugs, connects and discovers in order. The resolved device object carries servicesInfo,
        /// and later calls take it as their device argument.
        /// </summary>
        private async Task<JObject> Discover()
        {
            Plug();
            var device = await Connect();
            return (JObject)await Call(promise => ble.discoverAllServicesAndCharacteristics(device, promise));
        }

        /// <summary>
        /// Reads the bytes from the value field of the characteristic in the resolved object.
        /// </summary>
        private static byte[] Value(JToken response) => response["characteristic"]["value"].ToObject<byte[]>();

        [Fact]
        public async Task DiscoverKeysServicesByUuidWithCharacteristicsInHandleOrder()
        {
            var services = (await Discover())["servicesInfo"];
            // A 16-bit UUID stays as four hex digits. The 128-bit Custom UUID appears uppercase
            // with its dashes removed.
            Assert.Equal(new[] { "1800", "180D", "A0B40001926D4D6198DF8C5C62EE53B3" }, ((JObject)services).Properties().Select(p => p.Name));
            // Characteristics are kept as a list of key/value pairs, so the repeated 2803
            // declarations can all appear. The list also holds the 2800 service declaration and
            // the 2902 descriptor.
            Assert.Equal(new[] { "2800", "2803", "2A37", "2902", "2803", "2A38", "2803", "2A39" }, services["180D"]["characteristics"].Select(c => (string)c["Key"]));
            var handles = services["180D"]["characteristics"].Select(c => (int)c["Value"]["attributeHandle"]).ToList();
            Assert.Equal(handles.OrderBy(h => h), handles);
        }

        [Fact]
        public async Task ReadGivesTheValueAndRejectsAnUnknownCharacteristic()
        {
            var device = await Discover();
            // The lowercase "180d" and "2a38" still find the entry stored as 180D/2A38.
            Assert.Equal(new byte[] { 1 }, Value(await Call(promise => ble.readCharacteristicForService(device, "180d", "2a38", promise))));
            // An unknown characteristic rejects the promise with KeyNotFoundException.
            await Assert.ThrowsAsync<KeyNotFoundException>(() => Call(promise => ble.readCharacteristicForService(device, "180D", "2A99", promise)));
        }

        [Fact]
        public async Task WriteThenReadGivesTheWrittenBytes()
        {
            var device = await Discover();
            await Call(promise => ble.writeCharacteristicWithoutResponseForService(device, Custom, CustomCharacteristic, new byte[] { 0xCA, 0xFE }, promise));
            Assert.Equal(new byte[] { 0xCA, 0xFE }, Value(await Call(promise => ble.readCharacteristicForService(device, Custom, CustomCharacteristic, promise))));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task MonitorResolvesWithANotificationOrIndication(bool indicate)
        {
            var device = await Discover();
            // Both the notify and the indicate case must resolve with a two-byte value.
            Assert.Equal(2, Value(await Call(promise => ble.monitorCharacteristicForService(device, "180D", "2A37", indicate, promise))).Length);
        }

        [Fact]
        public void DeviceLooksUpCharacteristicsCccAndDeclarationHandles()
        {
            var service = new ServiceInfo();
            // Handles 5 to 12 follow the usual layout, with each 2803 declaration just before its
            // value. 2A37 has a 2902 right after it, and 2A38 has none of its own.
            foreach (var (key, handle) in new[] { ("2803", 5), ("2A37", 6), ("2902", 7), ("2803", 8), ("2A38", 9), ("2803", 10), ("2A39", 11), ("2902", 12) })
                service.characteristics.Add(new KeyValuePair<string, Characteristic>(key, new Characteristic { attributeHandle = (ushort)handle }));
            var device = new Device();
            device.servicesInfo["A0B40001926D4D6198DF8C5C62EE53B3"] = service;
            const string id = "a0b40001-926d-4d61-98df-8c5c62ee53b3";

            Assert.Equal((ushort)9, device.GetCharacteristic(id, "2a38").attributeHandle);
            Assert.Equal((ushort)7, device.GetCharacteristicCCCHandle(id, "2A37"));
            // Expects 12, the first 2902 after 2A38's handle 9, even though 2A39 at 11 lies
            // between them.
            Assert.Equal((ushort)12, device.GetCharacteristicCCCHandle(id, "2A38"));
            // The declaration is the 2803 just before handle 9, which is 8.
            Assert.Equal((ushort)8, device.GetCharacteristicDeclarationHandle(id, "2A38"));
            // An unknown characteristic, or a service that is not present, gives null rather than
            // throwing.
            Assert.Null(device.GetCharacteristic(id, "2A99"));
            Assert.Null(device.GetCharacteristic("180F", "2A38"));
            Assert.Null(device.GetCharacteristicCCCHandle("180F", "2A37"));
        }
    }
}
