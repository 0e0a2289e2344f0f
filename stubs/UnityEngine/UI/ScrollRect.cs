// Stand-in for the game engine's UnityEngine.UI.ScrollRect; not the engine's code.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    // Holds its content and viewport. The normalized positions are worked out from the content's offset inside the
    // viewport (1 = top/left edge shown, 0 = bottom/right), and setting one moves the content.
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        protected ScrollRect() { }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>
        /// The velocity is only stored: nothing moves the content or applies inertia, elasticity or
        /// clamping, as Unity's ScrollRect does each frame.
        /// </summary>
        public Vector2 velocity { get; set; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        RectTransform ViewRect => viewport != null ? viewport : transform as RectTransform;

        public void StopMovement() => velocity = Vector2.zero;

        // The content's vertical range beyond the view, and how far its top has been pushed up past the view's top.
        bool Range(int axis, out float hidden, out float offset)
        {
            hidden = offset = 0f;
            RectTransform view = ViewRect;
            if (content == null || view == null) return false;
            Vector3[] c = new Vector3[4], v = new Vector3[4];
            content.GetWorldCorners(c);
            view.GetWorldCorners(v);
            if (axis == 1) { hidden = (c[1].y - c[0].y) - (v[1].y - v[0].y); offset = c[1].y - v[1].y; }
            else { hidden = (c[3].x - c[0].x) - (v[3].x - v[0].x); offset = v[0].x - c[0].x; }
            return true;
        }

        public float verticalNormalizedPosition
        {
            get
            {
                if (!Range(1, out float hidden, out float offset)) return 0f;
                if (hidden <= 0f) return offset > 0f ? 0f : 1f;
                return 1f - offset / hidden;
            }
            set => SetNormalized(1, value);
        }
        public float horizontalNormalizedPosition
        {
            get
            {
                if (!Range(0, out float hidden, out float offset)) return 0f;
                if (hidden <= 0f) return offset > 0f ? 1f : 0f;
                return offset / hidden;
            }
            set => SetNormalized(0, value);
        }
        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalized(0, value.x); SetNormalized(1, value.y); }
        }

        void SetNormalized(int axis, float value)
        {
            if (!Range(axis, out float hidden, out float offset)) return;
            if (hidden < 0f) hidden = 0f;
            float wanted = axis == 1 ? (1f - value) * hidden : value * hidden;
            float shift = axis == 1 ? wanted - offset : -(wanted - offset);
            if (Mathf.Abs(shift) < 0.0001f) return;
            Vector3 world = content.position;
            if (axis == 1) world.y += shift; else world.x += shift;
            content.position = world;
            // The event fires at once from the setter; Unity raises onValueChanged from LateUpdate
            // when the content's position or bounds changed since the last frame.
            m_OnValueChanged?.Invoke(normalizedPosition);
        }
    }
}
