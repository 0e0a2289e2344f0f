// Stand-in for the game engine's Animator, animation clips and controllers (parameters and state kept, nothing animated on screen); not the engine's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }

    public class Motion : Object { }

    // Stand-in note: a clip has no curves here; its length and frame rate are set directly.
    public sealed class AnimationClip : Motion
    {
        public AnimationClip() { }
        public float length { get; set; } = 1f;
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public bool isLooping { get; set; } = true;
        public bool legacy { get; set; }
        public bool empty => false;
    }

    // Stand-in note: the clips are given directly (the engine builds them from a controller asset).
    public class RuntimeAnimatorController : Object
    {
        public RuntimeAnimatorController() { }
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; animationClips = controller?.animationClips ?? new AnimationClip[0]; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int m_FullPath, m_Short;
        internal float m_Time, m_Length, m_Speed;
        internal bool m_Loop;
        public int fullPathHash => m_FullPath;
        public int shortNameHash => m_Short;
        public int nameHash => m_FullPath;
        public float normalizedTime => m_Time;
        public float length => m_Length;
        public float speed => m_Speed;
        public float speedMultiplier => 1f;
        public bool loop => m_Loop;
        public int tagHash => 0;
        public bool IsName(string name) => Animator.StringToHash(name) == m_FullPath || Animator.StringToHash(name) == m_Short;
        public bool IsTag(string tag) => false;
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip m_Clip;
        public AnimationClip clip => m_Clip;
        public float weight => 1f;
    }

    public sealed class Animator : Behaviour
    {
        sealed class Param { public AnimatorControllerParameterType Type; public float F; public int I; public bool B; }
        readonly Dictionary<int, (string name, Param p)> _params = new Dictionary<int, (string, Param)>();
        readonly HashSet<int> _played = new HashSet<int>();
        RuntimeAnimatorController _controller;
        AnimatorStateInfo[] _layers = new AnimatorStateInfo[1];
        AnimationClip[] _layerClips = new AnimationClip[1];
        public Animator() { }

        // Same hashing for a name everywhere in this stand-in (FNV-1a of the UTF-16 text).
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set { _controller = value; _layers = new AnimatorStateInfo[1]; _layerClips = new AnimationClip[1]; _played.Clear(); }
        }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool isInitialized => _controller != null;
        public bool hasBoundPlayables => _controller != null;
        public int layerCount => _layers.Length;
        public AnimatorControllerParameter[] parameters => _params.Values.Select(v => new AnimatorControllerParameter
        { name = v.name, type = v.p.Type, defaultFloat = v.p.F, defaultInt = v.p.I, defaultBool = v.p.B }).ToArray();
        public int parameterCount => _params.Count;

        Param Get(string name, AnimatorControllerParameterType type)
        {
            int h = StringToHash(name);
            if (!_params.TryGetValue(h, out var e)) _params[h] = e = (name, new Param { Type = type });
            return e.p;
        }
        Param Find(int hash) => _params.TryGetValue(hash, out var e) ? e.p : null;
        public void SetBool(string name, bool value) => Get(name, AnimatorControllerParameterType.Bool).B = value;
        public void SetBool(int id, bool value) { Param p = Find(id); if (p != null) p.B = value; }
        public bool GetBool(string name) => Find(StringToHash(name))?.B ?? false;
        public bool GetBool(int id) => Find(id)?.B ?? false;
        public void SetInteger(string name, int value) => Get(name, AnimatorControllerParameterType.Int).I = value;
        public void SetInteger(int id, int value) { Param p = Find(id); if (p != null) p.I = value; }
        public int GetInteger(string name) => Find(StringToHash(name))?.I ?? 0;
        public int GetInteger(int id) => Find(id)?.I ?? 0;
        public void SetFloat(string name, float value) => Get(name, AnimatorControllerParameterType.Float).F = value;
        public void SetFloat(int id, float value) { Param p = Find(id); if (p != null) p.F = value; }
        public float GetFloat(string name) => Find(StringToHash(name))?.F ?? 0f;
        public float GetFloat(int id) => Find(id)?.F ?? 0f;
        public void SetTrigger(string name) => Get(name, AnimatorControllerParameterType.Trigger).B = true;
        public void SetTrigger(int id) { Param p = Find(id); if (p != null) p.B = true; }
        public void ResetTrigger(string name) => Get(name, AnimatorControllerParameterType.Trigger).B = false;
        public void ResetTrigger(int id) { Param p = Find(id); if (p != null) p.B = false; }
        public bool IsParameterControlledByCurve(string name) => false;

        public int GetLayerIndex(string layerName) => layerName == "Base Layer" ? 0 : -1;
        public string GetLayerName(int layerIndex) => layerIndex == 0 ? "Base Layer" : "";
        public float GetLayerWeight(int layerIndex) => 1f;
        public void SetLayerWeight(int layerIndex, float weight) { }

        AnimationClip ClipFor(string fullPath)
        {
            string shortName = fullPath.Contains('.') ? fullPath.Substring(fullPath.LastIndexOf('.') + 1) : fullPath;
            return _controller?.animationClips?.FirstOrDefault(c => c != null && (c.name == shortName || c.name == fullPath));
        }
        // A state is known once played, or when the controller has a clip named like it.
        public bool HasState(int layerIndex, int stateID)
        {
            if (_played.Contains(stateID)) return true;
            foreach (AnimationClip c in _controller?.animationClips ?? new AnimationClip[0])
                if (c != null && (StringToHash(c.name) == stateID || StringToHash("Base Layer." + c.name) == stateID)) return true;
            return false;
        }
        public void Play(string stateName) => Play(stateName, -1, float.NegativeInfinity);
        public void Play(string stateName, int layer) => Play(stateName, layer, float.NegativeInfinity);
        public void Play(string stateName, int layer, float normalizedTime)
        {
            string full = stateName.Contains('.') ? stateName : "Base Layer." + stateName;
            AnimationClip clip = ClipFor(full);
            int l = Math.Max(0, layer);
            int hash = StringToHash(full);
            _played.Add(hash); _played.Add(StringToHash(stateName));
            float start = float.IsNegativeInfinity(normalizedTime) ? (_layers[l].m_FullPath == hash ? _layers[l].m_Time : 0f) : normalizedTime;
            _layers[l] = new AnimatorStateInfo { m_FullPath = hash, m_Short = StringToHash(full.Substring(full.LastIndexOf('.') + 1)), m_Time = start, m_Length = clip?.length ?? 1f, m_Speed = 1f, m_Loop = clip?.isLooping ?? true };
            _layerClips[l] = clip;
        }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            int l = Math.Max(0, layer);
            _played.Add(stateNameHash);
            float start = float.IsNegativeInfinity(normalizedTime) ? (_layers[l].m_FullPath == stateNameHash ? _layers[l].m_Time : 0f) : normalizedTime;
            _layers[l] = new AnimatorStateInfo { m_FullPath = stateNameHash, m_Short = stateNameHash, m_Time = start, m_Length = _layers[l].m_FullPath == stateNameHash ? _layers[l].m_Length : 1f, m_Speed = 1f, m_Loop = true };
        }
        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = 0f) { Play(stateName, layer, 0f); Update(fixedTime); }
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f) => Play(stateName, layer, normalizedTimeOffset);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Play(stateName, layer, 0f);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => layerIndex >= 0 && layerIndex < _layers.Length ? _layers[layerIndex] : default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) =>
            layerIndex >= 0 && layerIndex < _layerClips.Length && _layerClips[layerIndex] != null ? new[] { new AnimatorClipInfo { m_Clip = _layerClips[layerIndex] } } : new AnimatorClipInfo[0];
        // Advances the current states by deltaTime seconds at this animator's speed (the frame step calls it with Time.deltaTime).
        public void Update(float deltaTime)
        {
            for (int l = 0; l < _layers.Length; l++)
            {
                if (_layers[l].m_FullPath == 0) continue;
                float len = _layers[l].m_Length > 0f ? _layers[l].m_Length : 1f;
                _layers[l].m_Time += deltaTime * speed / len;
            }
        }
        public void Rebind() { _layers = new AnimatorStateInfo[1]; _layerClips = new AnimationClip[1]; }
        public void WriteDefaultValues() { }
        internal static void StepAll(float dt)
        {
            foreach (Animator a in Lifecycle.Find(typeof(Animator), false).Cast<Animator>()) if (a.isActiveAndEnabled) a.Update(dt);
        }
    }
}
