/*
 * Declares no methods of its own; it adds nothing to its context-bound base except the name it
 * reports, TSServiceModule.
 */
using ReactNative.Bridge;

namespace galtaFen.Modules
{
    public class TSServiceModule : ReactContextNativeModuleBase
    {
        public TSServiceModule(ReactContext reactContext)
            : base(reactContext)
        {
        }

        public override string Name
        {
            get
            {
                return "TSServiceModule";
            }
        }
    }
}
