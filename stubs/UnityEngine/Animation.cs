// Stand-in for the game engine's Animator, animation clips and controllers (parameters and state kept, nothing animated on screen); not the engine's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    // Stand-in note: a clip has no curves here; its length is set directly.
    public sealed class AnimationClip : Object
    {
        public AnimationClip() { }
        public float length { get; set; } = 1f;
        public bool isLooping { get; set; } = true;
    }

    // Stand-in note: the clips are given directly (the engine builds them from a controller asset).
    public class RuntimeAnimatorController : Object
    {
        public RuntimeAnimatorController() { }
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
        // Stand-in note: the names of the layers after the base layer are given directly too.
        public string[] layerNames { get; set; } = new string[0];
    }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int m_FullPath;
        internal float m_Time, m_Length;
        public int fullPathHash => m_FullPath;
        public float normalizedTime => m_Time;
        public float length => m_Length;
    }

    // Parameters are created when first set; Play sets the layer's state, and Update (also run by the frame step)
    // advances its normalized time by deltaTime * speed / clip length (1 s when the controller has no clip of that name).
    public sealed class Animator : Behaviour
    {
        sealed class Param { public AnimatorControllerParameterType Type; public float F; public int I; public bool B; }
        readonly Dictionary<int, (string name, Param p)> _params = new Dictionary<int, (string, Param)>();
        readonly HashSet<int> _played = new HashSet<int>();
        RuntimeAnimatorController _controller;
        AnimatorStateInfo _state;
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
            set { _controller = value; _state = default; _played.Clear(); }
        }
        public float speed { get; set; } = 1f;
        public AnimatorControllerParameter[] parameters => _params.Values.Select(v => new AnimatorControllerParameter
        { name = v.name, type = v.p.Type, defaultFloat = v.p.F, defaultInt = v.p.I, defaultBool = v.p.B }).ToArray();

        Param Get(string name, AnimatorControllerParameterType type)
        {
            int h = StringToHash(name);
            if (!_params.TryGetValue(h, out var e)) _params[h] = e = (name, new Param { Type = type });
            return e.p;
        }
        Param Find(int hash) => _params.TryGetValue(hash, out var e) ? e.p : null;
        public void SetBool(string name, bool value) => Get(name, AnimatorControllerParameterType.Bool).B = value;
        public bool GetBool(string name) => Find(StringToHash(name))?.B ?? false;
        public void SetInteger(string name, int value) => Get(name, AnimatorControllerParameterType.Int).I = value;
        public int GetLayerIndex(string layerName)
        {
            if (layerName == "Base Layer") return 0;
            int index = Array.IndexOf(_controller?.layerNames ?? new string[0], layerName);
            return index < 0 ? -1 : index + 1;
        }

        AnimationClip ClipFor(string fullPath)
        {
            string shortName = fullPath.Substring(fullPath.LastIndexOf('.') + 1);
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
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            string full = stateName.Contains('.') ? stateName : "Base Layer." + stateName;
            int hash = StringToHash(full);
            _played.Add(hash); _played.Add(StringToHash(stateName));
            float start = float.IsNegativeInfinity(normalizedTime) ? (_state.m_FullPath == hash ? _state.m_Time : 0f) : normalizedTime;
            _state = new AnimatorStateInfo { m_FullPath = hash, m_Time = start, m_Length = ClipFor(full)?.length ?? 1f };
        }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            _played.Add(stateNameHash);
            bool same = _state.m_FullPath == stateNameHash;
            float start = float.IsNegativeInfinity(normalizedTime) ? (same ? _state.m_Time : 0f) : normalizedTime;
            _state = new AnimatorStateInfo { m_FullPath = stateNameHash, m_Time = start, m_Length = same ? _state.m_Length : 1f };
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => layerIndex == 0 ? _state : default;
        public void Update(float deltaTime)
        {
            if (_state.m_FullPath == 0) return;
            _state.m_Time += deltaTime * speed / (_state.m_Length > 0f ? _state.m_Length : 1f);
        }
        internal static void StepAll(float dt)
        {
            foreach (Animator a in Lifecycle.Find(typeof(Animator), false).Cast<Animator>()) if (a.isActiveAndEnabled) a.Update(dt);
        }
    }
}
