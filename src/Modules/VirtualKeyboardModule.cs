/*
 * Declares no methods of its own; it adds nothing to its context-bound base except the name it
 * reports, VirtualKeyboardModule.
 */
using ReactNative.Bridge;

namespace galtaFen.Modules
{
    public class VirtualKeyboardModule : ReactContextNativeModuleBase
    {
        public VirtualKeyboardModule(ReactContext reactContext)
            : base(reactContext)
        {
        }

        public override string Name
        {
            get
            {
                return "VirtualKeyboardModule";
            }
        }
    }
}
