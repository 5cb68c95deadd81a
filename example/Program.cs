// The start: does the React Native host's part (page, context, modules, device events, destroy)
// and calls the BluetoothLowEnergy methods as the script would, printing each promise's outcome.
// Argument: how many seconds the scan lasts (default 2).
using galtaFen;
using galtaFen.Modules;
using Newtonsoft.Json.Linq;
using ReactNative.Bridge;
using ReactNative.Modules.Core;
using Stubs;
using System;
using System.Linq;
using System.Threading.Tasks;

static class Program
{
    /// <summary>
    /// Gives the native method a new promise, awaits its Task and prints the outcome. A rejection
    /// is caught, printed with its exception type and returned as null, so the run goes on. When
    /// show is given, it builds the text for a non-null result; otherwise the JSON is printed on
    /// one line, and a null result prints nothing after "resolved".
    /// </summary>
    static async Task<JToken> Call(string name, Action<IPromise> method, Func<JToken, object> show = null)
    {
        var promise = new Promise();
        // The method runs before the try, so an exception it throws itself, instead of rejecting
        // the promise, is not printed as a rejection and ends the run.
        method(promise);
        try
        {
            var result = (JToken)await promise.Task;
            Console.WriteLine($"{name}: resolved {(result == null ? "" : show == null ? result.ToString(Newtonsoft.Json.Formatting.None) : show(result))}");
            return result;
        }
        catch (Exception e)
        {
            Console.WriteLine($"{name}: rejected {e.GetType().Name}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Turns the characteristic value of a read or monitor response into uppercase hex, so the
    /// bytes CA FE 01 print as CAFE01.
    /// </summary>
    static string Value(JToken response) => Convert.ToHexString(response["characteristic"]["value"].ToObject<byte[]>());

    static async Task Main(string[] args)
    {
        var seconds = args.Length > 0 ? int.Parse(args[0]) : 2;
        var page = new AppReactPage();
        Console.WriteLine($"component: {page.MainComponentName}; bundle: {page.JavaScriptBundleFile}; developer support: {page.UseDeveloperSupport}");

        var context = new ReactContext();
        // The handler is subscribed before any module is created, so every device event sent from
        // then on is printed with its name and JSON.
        context.GetJavaScriptModule<RCTDeviceEventEmitter>().Emitted += (name, data) => Console.WriteLine($"device event {name}: {((JToken)data).ToString(Newtonsoft.Json.Formatting.None)}");
        var modules = page.Packages.SelectMany(package => package.CreateNativeModules(context)).ToList();
        foreach (var module in modules)
            module.Initialize();
        Console.WriteLine("native modules: " + string.Join(", ", modules.Select(module => module.Name)));

        var ble = modules.OfType<BluetoothLowEnergy>().Single();
        await Call("usbDongleCheck", ble.usbDongleCheck);

        // Pid 0055 gives a dongle that reads commands without a leading length byte. The using
        // declaration disposes it only when Main returns, after the final wait.
        using var dongle = new Dongle("COM7", "0055");
        Console.WriteLine("dongle stand-in plugged in on COM7");
        await Call("usbDongleCheck", ble.usbDongleCheck);
        ble.openingPort();
        Console.WriteLine("openingPort: done");
        var devices = await Call("scan", promise => ble.scan(seconds, promise), result => "\n  " + string.Join("\n  ", result.Select(d => d.ToString(Newtonsoft.Json.Formatting.None))));
        // Connects to the first scanned device whose localName is a string, so unnamed devices are
        // skipped. If the scan gave null or no such device, First throws inside the method and
        // ends the run.
        var device = (JObject)await Call("connectToDevice", promise => ble.connectToDevice((JObject)devices.First(d => d["localName"].Type == JTokenType.String), promise));

        // The discovery result replaces the device for every later call. Its printout lists each
        // service with its characteristics' keys and attributeHandle values.
        device = (JObject)await Call("discoverAllServicesAndCharacteristics", promise => ble.discoverAllServicesAndCharacteristics(device, promise),
            result => string.Concat(((JObject)result["servicesInfo"]).Properties().Select(service => $"\n  service {service.Name}: "
                + string.Join(" ", service.Value["characteristics"].Select(c => $"{c["Key"]}@{c["Value"]["attributeHandle"]}")))));
        await Call("readCharacteristicForService 180D 2A38", promise => ble.readCharacteristicForService(device, "180D", "2A38", promise), Value);
        var custom = "a0b40001-926d-4d61-98df-8c5c62ee53b3";
        var customCharacteristic = "a0b40002-926d-4d61-98df-8c5c62ee53b3";
        await Call("readCharacteristicForService (128-bit)", promise => ble.readCharacteristicForService(device, custom, customCharacteristic, promise), Value);
        await Call("writeCharacteristicWithoutResponseForService (128-bit) CAFE01", promise => ble.writeCharacteristicWithoutResponseForService(device, custom, customCharacteristic, new byte[] { 0xCA, 0xFE, 0x01 }, promise));
        // Reads the value again to show whether the write just before changed it.
        await Call("readCharacteristicForService (128-bit)", promise => ble.readCharacteristicForService(device, custom, customCharacteristic, promise), Value);
        await Call("monitorCharacteristicForService 180D 2A37", promise => ble.monitorCharacteristicForService(device, "180D", "2A37", false, promise), Value);
        // 2A99 is not in the dongle's 180D service, so this call shows how a missing
        // characteristic is answered.
        await Call("readCharacteristicForService 180D 2A99", promise => ble.readCharacteristicForService(device, "180D", "2A99", promise), Value);

        await Call("cancelDeviceConnection", promise => ble.cancelDeviceConnection(device, promise));
        await Call("onAutoDisconnect", ble.onAutoDisconnect);

        context.OnDestroy();
        // False means the port was never opened, or was not closed within 30 seconds after
        // OnDestroy.
        Console.WriteLine("destroy: " + (dongle.WaitForPortClosed(TimeSpan.FromSeconds(30)) ? "connections closed, port closed" : "port still open"));
    }
}
