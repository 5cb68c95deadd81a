/*
 * Registers the app's native modules with React Native. CreateNativeModules builds one new
 * instance of each of six modules and passes each the given ReactContext. The JavaScript module
 * and view manager lists come back empty, so the package adds no custom JavaScript modules or
 * native views.
 */
using ReactNative.Bridge;
using ReactNative.Modules.Core;
using ReactNative.UIManager;
using System.Collections.Generic;
using galtaFen.Modules;

namespace galtaFen.Shell
{
    public class AppPriraRiaReactPackage : IReactPackage
    {
        public IReadOnlyList<INativeModule> CreateNativeModules(ReactContext reactContext)
        {
            // A new list is built on each call, so every call yields fresh module instances.
            return new List<INativeModule>
            {
                new LauncherModule(reactContext),
                new VirtualKeyboardModule(reactContext),
                new ExportCsvDialog(reactContext),
                new BluetoothLowEnergy(reactContext),
                new FixerModule(reactContext),
                new TSServiceModule(reactContext)
            };
        }

        public IReadOnlyList<System.Type> CreateJavaScriptModulesConfig()
        {
            return new List<System.Type>();
        }

        public IReadOnlyList<IViewManager> CreateViewManagers(
            ReactContext reactContext)
        {
            return new List<IViewManager>();
        }
    }
}
