/*
 * Declares no methods of its own; it adds nothing to its context-bound base except the name it
 * reports, ExportCsvDialog.
 */
using ReactNative.Bridge;

namespace galtaFen.Modules
{
    public class ExportCsvDialog : ReactContextNativeModuleBase
    {
        public ExportCsvDialog(ReactContext reactContext)
            : base(reactContext)
        {
        }

        public override string Name
        {
            get
            {
                return "ExportCsvDialog";
            }
        }
    }
}
