// Stand-in for the game engine's object registry, message dispatch, frame loop and coroutine scheduler; not the engine's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        static readonly HashSet<Object> s_live = new HashSet<Object>(ReferenceEqualityComparer.Instance);
        static readonly Dictionary<Type, List<Object>> s_byType = new Dictionary<Type, List<Object>>();
        static readonly Dictionary<Type, List<Object>[]> s_matches = new Dictionary<Type, List<Object>[]>();
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> s_delayed = new List<(Object, float)>();
        static readonly List<Invocation> s_invokes = new List<Invocation>();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();
        static int s_suspend;

        sealed class Invocation { public MonoBehaviour Owner; public string Method; public float Due, Repeat; }

        // ---- registry: live objects in buckets by exact type, each in creation order ----
        internal static void Register(Object o)
        {
            if (!s_live.Add(o)) return;
            Type t = o.GetType();
            if (!s_byType.TryGetValue(t, out List<Object> bucket)) { s_byType[t] = bucket = new List<Object>(); s_matches.Clear(); }
            bucket.Add(o);
            if (o is MonoBehaviour mb) s_behaviours.Add(mb);
        }
        internal static void Forget(Object o) { o.m_Destroyed = true; Unregister(o); }
        static void Unregister(Object o)
        {
            // By reference: destroyed objects all compare equal to null, and so to each other.
            if (s_live.Remove(o) && s_byType.TryGetValue(o.GetType(), out List<Object> bucket)) bucket.RemoveAt(bucket.FindIndex(x => ReferenceEquals(x, o)));
            if (o is MonoBehaviour mb) { int i = s_behaviours.FindIndex(x => ReferenceEquals(x, mb)); if (i >= 0) s_behaviours.RemoveAt(i); }
        }
        // Every live object of the type (or derived, or implementing it), in creation order.
        static List<Object> Snapshot(Type type)
        {
            if (!s_matches.TryGetValue(type, out List<Object>[] buckets))
                s_matches[type] = buckets = s_byType.Where(p => type.IsAssignableFrom(p.Key)).Select(p => p.Value).ToArray();
            var all = new List<Object>();
            foreach (List<Object> b in buckets) all.AddRange(b);
            if (buckets.Length > 1) all.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return all;
        }
        internal static IEnumerable<GameObject> Roots() => Snapshot(typeof(GameObject)).Cast<GameObject>().Where(g => !g.m_Destroyed && g.transform.parent == null).ToArray();
        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            foreach (Object o in Snapshot(type))
            {
                if (o.m_Destroyed) continue;
                if (o is GameObject g && !includeInactive && !g.activeInHierarchy) continue;
                if (o is Component c && (c.m_GameObject == null || (!includeInactive && !c.m_GameObject.activeInHierarchy))) continue;
                yield return o;
            }
        }
        internal static IEnumerable<Object> All(Type type) => Snapshot(type).Where(o => !o.m_Destroyed).ToArray();

        // ---- messages (plain methods found by name, cached per type) ----
        static readonly HashSet<string> s_noArgs = new HashSet<string> { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnGUI", "OnDisable", "OnDestroy", "OnApplicationQuit" };
        static MethodInfo Message(Type type, string name)
        {
            if (s_messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .Where(x => x.Name == name && x.GetParameters().Length <= (s_noArgs.Contains(name) ? 0 : 1) && !x.IsGenericMethodDefinition)
                     .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
                if (m != null) break;
            }
            s_messages[(type, name)] = m;
            return m;
        }
        internal static bool HasMessage(Object target, string name) => Message(target.GetType(), name) != null;
        internal static void SendMessage(Object target, string name, object arg = null)
        {
            MethodInfo m = Message(target.GetType(), name);
            if (m == null) return;
            try { m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        // Sends a message to every active, enabled behaviour (focus changes, quitting).
        internal static void Broadcast(string name, object arg = null)
        {
            foreach (MonoBehaviour b in s_behaviours.ToArray()) if (b.isActiveAndEnabled) SendMessage(b, name, arg);
        }

        // ---- activation ----
        internal static void ComponentAdded(Component c)
        {
            if (c is Behaviour b) Refresh(b);
        }
        internal static void Refresh(Behaviour b)
        {
            if (s_suspend > 0 || b.m_Destroyed || b.m_GameObject == null) return;
            bool active = b.m_GameObject.activeInHierarchy;
            if (active && !b.m_Awoken)
            {
                b.m_Awoken = true;
                SendMessage(b, "Awake");
                if (b.m_Destroyed) return;
                active = b.m_GameObject.activeInHierarchy;
            }
            bool on = active && b.m_Enabled && !b.m_Dying;
            if (on && !b.m_On) { b.m_On = true; SendMessage(b, "OnEnable"); }
            else if (!on && b.m_On) { b.m_On = false; SendMessage(b, "OnDisable"); }
            if (!active && b is MonoBehaviour mb) StopAllCoroutines(mb);
        }
        internal static void RefreshTree(GameObject go)
        {
            if (s_suspend > 0 || go.m_Destroyed) return;
            foreach (Component c in go.m_Components.ToArray()) if (c is Behaviour b) Refresh(b);
            foreach (Transform child in go.transform.m_Children.ToArray()) RefreshTree(child.gameObject);
        }

        // ---- destruction ----
        static void Subtree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go.transform.m_Children) Subtree(child.gameObject, into);
        }
        /// <summary>
        /// Destruction here finishes before the call returns: OnDisable and OnDestroy are sent, and
        /// the object is marked destroyed and unregistered at once. Unity's Object.Destroy waits
        /// until after the current Update loop, so in Unity other code in the same frame still sees
        /// the object alive.
        /// </summary>
        internal static void Destroy(Object o)
        {
            if (o is null || o.m_Destroyed || o.m_Dying) return;
            switch (o)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t: Debug.LogWarning("Destroying the transform component is not allowed; destroy the GameObject instead."); break;
                case Component c: DestroyComponent(c); break;
                default:
                    o.m_Dying = true;
                    if (o is ScriptableObject) { SendMessage(o, "OnDisable"); SendMessage(o, "OnDestroy"); }
                    o.m_Destroyed = true; Unregister(o); break;
            }
        }
        internal static void DestroyLater(Object o, float delay) { if (o is not null) s_delayed.Add((o, Time.time + delay)); }
        static void DestroyGameObject(GameObject go)
        {
            var all = new List<GameObject>();
            Subtree(go, all);
            foreach (GameObject g in all) { g.m_Dying = true; foreach (Component c in g.m_Components) c.m_Dying = true; }
            foreach (GameObject g in all)
                foreach (Component c in g.m_Components.ToArray())
                    if (c is Behaviour b && b.m_On) { b.m_On = false; SendMessage(b, "OnDisable"); }
            foreach (GameObject g in all)
                foreach (Component c in g.m_Components.ToArray())
                    if (c is Behaviour b && b.m_Awoken) SendMessage(b, "OnDestroy");
            go.transform.DetachFromParent();
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components.ToArray()) Kill(c);
                g.m_Destroyed = true; Unregister(g);
            }
        }
        static void DestroyComponent(Component c)
        {
            c.m_Dying = true;
            if (c is Behaviour b)
            {
                if (b.m_On) { b.m_On = false; SendMessage(b, "OnDisable"); }
                if (b.m_Awoken) SendMessage(b, "OnDestroy");
            }
            c.m_GameObject?.m_Components.Remove(c);
            Kill(c);
        }
        static void Kill(Component c)
        {
            c.m_Destroyed = true;
            Unregister(c);
            if (c is MonoBehaviour mb) { StopAllCoroutines(mb); CancelInvoke(mb, null); }
        }

        // ---- copies (Instantiate) ----
        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                Object copy = original.CloneShallow();
                copy.ResetIdentity();
                if (!(copy is Texture || copy is Mesh || copy is Material))
                    for (Type t = copy.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                        foreach (FieldInfo fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (!fi.IsInitOnly && (fi.FieldType.IsArray || fi.FieldType.IsGenericType && fi.FieldType.GetGenericTypeDefinition() == typeof(List<>)))
                                fi.SetValue(copy, Remap(fi.GetValue(copy), new Dictionary<Object, Object>()));
                copy.name = original.name + "(Clone)";
                copy.OnCloned(original);
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root;
            s_suspend++;
            try
            {
                root = CloneTree(srcGo, map);
                foreach (var pair in map.ToArray()) if (pair.Value is Component c && !(c is Transform)) CopyFields(pair.Key, c, map);
                root.name = srcGo.name + "(Clone)";
                Transform t = root.transform, src = srcGo.transform;
                if (parent != null) t.SetParent(parent, false);
                if (position.HasValue) { t.position = position.Value; t.rotation = rotation ?? Quaternion.identity; }
                else if (parent == null || worldSpace) { t.position = src.position; t.rotation = src.rotation; }
            }
            finally { s_suspend--; }
            RefreshTree(root);
            return original is GameObject ? root : map[original];
        }
        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : null);
            go.layer = src.layer; go.tag = src.tag; go.hideFlags = src.hideFlags;
            go.SetActiveSilently(src.activeSelf);
            map[src] = go; map[src.transform] = go.transform;
            go.transform.CopyLocalFrom(src.transform);
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.m_GameObject = go;
                go.m_Components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform child in src.transform.m_Children)
            {
                GameObject cc = CloneTree(child.gameObject, map);
                cc.transform.AttachTo(go.transform);
            }
            return go;
        }
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] CopiedFields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] f)) return f;
            var list = new List<FieldInfo>();
            Assembly engine = typeof(Object).Assembly;
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (t == typeof(Behaviour)) { if (fi.Name == nameof(Behaviour.m_Enabled)) list.Add(fi); continue; }
                    bool engineType = t.Assembly == engine || t.Namespace?.StartsWith("UnityEngine") == true || t.Namespace == "TMPro";
                    if (fi.IsDefined(typeof(NonSerializedAttribute), false) || fi.IsInitOnly && !engineType) continue;
                    if (engineType || fi.IsPublic || fi.IsDefined(typeof(SerializeField), true)) list.Add(fi);
                }
            return s_fields[type] = list.ToArray();
        }
        static void CopyFields(Object from, Component to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo fi in CopiedFields(from.GetType()))
            {
                object v = fi.GetValue(from);
                // A public or serialized field holding a plain class instance or a Dictionary
                // falls through Remap unchanged here, so the clone shares that object with the
                // original. Unity deep-copies serializable class instances and skips types it
                // cannot serialize, such as dictionaries, which leaves the clone with its own
                // initial value.
                if (!fi.IsInitOnly || fi.FieldType.IsValueType || v is null || v is string || v is Object) { fi.SetValue(to, Remap(v, map)); continue; }
                // A read-only collection of the new component gets the original's entries; other read-only objects stay its own.
                object mine = fi.GetValue(to);
                if (mine is IList ml && !(mine is Array) && v is IList vl) { ml.Clear(); foreach (object e in vl) ml.Add(Remap(e, map)); }
                else if (mine is IDictionary md && v is IDictionary vd) { md.Clear(); foreach (DictionaryEntry e in vd) md[e.Key] = Remap(e.Value, map); }
            }
            to.OnCloned(from);
        }
        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out Object n) ? n : o;
                case Events.UnityEventBase ev: return ev.CopyPersistent<Events.UnityEventBase>(map);
                case Array a when !a.GetType().GetElementType().IsValueType:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map), i);
                    return arr;
                case Array a: return a.Clone();
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in l) nl.Add(Remap(e, map));
                    return nl;
                default: return v;
            }
        }

        // ---- frame step ----
        static int Order(Type t)
        {
            if (!s_order.TryGetValue(t, out int o))
                s_order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }
        internal static void Step(float dt)
        {
            Time.Advance(dt);
            Input.BeginFrame();
            foreach (var d in s_delayed.ToArray())
                if (Time.time >= d.at) { s_delayed.Remove(d); Destroy(d.obj); }
            MonoBehaviour[] order = s_behaviours.Where(b => !b.m_Destroyed).OrderBy(b => Order(b.GetType())).ToArray();
            foreach (MonoBehaviour b in order)
                if (!b.m_Started && b.isActiveAndEnabled) { b.m_Started = true; SendMessage(b, "Start"); }
            // FixedUpdate and the 2D physics step run exactly once per Step, using the frame's own
            // delta time. Unity runs them on a fixed timestep, zero or more times per rendered
            // frame.
            Run(order, "FixedUpdate");
            Physics2D.Simulate(Time.deltaTime);
            Physics2D.UpdateTriggers();
            Run(order, "Update");
            foreach (Invocation inv in s_invokes.ToArray())
            {
                if (inv.Owner.m_Destroyed) { s_invokes.Remove(inv); continue; }
                if (Time.time < inv.Due) continue;
                if (inv.Repeat < 0f) s_invokes.Remove(inv); else inv.Due += Math.Max(inv.Repeat, 1e-5f);
                SendMessage(inv.Owner, inv.Method);
            }
            Tick(false);
            Animator.StepAll(Time.deltaTime);
            Run(order, "LateUpdate");
            Canvas.ForceUpdateCanvases();
            MonoBehaviour[] gui = order.Where(b => HasMessage(b, "OnGUI")).ToArray();
            foreach (Event e in Event.FrameEvents())
            {
                Event.current = e;
                foreach (MonoBehaviour b in gui) if (b.isActiveAndEnabled) SendMessage(b, "OnGUI");
            }
            Event.current = null;
            Tick(true);
        }
        static void Run(MonoBehaviour[] order, string message)
        {
            foreach (MonoBehaviour b in order)
                if (b.m_Started && b.isActiveAndEnabled) SendMessage(b, message);
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var co = new Coroutine { m_Owner = owner, m_Root = routine };
            co.m_Stack.Push(routine);
            if (owner == null || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner?.name + "' is inactive!");
                co.m_Done = true; return co;
            }
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }
        static void Advance(Coroutine co)
        {
            co.m_Frame = Time.frameCount;
            while (co.m_Stack.Count > 0 && !co.m_Done)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co); return; }
                if (co.m_Done) return;
                if (!more) { co.m_Stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { co.m_Stack.Push(nested); continue; }
                if (y is Coroutine other && other.m_Done) continue;
                if (y is WaitForSeconds w) co.m_WaitUntil = Time.time + w.m_Seconds;
                co.m_Wait = y;
                return;
            }
            Finish(co);
        }
        static void Finish(Coroutine co) { co.m_Done = true; co.m_Stack.Clear(); s_coroutines.Remove(co); }
        static void Tick(bool endOfFrame)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_Done) continue;
                if (co.m_Owner == null || !co.m_Owner.gameObject.activeInHierarchy) { Finish(co); continue; }
                object w = co.m_Wait;
                // Only WaitForEndOfFrame, WaitForSeconds and Coroutine get their own timing here.
                // Any other yielded value, WaitForFixedUpdate included, resumes on the next frame
                // after Update and invokes, whereas Unity resumes WaitForFixedUpdate after the
                // physics step.
                bool ready = endOfFrame ? w is WaitForEndOfFrame
                    : w is WaitForEndOfFrame ? false
                    : w is WaitForSeconds ? Time.time >= co.m_WaitUntil
                    : w is Coroutine c ? c.m_Done
                    : co.m_Frame < Time.frameCount;
                if (ready) Advance(co);
            }
        }
        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co) { if (co != null && co.m_Owner == owner) Finish(co); }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in s_coroutines.ToArray()) if (co.m_Owner == owner && co.m_Root == routine) Finish(co);
        }
        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_coroutines.ToArray()) if (ReferenceEquals(co.m_Owner, owner)) Finish(co);
        }

        // ---- Invoke ----
        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat) =>
            s_invokes.Add(new Invocation { Owner = owner, Method = method, Due = Time.time + time, Repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour owner, string method) =>
            s_invokes.RemoveAll(i => ReferenceEquals(i.Owner, owner) && (method == null || i.Method == method));
        internal static bool IsInvoking(MonoBehaviour owner, string method) => s_invokes.Any(i => ReferenceEquals(i.Owner, owner) && i.Method == method);

        // ---- reset ----
        internal static void Reset()
        {
            foreach (GameObject root in Roots()) Destroy(root);
            foreach (Object o in Snapshot(typeof(Object))) Destroy(o);
            s_byType.Clear(); s_matches.Clear(); s_live.Clear(); s_behaviours.Clear(); s_coroutines.Clear(); s_delayed.Clear(); s_invokes.Clear();
        }
    }
}
