// Stand-in for the game engine's UnityEngine.EventSystems.UIBehaviour; not the engine's code.
namespace UnityEngine.EventSystems
{
    // Base of the UI components: the engine's messages are protected virtual here so that subclasses override them.
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected UIBehaviour() { }
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
        public bool IsDestroyed() => this == null;
    }
}
