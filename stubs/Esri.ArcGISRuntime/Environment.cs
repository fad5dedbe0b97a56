// Stand-in for ArcGIS Runtime's environment, resources and internal helpers.
using System;
using System.Collections.Generic;

namespace Esri.ArcGISRuntime
{
    public static class ArcGISRuntimeEnvironment
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>The engine needs no start-up on this host beyond noting that it is in use.</summary>
        internal static void OnBeforeFirstUseOfGeneratedWrapper()
        {
            IsInitialized = true;
        }
    }
}

namespace Esri.ArcGISRuntime.Properties
{
    internal static class Resources
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>
        {
            ["Method_InternalUseOnly"] = "'{0}' is for internal use only.",
            ["SceneView_MemoryLimit_TooLow"] = "The memory limit must be at least 256 MB."
        };

        public static string GetString(string name)
        {
            return strings.TryGetValue(name, out var value) ? value : name;
        }
    }
}

namespace Esri.ArcGISRuntime.Internal
{
    /// <summary>Forwards an event to an instance it holds weakly, and detaches once that instance is gone.</summary>
    internal sealed class WeakEventListener<TInstance, TSource, TEventArgs> where TInstance : class
    {
        readonly WeakReference<TInstance> instance;

        public WeakEventListener(TInstance instance)
        {
            this.instance = new WeakReference<TInstance>(instance);
        }

        public Action<TInstance, TSource, TEventArgs> OnEventAction { get; set; }

        public Action<TInstance, WeakEventListener<TInstance, TSource, TEventArgs>> OnDetachAction { get; set; }

        public void OnEvent(TSource source, TEventArgs eventArgs)
        {
            if (instance.TryGetTarget(out var target))
                OnEventAction?.Invoke(target, source, eventArgs);
            else
                Detach();
        }

        public void Detach()
        {
            OnDetachAction?.Invoke(instance.TryGetTarget(out var target) ? target : null, this);
            OnDetachAction = null;
        }
    }
}
