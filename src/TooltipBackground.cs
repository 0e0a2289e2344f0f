/*
 * Paints a 256×32 dark, translucent rounded-rectangle texture for the tooltip, with its opacity
 * fading out toward the right end. Create makes the texture and Update repaints it. Update fills a
 * buffer supplied by the caller, which must hold Width × Height colors, then uploads it.
 * StretchCoordinate maps each texture pixel onto the target size, so the rounded corners keep
 * their native size.
 */
using UnityEngine;

namespace MelveLin
{
    /// <summary>Paint the tooltip's rounded box.</summary>
    internal static class TooltipBackground
    {
        internal const int CornerRadius = 6;
        internal const int Width = 256;
        internal const int Height = 32;

        internal static Texture2D Create()
        {
            return new Texture2D(Width, Height, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
        }

        /// <summary>Keep the corners at native size while the middle stretches to the target size.</summary>
        internal static void Update(Texture2D texture, Color[] pixels, float width, float height)
        {
            // Sets the slant of the fade, capped at 30% of the width. Example: height 33 and width
            // 200 give min(26.9, 60) = 26.9.
            float tailWidth = Mathf.Min((height - 1f) * 0.8391f, width * 0.3f);
            for (int y = 0; y < Height; y++)
            {
                float v = StretchCoordinate(y, Height, height);
                // The shift is full on the first row and reaches zero on the last, which slants
                // the fade edge.
                float tail = tailWidth * (1f - v / Mathf.Max(1f, height - 1f));
                // Distance beyond the corner inset along y. It is zero for rows more than the
                // radius from the top and bottom edges.
                float verticalDistance = Mathf.Max(0f, Mathf.Max(CornerRadius - y - 0.5f, y + 0.5f - (Height - CornerRadius)));
                for (int x = 0; x < Width; x++)
                {
                    float u = StretchCoordinate(x, Width, width);
                    // Zero up to 65% of the width, rising to 1 at the right edge. The tail moves
                    // this start leftward on upper rows.
                    float natural = Mathf.Clamp(((u + tail) / Mathf.Max(1f, width - 1f) - 0.65f) / 0.35f, 0f, 1f);
                    float horizontalDistance = Mathf.Max(0f, Mathf.Max(CornerRadius - x - 0.5f, x + 0.5f - (Width - CornerRadius)));
                    float distance = Mathf.Sqrt(horizontalDistance * horizontalDistance + verticalDistance * verticalDistance);
                    // Antialiased corner mask: 1 at a distance of 5.5 or less, 0 at 6.5 or more,
                    // and linear between.
                    float radial = Mathf.Clamp(CornerRadius + 0.5f - distance, 0f, 1f);
                    pixels[y * Width + x] = new Color(0.055f, 0.055f, 0.055f, 0.82f * (1f - natural) * radial);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();
        }

        /// <summary>
        /// The first six pixels map from zero and the last six are pinned to the far end, shrunk if
        /// the target is under 12. The middle is linear. Example: source 256 and target 100 map
        /// pixel 128 to 6 + 122 × 88 / 244 = 50, and pixel 249 to 93.
        /// </summary>
        private static float StretchCoordinate(float pixel, int sourceSize, float targetSize)
        {
            float anchor = Mathf.Min(CornerRadius, targetSize / 2f);
            if (pixel < CornerRadius)
            {
                return pixel * anchor / CornerRadius;
            }
            if (pixel >= sourceSize - CornerRadius)
            {
                return targetSize - 1f - (sourceSize - 1f - pixel) * anchor / CornerRadius;
            }
            return anchor + (pixel - CornerRadius) * (targetSize - anchor * 2f)
                / (sourceSize - CornerRadius * 2f);
        }
    }
}
