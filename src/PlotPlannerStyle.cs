/*
 * Supplies the look of planner markers: a lazily built see-through copy of the game's selection
 * material, a marker scale, and the tint rule for corners and border tiles.
 */
using System;
using UnityEngine;
using Wish;

namespace MelveLin
{
    internal sealed class PlotPlannerStyle : IDisposable
    {
        /// <summary>
        /// Scale handed to every NativePlotBorder the runtime creates.
        /// </summary>
        internal const float MarkerScale = .72f;
        private Material _material;
        internal Material Material
        {
            get
            {
                if (_material != null) return _material;
                Prefabs prefabs = Wish.SingletonBehaviour<Prefabs>.Instance;
                SpriteRenderer source = prefabs != null && prefabs.Selection != null ? prefabs.Selection.GetComponent<SpriteRenderer>() : null;
                Material nativeMaterial = source != null ? source.sharedMaterial : null;
                // The source material must expose the blend and depth-write properties changed
                // below. If not, this throws, and the runtime's catch passes the error to Fail.
                if (nativeMaterial == null || !nativeMaterial.HasProperty("_SrcBlend") || !nativeMaterial.HasProperty("_DstBlend") || !nativeMaterial.HasProperty("_ZWrite"))
                    throw new InvalidOperationException("The native plot material does not support preview fading.");
                Material material = new Material(nativeMaterial);
                try
                {
                    material.name = "Brivaria QoL Plot Planner Fade";
                    // These settings follow the Fade setup of Unity's Standard shader: alpha
                    // blending, no depth writes and the transparent queue, so tint alpha sets how
                    // see-through the markers are.
                    material.SetFloat("_Mode", 2f);
                    material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    material.SetInt("_ZWrite", 0);
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.EnableKeyword("_ALPHABLEND_ON");
                    material.SetOverrideTag("RenderType", "Transparent");
                    material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                    // The material is cached only after every setting succeeds; on failure the
                    // copy is destroyed, so the next read tries again.
                    _material = material;
                }
                catch { UnityEngine.Object.Destroy(material); throw; }
                return _material;
            }
        }
        internal static BorderTint Tint(SettingsState settings, bool point, bool finished)
        {
            // Corners keep their tint at full strength, while other tiles have alpha scaled by
            // preview opacity until the plot is finished; alpha 0.8 with opacity 0.5 gives 0.4.
            if (point) return settings.PlannerPointTint;
            BorderTint tint = settings.PlannerBorderTint;
            return finished ? tint : new BorderTint(tint.R, tint.G, tint.B, tint.A * settings.PlannerPreviewOpacity);
        }
        /// <summary>
        /// Destroys the copied material; a later Material read would build a new one.
        /// </summary>
        public void Dispose() { if (_material != null) UnityEngine.Object.Destroy(_material); _material = null; }
    }
}
