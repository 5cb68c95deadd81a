// Plain stand-in for the React Native for Windows host (WPF; it does not run here): the page
// settings the host reads. No script engine: the bundle is not loaded.
using ReactNative.Bridge;
using System.Collections.Generic;

namespace ReactNative
{
    public abstract class ReactPage
    {
        public abstract string MainComponentName { get; }
        public abstract string JavaScriptMainModuleName { get; }
        public abstract string JavaScriptBundleFile { get; }
        public abstract List<IReactPackage> Packages { get; }
        public abstract bool UseDeveloperSupport { get; }
    }
}
