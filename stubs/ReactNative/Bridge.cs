// Plain stand-in for the React Native for Windows host (WPF; it does not run here): the bridge
// types the native modules are built on. The host side creates the context and awaits Promise.
using ReactNative.UIManager;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ReactNative.Bridge
{
    public interface IReactPackage
    {
        IReadOnlyList<INativeModule> CreateNativeModules(ReactContext reactContext);
        IReadOnlyList<Type> CreateJavaScriptModulesConfig();
        IReadOnlyList<IViewManager> CreateViewManagers(ReactContext reactContext);
    }

    public interface INativeModule
    {
        string Name { get; }
        void Initialize();
    }

    public interface ILifecycleEventListener
    {
        void OnSuspend();
        void OnResume();
        void OnDestroy();
    }

    public interface IPromise
    {
        void Resolve(object value);
        void Reject(Exception exception);
    }

    public class Promise : IPromise
    {
        private readonly TaskCompletionSource<object> source = new TaskCompletionSource<object>();

        public Task<object> Task => source.Task;

        public void Resolve(object value) => source.TrySetResult(value);

        public void Reject(Exception exception) => source.TrySetException(exception);
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ReactMethodAttribute : Attribute
    {
    }

    public class ReactContext
    {
        private readonly List<ILifecycleEventListener> listeners = new List<ILifecycleEventListener>();
        private readonly Dictionary<Type, object> javaScriptModules = new Dictionary<Type, object>();

        public void AddLifecycleEventListener(ILifecycleEventListener listener) => listeners.Add(listener);

        /// <summary>
        /// One instance per type, so what the host side attaches to it sees what modules send.
        /// </summary>
        public T GetJavaScriptModule<T>() where T : new()
        {
            lock (javaScriptModules)
            {
                if (!javaScriptModules.TryGetValue(typeof(T), out var module))
                    javaScriptModules[typeof(T)] = module = new T();
                return (T)module;
            }
        }

        /// <summary>
        /// The host's destroy: each lifecycle listener hears it.
        /// </summary>
        public void OnDestroy()
        {
            foreach (var listener in listeners)
                listener.OnDestroy();
        }
    }

    public abstract class ReactContextNativeModuleBase : INativeModule
    {
        protected ReactContextNativeModuleBase(ReactContext reactContext)
        {
            Context = reactContext;
        }

        public ReactContext Context { get; }

        public abstract string Name { get; }

        public virtual void Initialize()
        {
        }
    }
}
