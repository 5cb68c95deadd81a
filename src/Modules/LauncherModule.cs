/*
 * Declares no methods of its own; it adds nothing to its context-bound base except the name it
 * reports, LauncherModule.
 */
using ReactNative.Bridge;

namespace galtaFen.Modules
{
    public class LauncherModule : ReactContextNativeModuleBase
    {
        public LauncherModule(ReactContext reactContext)
            : base(reactContext)
        {
        }

        public override string Name
        {
            get
            {
                return "LauncherModule";
            }
        }
    }
}
