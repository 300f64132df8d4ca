/*
 * Keeps one provider instance per type in a dictionary, guarded by a single lock. Initialize
 * clears it, fills it from a fixed list of class names resolved by reflection, and then waits for
 * the WMI service. CollectData runs InitProvider on each provider that needs it and hands each
 * one's collection to the thread pool. WaitForLoadFinished and AreAllProvidersLoaded let callers
 * block on or check the outcome. Each pass iterates a copied list from DataProviders, so providers
 * can still be added while it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Obrotro.Health.Utilities;

namespace Obrotro.Health.DataProviders
{
    public class DataProviderManager
    {
        /// <summary>
        /// Joined with a short class name from mListOfProviders to form the full name given to
        /// Type.GetType.
        /// </summary>
        public const string Providers_NameSpace = "Obrotro.Health.DataProviders";
        private readonly object mSyncLock = new object();
        private string mMachineName = System.Environment.MachineName;

        public string MachineName
        {
            get
            {
                return mMachineName;
            }
            set 
            {
                mMachineName = value;
                Obrotro.Health.Utilities.Logger.TraceMsgNoSrc("VDA machine name set to: {0}", mMachineName);
            }
        }

        /// <summary>
        /// Holds at most one provider per concrete type; adding a second instance of the same type
        /// replaces the first.
        /// </summary>
        private Dictionary<Type, object> mProviders = new Dictionary<Type, object>();
        /// <summary>
        /// Holds short names only. Type.GetType searches the calling assembly and the core library
        /// for these names once the namespace is prefixed.
        /// </summary>
        private List<string> mListOfProviders = new List<string>() 
        {
            typeof(VDADataProvider).Name,
            typeof(SessionDataProvider).Name,
            typeof(ClientDataProvider).Name,
            typeof(SystemInfoDataProvider).Name
        };

        public DataProviderManager()
        {
        }

        public void Initialize()
        {
            // Remove all providers
            lock (mSyncLock)
            {
                // Add the required providers
                mProviders.Clear();
                // The AddProvider calls inside take mSyncLock again, which Monitor allows for the
                // thread that already holds it. The Clear just above makes AddAllProviders' empty
                // check pass.
                AddAllProviders();

                // Hang on while we wait for WMI to load
                for (short nLoop = 0; !MachineUtils.IsServiceRunning("Winmgmt") && nLoop < 5; ++nLoop)
                {
                    // Polls once a second while Winmgmt is not running, for at most five tries, so
                    // this adds roughly five seconds at worst. The lock stays held the whole time.
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        public void AddAllProviders()
        {
            // If any provider is already registered, this returns and keeps the existing
            // instances; Initialize clears first to force a rebuild.
            if (mProviders.Count != 0)
            {
                return;
            }
            foreach (string strProvider in mListOfProviders)
            {
                Type providerType = Type.GetType(string.Format("{0}.{1}", Providers_NameSpace, strProvider));
                // A name that does not resolve is skipped. A resolved type that is not a
                // BaseDataProvider makes the cast throw.
                if (providerType != null)
                {
                    BaseDataProvider Provider = (BaseDataProvider)Activator.CreateInstance(providerType, null);
                    if (Provider != null)
                    {
                        AddProvider(Provider);
                    }
                }
            }
        }

        public void AddProvider<T>()
        {
            Type DataProviderType = typeof(T);
            // Created even when T is not a BaseDataProvider; such an instance is dropped.
            object provider = Activator.CreateInstance(DataProviderType, null);
            if (provider is BaseDataProvider)
            {
                lock (mSyncLock)
                {
                    mProviders[DataProviderType] = provider;
                }
            }
        }

        public void AddProvider(BaseDataProvider provider)
        {
            if (provider == null)
            {
                return;
            }
            lock (mSyncLock)
            {
                // Keyed by the runtime type, so a lookup must use the concrete class, not a base
                // type.
                mProviders[provider.GetType()] = provider;
            }
        }

        public T GetProvider<T>()
        {
            // Returns null when no provider of exactly type T is registered.
            return (T)GetProvider(typeof(T));
        }

        public object GetProvider(Type type)
        {
            object provider = null;
            if (type != null)
            {
                mProviders.TryGetValue(type, out provider);
            }
            return provider;
        }

        public List<BaseDataProvider> DataProviders
        {
            get
            {
                // Copied under the lock on every access, so callers can iterate without holding
                // it.
                List<BaseDataProvider> providers = new List<BaseDataProvider>();
                lock (mSyncLock)
                {
                    foreach (object obj in mProviders.Values)
                    {
                        providers.Add((BaseDataProvider)obj);
                    }
                }
                return providers;
            }
        }

        /// <summary>
        /// With bReset true, every provider is re-initialised and re-collected; with false, only
        /// providers not yet Loaded are touched.
        /// </summary>
        public void CollectData(bool bReset = false)
        {
            foreach (BaseDataProvider provider in DataProviders)
            {
                if (provider != null)
                {
                    if (bReset || !provider.Loaded)
                    {
                        provider.InitProvider();
                    }
                }
            }
            // Runs a second pass with the same test, so every InitProvider call finishes before
            // any collection is queued. The method then returns without waiting.
            foreach (BaseDataProvider provider in DataProviders)
            {
                if (provider != null)
                {
                    if (bReset || !provider.Loaded)
                    {
                        System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(CollectProvider), provider);
                    }
                }
            }
        }

        private void CollectProvider(object state)
        {
            BaseDataProvider provider = state as BaseDataProvider;
            if (provider == null)
            {
                return;
            }
            try
            {
                provider.CollectData();
            }
            catch (Exception ex)
            {
                // Logged rather than rethrown, because an unhandled exception on a thread pool
                // thread ends the process.
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, string.Format("Failed to collect provider {0}", provider.Name), ex, true, false);
            }
        }

        public void WaitForLoadFinished()
        {
            WaitForLoadFinished(100000);
        }

        public void WaitForLoadFinished(int timeOut)
        {
            System.Threading.Thread thread = new System.Threading.Thread(WaitForProvider)
            {
                Name = "Wait for Provide load thread",
                IsBackground = true
            };
            thread.Start(timeOut);
            // The caller waits at most timeOut ms. The worker gives each provider the full timeOut
            // in turn, so three slow providers could take 3 × timeOut. Join still returns after
            // timeOut, and the background thread does not keep the process alive.
            thread.Join(timeOut);
        }

        private void WaitForProvider(object state)
        {
            // Thread.Start boxes the int, which unboxes here to int?; any other state gives null
            // and the method returns.
            int? timeOut = state as int?;
            if (!timeOut.HasValue)
            {
                return;
            }

            try
            {
                foreach (BaseDataProvider provider in DataProviders)
                {
                    if (provider != null)
                    {
                        provider.WaitForLoadFinished(timeOut.Value);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, "Failure while waiting for load finish of data providers", e, true, false);
            }
        }

        public bool AreAllProvidersLoaded()
        {
            // Returns false at the first null or unloaded provider. An empty registry returns
            // true.
            foreach (BaseDataProvider provider in DataProviders)
            {
                if (provider == null || !provider.Loaded)
                {
                    if (provider != null)
                    {
                        Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "Provider {0} not loaded!", provider.Name);
                    }
                    return false;
                }
            }
            return true;
        }
    }
}
