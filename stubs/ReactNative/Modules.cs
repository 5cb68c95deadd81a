// Plain stand-in for the React Native for Windows host (WPF; it does not run here): the device
// event emitter, the view manager type and the main package (React Native's own core modules are
// not rebuilt, so it gives none).
using ReactNative.Bridge;
using ReactNative.UIManager;
using System;
using System.Collections.Generic;

namespace ReactNative.Modules.Core
{
    public class RCTDeviceEventEmitter
    {
        /// <summary>
        /// What the host side attaches here gets each emitted event's name and data.
        /// </summary>
        public event Action<string, object> Emitted;

        public void emit(string eventName, object data) => Emitted?.Invoke(eventName, data);
    }
}

namespace ReactNative.UIManager
{
    public interface IViewManager
    {
    }
}

namespace ReactNative.Shell
{
    public class MainReactPackage : IReactPackage
    {
        public IReadOnlyList<INativeModule> CreateNativeModules(ReactContext reactContext) => new List<INativeModule>();

        public IReadOnlyList<Type> CreateJavaScriptModulesConfig() => new List<Type>();

        public IReadOnlyList<IViewManager> CreateViewManagers(ReactContext reactContext) => new List<IViewManager>();
    }
}
