// Stand-in for the game's item database (PSS.Database); not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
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

        private void Awake() { _instance = this; }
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
                if (!registered.TryGetValue(id, out ScriptableObject data) || !(data is T)) { onFailed?.Invoke(); return; }
                bucket[id] = found = data;
            }
            onLoaded?.Invoke((T)found);
        }

        // The definition if registered, without loading it into the cache.
        internal static T Peek<T>(int id) where T : class => registered.TryGetValue(id, out ScriptableObject data) ? data as T : null;
    }
}
