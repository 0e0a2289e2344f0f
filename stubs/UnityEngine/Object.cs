// Stand-in for the game engine's UnityEngine.Object and ScriptableObject; not the engine's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int s_nextId;
        int _id = System.Threading.Interlocked.Increment(ref s_nextId);
        internal bool m_Destroyed, m_Dying;
        string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_Destroyed, bNull = b is null || b.m_Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o.m_Destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_Destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        // Copies: a GameObject is cloned with its children and components; a component clones its GameObject.
        public static T Instantiate<T>(T original) where T : Object => (T)Lifecycle.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Lifecycle.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Lifecycle.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Lifecycle.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Lifecycle.Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Lifecycle.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Lifecycle.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Lifecycle.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Lifecycle.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Lifecycle.Clone(original, parent, true, position, rotation);

        // Destroy acts at once (OnDisable, OnDestroy, then the object compares equal to null); with a delay it acts when that much game time has passed.
        public static void Destroy(Object obj) => Lifecycle.Destroy(obj);
        public static void Destroy(Object obj, float t) { if (t <= 0f) Lifecycle.Destroy(obj); else Lifecycle.DestroyLater(obj, t); }
        public static void DestroyImmediate(Object obj) => Lifecycle.Destroy(obj);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored in this stub and everything is destroyed
        /// alike, whereas Unity refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Lifecycle.Destroy(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // This stub quietly marks the root of whatever object is passed, whereas Unity only
            // honours root GameObjects and warns for a child.
            if (go != null) go.transform.root.gameObject.m_DontDestroy = true;
        }

        public static T FindObjectOfType<T>() where T : Object => (T)Lifecycle.Find(typeof(T), false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)Lifecycle.Find(typeof(T), includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Lifecycle.Find(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Lifecycle.Find(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object FindObjectOfType(Type type) => Lifecycle.Find(type, false).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => Lifecycle.Find(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Lifecycle.Find(type, includeInactive).ToArray();

        public Object() { Lifecycle.Register(this); }
        internal virtual Object CloneShallow() => (Object)MemberwiseClone();
        internal virtual void OnCloned(Object original) { }
        internal void ResetIdentity()
        {
            _id = System.Threading.Interlocked.Increment(ref s_nextId);
            m_Destroyed = false; m_Dying = false; Lifecycle.Register(this);
        }
    }

    public class ScriptableObject : Object
    {
        protected ScriptableObject() { }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.SendMessage(so, "Awake"); Lifecycle.SendMessage(so, "OnEnable");
            return so;
        }
    }
}
