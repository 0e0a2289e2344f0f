// Stand-in for the game engine's Transform and RectTransform; not the engine's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_Children = new List<Transform>();
        Transform _parent;
        Vector3 _localPosition, _localScale = Vector3.one;
        Quaternion _localRotation = Quaternion.identity;

        internal Transform() { }

        internal void CopyLocalFrom(Transform src)
        {
            _localPosition = src._localPosition; _localRotation = src._localRotation; _localScale = src._localScale;
            if (this is RectTransform r && src is RectTransform s) r.CopyRectFrom(s);
        }
        internal RectTransform BecomeRect()
        {
            var r = new RectTransform { m_GameObject = m_GameObject };
            r._localPosition = _localPosition; r._localRotation = _localRotation; r._localScale = _localScale;
            r._parent = _parent;
            if (_parent != null) _parent.m_Children[_parent.m_Children.IndexOf(this)] = r;
            foreach (Transform c in m_Children) { c._parent = r; r.m_Children.Add(c); }
            m_Children.Clear(); _parent = null;
            int i = m_GameObject.m_Components.IndexOf(this);
            m_GameObject.m_Components[i] = r;
            Lifecycle.Forget(this);
            return r;
        }
        internal void AttachTo(Transform parent) { _parent = parent; parent.m_Children.Add(this); }
        internal void DetachFromParent() { _parent?.m_Children.Remove(this); _parent = null; }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        /// <summary>
        /// Scales are multiplied componentwise and parent rotation is ignored; Unity's lossyScale
        /// is taken from the whole world matrix, so rotation affects it.
        /// </summary>
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Matrix4x4 localToWorldMatrix => _parent == null ? Matrix4x4.TRS(_localPosition, _localRotation, _localScale) : _parent.localToWorldMatrix * Matrix4x4.TRS(_localPosition, _localRotation, _localScale);

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = _localRotation * Vector3.Scale(_localScale, p) + _localPosition;
            return _parent == null ? v : _parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = _parent == null ? p : _parent.InverseTransformPoint(p);
            return Divide(Quaternion.Inverse(_localRotation) * (local - _localPosition), _localScale);
        }
        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 r = _localRotation * Vector3.Scale(_localScale, v);
            return _parent == null ? r : _parent.TransformVector(r);
        }
        static Vector3 Divide(Vector3 a, Vector3 s) => new Vector3(s.x == 0 ? 0 : a.x / s.x, s.y == 0 ? 0 : a.y / s.y, s.z == 0 ? 0 : a.z / s.z);

        public void Rotate(float x, float y, float z) => _localRotation = _localRotation * Quaternion.Euler(x, y, z);

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || (p != null && p.IsChildOf(this))) return;
            bool was = gameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            GameObject oldRoot = root.gameObject;
            DetachFromParent();
            if (p != null) AttachTo(p);
            else if (oldRoot != gameObject) { gameObject.m_Scene = oldRoot.m_Scene; gameObject.m_DontDestroy = oldRoot.m_DontDestroy; }
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                _localScale = _parent == null ? scale : Divide(scale, _parent.lossyScale);
            }
            if (was != gameObject.activeInHierarchy) Lifecycle.RefreshTree(gameObject);
        }
        /// <summary>
        /// A root transform always gives 0 here; in Unity it gives the object's position among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.m_Children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // A root transform is left where it is; Unity reorders it among the scene's root
            // objects.
            if (_parent == null) return;
            List<Transform> list = _parent.m_Children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }
        // Finds a child by name, or by a path of names separated by '/'.
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                if (part == "..") { t = t._parent; if (t == null) return null; continue; }
                Transform next = null;
                foreach (Transform c in t.m_Children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }


    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f), _sizeDelta = new Vector2(100f, 100f);

        internal RectTransform() { }
        internal void CopyRectFrom(RectTransform s) { _anchorMin = s._anchorMin; _anchorMax = s._anchorMax; _pivot = s._pivot; _sizeDelta = s._sizeDelta; }

        Rect ParentRect
        {
            get
            {
                if (parent is RectTransform p) return p.rect;
                return Rect.zero;
            }
        }
        Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 a = _anchorMin + Vector2.Scale(_anchorMax - _anchorMin, _pivot);
                return pr.min + Vector2.Scale(pr.size, a);
            }
        }
        public Vector2 anchorMin { get => _anchorMin; set { Vector2 ap = anchoredPosition; _anchorMin = value; anchoredPosition = ap; } }
        public Vector2 anchorMax { get => _anchorMax; set { Vector2 ap = anchoredPosition; _anchorMax = value; anchoredPosition = ap; } }
        public Vector2 pivot { get => _pivot; set { Vector2 ap = anchoredPosition; _pivot = value; anchoredPosition = ap; } }
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }
        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorReference;
            set { Vector2 p = AnchorReference + value; localPosition = new Vector3(p.x, p.y, localPosition.z); }
        }
        public Vector3 anchoredPosition3D
        {
            get { Vector2 a = anchoredPosition; return new Vector3(a.x, a.y, localPosition.z); }
            set { anchoredPosition = value; localPosition = new Vector3(localPosition.x, localPosition.y, value.z); }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set
            {
                Vector2 d = value - offsetMin;
                Vector2 ap = anchoredPosition;
                _sizeDelta -= d;
                anchoredPosition = ap + Vector2.Scale(d, Vector2.one - _pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set
            {
                Vector2 d = value - offsetMax;
                Vector2 ap = anchoredPosition;
                _sizeDelta += d;
                anchoredPosition = ap + Vector2.Scale(d, _pivot);
            }
        }
        public Rect rect
        {
            get
            {
                Vector2 size;
                if (!(parent is RectTransform) && GetComponent<Canvas>() is Canvas c && c != null && c.renderMode != RenderMode.WorldSpace)
                    size = new Vector2(Screen.width, Screen.height);
                else size = Vector2.Scale(ParentRect.size, _anchorMax - _anchorMin) + _sizeDelta;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 s = _sizeDelta;
            s[i] = size - ParentRect.size[i] * (_anchorMax[i] - _anchorMin[i]);
            _sizeDelta = s;
        }
        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
}
