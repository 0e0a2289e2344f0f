// Stand-in for the game engine's UnityEngine.Events (UnityEvent, UnityAction); not the engine's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    // Listeners are kept in two lists: "persistent" ones (those a scene or prefab was built with, which survive
    // Instantiate) and runtime ones added with AddListener. Invoke runs the persistent ones first.
    [Serializable]
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> m_Persistent = new List<Delegate>();
        internal readonly List<Delegate> m_Runtime = new List<Delegate>();

        public int GetPersistentEventCount() => m_Persistent.Count;
        public string GetPersistentMethodName(int index) => m_Persistent[index].Method.Name;
        public Object GetPersistentTarget(int index) => m_Persistent[index].Target as Object;
        public void RemoveAllListeners() => m_Runtime.Clear();

        // Stand-in helper (for the game stand-in and tests): registers a listener as a persistent call, the way a
        // scene or prefab wires an event. The delegate's method name is what GetPersistentMethodName reports.
        public void AddPersistentListener(Delegate call) { if (call != null) m_Persistent.Add(call); }

        internal void Add(Delegate call) { if (call != null) m_Runtime.Add(call); }
        internal void Remove(Delegate call) { int i = m_Runtime.LastIndexOf(call); if (i >= 0) m_Runtime.RemoveAt(i); }
        internal Delegate[] Calls()
        {
            var all = new Delegate[m_Persistent.Count + m_Runtime.Count];
            m_Persistent.CopyTo(all, 0); m_Runtime.CopyTo(all, m_Persistent.Count);
            return all;
        }
        // A copy as Instantiate makes it: persistent calls are kept, runtime listeners are not; a call on an object
        // of the copied hierarchy (in `map`) calls that object's copy.
        internal T CopyPersistent<T>(Dictionary<Object, Object> map = null) where T : UnityEventBase
        {
            var copy = (T)Activator.CreateInstance(GetType(), true);
            foreach (Delegate d in m_Persistent)
                copy.m_Persistent.Add(map != null && d.Target is Object o && map.TryGetValue(o, out Object n) ? Delegate.CreateDelegate(d.GetType(), n, d.Method) : d);
            return copy;
        }
        public override string ToString() => base.ToString() + " " + GetType().FullName;
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (Delegate d in Calls()) if (d is UnityAction a) a(); else d.DynamicInvoke(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (Delegate d in Calls()) Call(d, arg0); }
        static void Call(Delegate d, T0 arg0)
        {
            if (d is UnityAction<T0> a) a(arg0); else if (d is UnityAction u) u(); else d.DynamicInvoke(arg0);
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (Delegate d in Calls()) if (d is UnityAction<T0, T1> a) a(arg0, arg1); else d.DynamicInvoke(arg0, arg1); }
    }
}
