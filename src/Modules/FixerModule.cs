/*
 * Declares no methods of its own; it adds nothing to its context-bound base except the name it
 * reports, FixerModule.
 */
using ReactNative.Bridge;

namespace galtaFen.Modules
{
    public class FixerModule : ReactContextNativeModuleBase
    {
        public FixerModule(ReactContext reactContext)
            : base(reactContext)
        {
        }

        public override string Name
        {
            get
            {
                return "FixerModule";
            }
        }
    }
}
