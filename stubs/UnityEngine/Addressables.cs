// Stand-in for the game engine's Addressables and ResourceManagement packages (locators, providers, handles; loads complete at once); not the engine's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    // The state behind handles: one per load, counted by the handles that hold it.
    internal sealed class Operation
    {
        internal object Result;
        internal AsyncOperationStatus Status;
        internal Exception Error;
        internal bool Done;
        internal int RefCount = 1;
        internal IResourceLocation Location;
        internal IResourceProvider Provider;
        internal List<Operation> Dependencies = new List<Operation>();
        internal readonly List<Action> Completed = new List<Action>();
        internal void Complete(object result, bool ok, Exception error)
        {
            if (Done) return;
            Result = result; Status = ok ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed; Error = error; Done = true;
            foreach (Action a in Completed.ToArray()) { try { a(); } catch (Exception e) { Debug.LogException(e); } }
            Completed.Clear();
        }
        internal void Release()
        {
            if (RefCount <= 0) return;
            if (--RefCount > 0) return;
            if (Done && Status == AsyncOperationStatus.Succeeded) Provider?.Release(Location, Result);
            foreach (Operation d in Dependencies) d.Release();
        }
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator, IEquatable<AsyncOperationHandle<TObject>>
    {
        internal readonly Operation m_Op;
        internal AsyncOperationHandle(Operation op) { m_Op = op; }
        public bool IsValid() => m_Op != null && m_Op.RefCount > 0;
        public bool IsDone => m_Op != null && m_Op.Done;
        public TObject Result => m_Op?.Result is TObject t ? t : default;
        public AsyncOperationStatus Status => m_Op?.Status ?? AsyncOperationStatus.None;
        public Exception OperationException => m_Op?.Error;
        /// <summary>
        /// Unlike Unity, whose Task finishes only when the operation does, this stub returns an
        /// already finished task holding the current Result, even if the load is not done.
        /// </summary>
        public Task<TObject> Task => System.Threading.Tasks.Task.FromResult(Result);
        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add { var self = this; if (IsDone) value?.Invoke(self); else m_Op?.Completed.Add(() => value?.Invoke(self)); }
            // Removing a handler does nothing in this stub, so a callback added to Completed
            // stays; Unity's handle removes it.
            remove { }
        }
        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> h) => new AsyncOperationHandle(h.m_Op);
        object IEnumerator.Current => Result;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
        public bool Equals(AsyncOperationHandle<TObject> o) => ReferenceEquals(m_Op, o.m_Op);
        public override bool Equals(object o) => o is AsyncOperationHandle<TObject> h && Equals(h);
        public override int GetHashCode() => m_Op?.GetHashCode() ?? 0;
    }

    public struct AsyncOperationHandle : IEnumerator, IEquatable<AsyncOperationHandle>
    {
        internal readonly Operation m_Op;
        internal AsyncOperationHandle(Operation op) { m_Op = op; }
        public bool IsValid() => m_Op != null && m_Op.RefCount > 0;
        public bool IsDone => m_Op != null && m_Op.Done;
        public object Result => m_Op?.Result;
        public AsyncOperationStatus Status => m_Op?.Status ?? AsyncOperationStatus.None;
        public Exception OperationException => m_Op?.Error;
        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>(m_Op);
        public event Action<AsyncOperationHandle> Completed
        {
            add { var self = this; if (IsDone) value?.Invoke(self); else m_Op?.Completed.Add(() => value?.Invoke(self)); }
            // As on the typed handle, removing a Completed handler does nothing here, unlike
            // Unity, which removes it.
            remove { }
        }
        object IEnumerator.Current => Result;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
        public bool Equals(AsyncOperationHandle o) => ReferenceEquals(m_Op, o.m_Op);
        public override bool Equals(object o) => o is AsyncOperationHandle h && Equals(h);
        public override int GetHashCode() => m_Op?.GetHashCode() ?? 0;
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string ProviderId { get; }
        IList<IResourceLocation> Dependencies { get; }
        int DependencyHashCode { get; }
        bool HasDependencies { get; }
        object Data { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
        int Hash(Type resultType);
    }

    public class ResourceLocationBase : IResourceLocation
    {
        readonly string _name, _id, _provider;
        readonly Type _type;
        readonly List<IResourceLocation> _dependencies;
        public ResourceLocationBase(string name, string id, string providerId, Type t, params IResourceLocation[] dependencies)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentNullException(nameof(id));
            if (string.IsNullOrEmpty(providerId)) throw new ArgumentNullException(nameof(providerId));
            _name = name; _id = id; _provider = providerId; _type = t;
            _dependencies = new List<IResourceLocation>(dependencies ?? new IResourceLocation[0]);
        }
        public string InternalId => _id;
        public string ProviderId => _provider;
        public IList<IResourceLocation> Dependencies => _dependencies;
        public bool HasDependencies => _dependencies.Count > 0;
        public int DependencyHashCode => _dependencies.Aggregate(17, (h, d) => h * 31 + d.Hash(d.ResourceType));
        public object Data { get; set; }
        public string PrimaryKey { get => _primaryKey ?? _name; set => _primaryKey = value; }
        string _primaryKey;
        public Type ResourceType => _type;
        public int Hash(Type resultType) => HashCode.Combine(_id, _provider, resultType);
        public override string ToString() => _id;
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    [Flags] public enum ProviderBehaviourFlags { None = 0, CanProvideWithFailedDependencies = 1 }

    public interface IResourceProvider
    {
        string ProviderId { get; }
        Type GetDefaultType(IResourceLocation location);
        bool CanProvide(Type type, IResourceLocation location);
        void Provide(ProvideHandle provideHandle);
        void Release(IResourceLocation location, object asset);
        ProviderBehaviourFlags BehaviourFlags { get; }
    }

    public abstract class ResourceProviderBase : IResourceProvider
    {
        protected string m_ProviderId;
        protected ProviderBehaviourFlags m_BehaviourFlags = ProviderBehaviourFlags.None;
        protected ResourceProviderBase() { }
        public virtual string ProviderId => string.IsNullOrEmpty(m_ProviderId) ? (m_ProviderId = GetType().FullName) : m_ProviderId;
        public virtual Type GetDefaultType(IResourceLocation location) => typeof(object);
        public virtual bool CanProvide(Type t, IResourceLocation location) => GetDefaultType(location).IsAssignableFrom(t) || t.IsAssignableFrom(GetDefaultType(location));
        public abstract void Provide(ProvideHandle provideHandle);
        public virtual void Release(IResourceLocation location, object asset) { }
        public virtual bool Initialize(string id, string data) { m_ProviderId = id; return true; }
        ProviderBehaviourFlags IResourceProvider.BehaviourFlags => m_BehaviourFlags;
        public override string ToString() => ProviderId;
    }

    public struct ProvideHandle
    {
        readonly Operation _op;
        readonly Type _type;
        internal ProvideHandle(Operation op, Type type) { _op = op; _type = type; }
        public IResourceLocation Location => _op.Location;
        public Type Type => _type;
        public ResourceManager ResourceManager => AddressableAssets.Addressables.ResourceManager;
        public object GetDependency(int index) => _op.Dependencies[index].Result;
        public T GetDependency<T>(int index) => _op.Dependencies[index].Result is T t ? t : default;
        public void Complete<T>(T result, bool status, Exception exception) => _op.Complete(result, status, exception);
    }
}

namespace UnityEngine.ResourceManagement
{
    public class ResourceManager
    {
        public ResourceManager() { }
        public IList<IResourceProvider> ResourceProviders { get; } = new List<IResourceProvider>();
        public IResourceProvider GetResourceProvider(Type t, IResourceLocation location) =>
            ResourceProviders.FirstOrDefault(p => p.ProviderId == location.ProviderId && (t == null || p.CanProvide(t, location)))
            ?? ResourceProviders.FirstOrDefault(p => p.ProviderId == location.ProviderId);
        // Loads the dependencies, then asks the location's provider; a provider may complete at once or later.
        internal Operation Provide(IResourceLocation location, Type type)
        {
            var op = new Operation { Location = location };
            if (location.HasDependencies) foreach (IResourceLocation d in location.Dependencies) op.Dependencies.Add(Provide(d, d.ResourceType ?? typeof(object)));
            IResourceProvider provider = GetResourceProvider(type, location);
            op.Provider = provider;
            if (provider == null) { op.Complete(null, false, new UnknownResourceProviderException(location)); return op; }
            if (op.Dependencies.Any(d => d.Status == AsyncOperationStatus.Failed) && (provider.BehaviourFlags & ProviderBehaviourFlags.CanProvideWithFailedDependencies) == 0)
            { op.Complete(null, false, new OperationException("Dependency failed for " + location.InternalId)); return op; }
            // The provider is called at once, even while a dependency has not finished; Unity's
            // ResourceManager calls the provider only after every dependency has finished.
            try { provider.Provide(new ProvideHandle(op, type)); }
            catch (Exception e) { op.Complete(null, false, e); }
            return op;
        }
        public AsyncOperationHandle<T> ProvideResource<T>(IResourceLocation location) => new AsyncOperationHandle<T>(Provide(location, typeof(T)));
        public void Release(AsyncOperationHandle handle) => handle.m_Op?.Release();
    }

    public class OperationException : Exception { public OperationException(string message, Exception inner = null) : base(message, inner) { } }
    public class UnknownResourceProviderException : Exception
    {
        public UnknownResourceProviderException(IResourceLocation location) : base("No provider \"" + location?.ProviderId + "\" for " + location?.InternalId) { Location = location; }
        public IResourceLocation Location { get; }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        string LocatorId { get; }
        IEnumerable<object> Keys { get; }
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }

}

namespace UnityEngine.AddressableAssets
{
    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key, Type type) : base("No location for key '" + key + "' and type " + type) { Key = key; Type = type; }
        public object Key { get; }
        public Type Type { get; }
    }

    // A key that no locator knows loads a blank placeholder at once (a blank sprite for a sprite), since the game's art is absent.
    public static class Addressables
    {
        static readonly List<IResourceLocator> s_locators = new List<IResourceLocator>();
        public static ResourceManager ResourceManager { get; private set; } = new ResourceManager();
        public static IEnumerable<IResourceLocator> ResourceLocators => s_locators;
        public static void AddResourceLocator(IResourceLocator locator, string localCatalogHash = null, IResourceLocation remoteCatalogLocation = null)
        {
            if (locator == null) throw new ArgumentNullException(nameof(locator));
            // localCatalogHash and remoteCatalogLocation are ignored in this stub; Unity keeps
            // them with the locator for later catalog updates.
            s_locators.Add(locator);
        }
        internal static void Reset() { s_locators.Clear(); ResourceManager = new ResourceManager(); }

        public static IResourceLocation Locate(object key, Type type)
        {
            foreach (IResourceLocator l in s_locators.ToArray())
                if (l.Locate(key, type, out IList<IResourceLocation> found) && found != null && found.Count > 0) return found[0];
            return null;
        }
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            if (key is IResourceLocation location) return LoadAssetAsync<TObject>(location);
            if (key is AssetReference r) key = r.RuntimeKey;
            location = Locate(key, typeof(TObject));
            if (location != null) return LoadAssetAsync<TObject>(location);
            var op = new Operation();
            object placeholder = Placeholder(typeof(TObject), key?.ToString() ?? "");
            op.Complete(placeholder, placeholder != null, placeholder == null ? new InvalidKeyException(key, typeof(TObject)) : null);
            return new AsyncOperationHandle<TObject>(op);
        }
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(IResourceLocation location) => ResourceManager.ProvideResource<TObject>(location);
        internal static object Placeholder(Type type, string key)
        {
            if (type == typeof(Sprite) || type == typeof(Object)) return Sprite.Blank(key);
            if (type == typeof(Texture2D) || type == typeof(Texture)) { var t = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = key }; t.SetPixels32(new Color32[256]); return t; }
            if (type == typeof(GameObject)) { var g = new GameObject(key); g.SetActive(false); return g; }
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract) { var so = ScriptableObject.CreateInstance(type); so.name = key; return so; }
            return null;
        }
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => handle.m_Op?.Release();
        public static void Release(AsyncOperationHandle handle) => handle.m_Op?.Release();
        /// <summary>
        /// Does nothing in this stub, so releasing by the loaded object frees nothing; Unity
        /// releases the handle that loaded that object.
        /// </summary>
        public static void Release<TObject>(TObject obj) { }
    }

    [Serializable]
    public class AssetReference
    {
        [SerializeField] protected string m_AssetGUID = "";
        [SerializeField] string m_SubObjectName;
        AsyncOperationHandle _handle;
        public AssetReference() { }
        public AssetReference(string guid) { m_AssetGUID = guid ?? ""; }
        public virtual object RuntimeKey => string.IsNullOrEmpty(m_SubObjectName) ? m_AssetGUID : m_AssetGUID + "[" + m_SubObjectName + "]";
        public AsyncOperationHandle OperationHandle { get => _handle; internal set => _handle = value; }
        public bool IsDone => _handle.IsDone;
        public bool IsValid() => _handle.IsValid();
        public virtual AsyncOperationHandle<TObject> LoadAssetAsync<TObject>()
        {
            if (_handle.IsValid()) throw new InvalidOperationException("Attempting to load AssetReference that has already been loaded.");
            AsyncOperationHandle<TObject> h = Addressables.LoadAssetAsync<TObject>(RuntimeKey);
            _handle = h;
            return h;
        }
        public override string ToString() => "[" + m_AssetGUID + "]";
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
        public virtual AsyncOperationHandle<TObject> LoadAssetAsync() => LoadAssetAsync<TObject>();
    }

    [Serializable] public class AssetReferenceSprite : AssetReferenceT<Sprite> { public AssetReferenceSprite(string guid) : base(guid) { } }
}
