using galtaFen;
using galtaFen.Modules;
using Newtonsoft.Json.Linq;
using ReactNative.Bridge;
using ReactNative.Modules.Core;
using Stubs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

// The module's command semaphore is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace galtaFen.Tests
{
    /// <summary>
    /// Does the host's part for a test: the page's modules on a new context, each initialized,
    /// device events collected, and a dongle stand-in plugged in on demand.
    /// </summary>
    public abstract class Host : IDisposable
    {
        protected readonly ReactContext context = new ReactContext();
        protected readonly List<INativeModule> modules;
        protected readonly BluetoothLowEnergy ble;
        protected readonly BlockingCollection<(string name, JObject data)> events = new BlockingCollection<(string, JObject)>();
        protected Dongle dongle;

        protected Host()
        {
            context.GetJavaScriptModule<RCTDeviceEventEmitter>().Emitted += (name, data) => events.Add((name, (JObject)data));
            modules = new AppReactPage().Packages.SelectMany(package => package.CreateNativeModules(context)).ToList();
            foreach (var module in modules)
                module.Initialize();
            ble = modules.OfType<BluetoothLowEnergy>().Single();
        }

        protected void Plug(string pid = "0055")
        {
            dongle = new Dongle("COM7", pid);
            ble.openingPort();
        }

        protected static async Task<JToken> Call(Action<IPromise> method)
        {
            var promise = new Promise();
            method(promise);
            return (JToken)await promise.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        protected async Task<JObject> Connect()
        {
            var devices = await Call(promise => ble.scan(1, promise));
            return (JObject)await Call(promise => ble.connectToDevice((JObject)devices.First(d => d["localName"].Type == JTokenType.String), promise));
        }

        public void Dispose() => dongle?.Dispose();
    }
}
