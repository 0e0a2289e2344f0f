using System.Collections.Generic;
using UnityEngine;

namespace MelveLin
{
    static partial class SittingCouches
    {
        internal static SittingProfile Placed(int id, bool rotatable, int variation)
        {
            if (id <= 0 || variation < 0 || variation > 3 || variation != 0 && !rotatable)
                return null;
            SittingProfile profile;
            // Four keys per item, one per rotation, in long to avoid overflow: id 12, variation 2
            // gives 50.
            return Profiles.TryGetValue(id * 4L + variation, out profile) ? profile : null;
        }

        internal static SittingProfile Public(string sprite)
        {
            SittingProfile profile;
            return sprite != null && Art.TryGetValue(sprite, out profile) ? profile : null;
        }

        static void Add(Dictionary<long, SittingProfile> result, long key, string art, int side,
            bool north, float approach, float approachX, float width, float x, float y,
            float depth, params float[] points)
        {
            // Each five floats are one seat, so ten points make two; x is kept as a fraction of
            // width.
            result.Add(key, new SittingProfile(x / width, y, points.Length / 5, side, art, north,
                approach, new SittingCouchLayout(width, x, y, depth, side, approachX, points)));
        }
    }
}
