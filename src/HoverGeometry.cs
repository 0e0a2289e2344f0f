/*
 * Hit-tests integer rectangles with half-open bounds and ranks overlapping candidates for hover.
 */
namespace MelveLin
{
    internal static class HoverGeometry
    {
        internal static bool Contains(int x, int y, int originX, int originY, int width, int height)
        {
            return width > 0 && height > 0
                && x >= originX && x < originX + width
                && y >= originY && y < originY + height;
        }

        internal static bool Prefer(int layer, int width, int height,
            int currentLayer, int currentWidth, int currentHeight)
        {
            // A higher layer wins. At an equal layer the smaller area wins, computed in long to
            // avoid int overflow. Ties keep the current candidate.
            return layer > currentLayer
                || (layer == currentLayer
                    && (long)width * height < (long)currentWidth * currentHeight);
        }
    }
}
