// Stand-in for the game engine's UnityEngine.UI.Image; not the engine's code.
namespace UnityEngine.UI
{
    // Holds its sprite, override sprite and drawing settings; SetNativeSize sizes the rectangle to the sprite.
    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }

        Sprite m_Sprite, m_OverrideSprite;
        Type m_Type = Type.Simple;
        float m_FillAmount = 1f, m_PixelsPerUnitMultiplier = 1f;

        protected Image() { }

        public Sprite sprite { get => m_Sprite; set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); } }
        public Sprite overrideSprite { get => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; set { if (m_OverrideSprite == value) return; m_OverrideSprite = value; SetAllDirty(); } }
        public Type type { get => m_Type; set { if (m_Type == value) return; m_Type = value; SetVerticesDirty(); } }
        /// <summary>
        /// These three are plain properties in this stub, so setting one marks nothing dirty; in
        /// Unity their setters call SetVerticesDirty, and the fillMethod setter also resets the
        /// fill origin.
        /// </summary>
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set { m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); SetVerticesDirty(); } }
        public bool hasBorder => overrideSprite != null && overrideSprite.border.sqrMagnitude > 0f;

        public override void SetNativeSize()
        {
            Sprite s = overrideSprite;
            RectTransform rt = rectTransform;
            if (s == null || rt == null) return;
            // Sprite pixels per canvas unit: the sprite's pixels per unit over the canvas's reference value.
            Canvas c = canvas;
            float ppu = s.pixelsPerUnit / (c != null ? c.referencePixelsPerUnit : 100f) * m_PixelsPerUnitMultiplier;
            if (ppu <= 0f) ppu = 1f;
            rt.anchorMax = rt.anchorMin;
            rt.sizeDelta = new Vector2(s.rect.width / ppu, s.rect.height / ppu);
            SetAllDirty();
        }
    }
}
