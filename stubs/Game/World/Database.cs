// Stand-in for the game's item database (PSS.Database); not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using Wish;

namespace PSS
{
    // Hands out item definitions by id. What it knows is what the host or a test registers;
    // a definition is "loaded" (put in the per-type cache) on the first GetData for it.
    public class Database : MonoBehaviour
    {
        private static Database _instance;
        // Registered id -> the definition's type.
        private static Dictionary<int, Type> types = new Dictionary<int, Type>();
        // Requested type -> (id -> loaded definition).
        private static Dictionary<Type, Dictionary<int, object>> cache = new Dictionary<Type, Dictionary<int, object>>();
        private static readonly Dictionary<int, ScriptableObject> registered = new Dictionary<int, ScriptableObject>();

        public static Database Instance => _instance;

        // The definitions are also assets of the asset system, under their id as the key.
        private void Awake()
        {
            _instance = this;
            var assets = new Assets();
            Addressables.ResourceManager.ResourceProviders.Add(assets);
            Addressables.AddResourceLocator(assets);
        }
        private void OnDestroy() { if (_instance == this) _instance = null; }

        // Host/test helper: makes a definition known under its id.
        public static void Register(ItemData data) => Register(data.id, data);

        // Host/test helper: makes any database asset known under an id.
        public static void Register(int id, ScriptableObject data)
        {
            registered[id] = data;
            types[id] = data.GetType();
            foreach (Dictionary<int, object> bucket in cache.Values) bucket.Remove(id);
        }

        // Host/test helper: forgets every definition.
        public static void Clear() { registered.Clear(); types.Clear(); cache.Clear(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ValidID(int id) => types.ContainsKey(id);

        // Calls onLoaded with the definition of `id` as T, or onFailed when there is none of that kind.
        public static void GetData<T>(int id, Action<T> onLoaded, Action onFailed = null) where T : class
        {
            if (!cache.TryGetValue(typeof(T), out Dictionary<int, object> bucket)) cache[typeof(T)] = bucket = new Dictionary<int, object>();
            if (!bucket.TryGetValue(id, out object found))
            {
                if (!registered.TryGetValue(id, out ScriptableObject data) || !(data is T))
                {
                    // An id the database reports valid without a definition here loads through the asset system.
                    if (data != null || !ValidID(id)) { onFailed?.Invoke(); return; }
                    AsyncOperationHandle<T> handle = Addressables.LoadAssetAsync<T>(id.ToString());
                    handle.Completed += h =>
                    {
                        if (h.Status != AsyncOperationStatus.Succeeded || h.Result == null) { onFailed?.Invoke(); return; }
                        bucket[id] = h.Result;
                        onLoaded?.Invoke(h.Result);
                    };
                    return;
                }
                bucket[id] = found = data;
            }
            onLoaded?.Invoke((T)found);
        }

        // Locates and provides the registered definitions by their id as the key.
        private sealed class Assets : ResourceProviderBase, IResourceLocator
        {
            public string LocatorId => ProviderId;
            public IEnumerable<object> Keys { get { foreach (int id in registered.Keys) yield return id.ToString(); } }
            public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
            {
                locations = null;
                if (!int.TryParse(key as string, out int id) || !registered.TryGetValue(id, out ScriptableObject data) || (type != null && !type.IsInstanceOfType(data))) return false;
                locations = new IResourceLocation[] { new ResourceLocationBase(id.ToString(), id.ToString(), ProviderId, data.GetType()) };
                return true;
            }
            public override void Provide(ProvideHandle handle)
            {
                ScriptableObject data = int.TryParse(handle.Location.InternalId, out int id) && registered.TryGetValue(id, out ScriptableObject found) ? found : null;
                handle.Complete(data, data != null, data == null ? new KeyNotFoundException(handle.Location.InternalId) : null);
            }
        }

        // The definition if registered, without loading it into the cache.
        internal static T Peek<T>(int id) where T : class => registered.TryGetValue(id, out ScriptableObject data) ? data as T : null;
    }
}
