/*
 * Reshapes a mesh by height bands and turns packed couch seat records into per-slot offsets.
 * SittingCouchLayout reads five-number records into parallel seat and approach arrays, mapping a
 * change in height and depth onto equal moves along y and minus z. Bend cuts each triangle into
 * three height bands with Clip, moves every band vertex to a piecewise target height and an
 * optional sideways push, and builds a new mesh whose vertices are not shared between triangles.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MelveLin
{
    internal static partial class SittingCouches
    {
        /// <summary>
        /// Both lookups are filled once, when the type is first initialised, by Build and BuildArt.
        /// </summary>
        private static readonly Dictionary<long, SittingProfile> Profiles = Build();
        private static readonly Dictionary<string, SittingProfile> Art = BuildArt();
    }

    internal sealed class SittingCouchLayout
    {
        internal static readonly Vector3[] Axes = { Vector3.right, Vector3.up, Vector3.forward };
        internal readonly float Width, ApproachX;
        /// <summary>
        /// Parallel arrays indexed by slot, one entry per record.
        /// </summary>
        private readonly Vector3[] _spots, _approaches;

        internal SittingCouchLayout(float width, float x, float y, float depth, int side,
            float approachX, params float[] points)
        {
            Width = width;
            ApproachX = approachX;
            // Each record is five numbers: seat x, y and depth, then approach x and y. Integer
            // division drops a trailing partial record, and side is not read.
            _spots = new Vector3[points.Length / 5];
            _approaches = new Vector3[_spots.Length];
            for (int index = 0; index < _spots.Length; index++)
            {
                // 33.941125 is 24 times the square root of 2, so the reference point maps to the
                // origin. A point 24 right and 24 up gives (1, 1.414, 0), while 33.94 of extra
                // depth alone gives (0, -1, -1).
                float sx = (points[index * 5] - x) / 24f;
                float sy = (points[index * 5 + 1] - y) / 24f * 1.4142135f;
                float sz = (points[index * 5 + 2] - depth) * (1f / 33.941125f);
                _spots[index] = new Vector3(sx, sy - sz, -sz);
                _approaches[index] = new Vector3(points[index * 5 + 3], points[index * 5 + 4], 0f);
            }
        }

        internal Vector3 Offset(int slot, bool approach)
        {
            // Any slot out of range yields zero instead of throwing.
            if (slot < 0 || slot >= _spots.Length) return Vector3.zero;
            return approach ? _approaches[slot] : _spots[slot];
        }
    }

    internal static class SittingGeometry
    {
        /// <summary>
        /// Returns null for an empty mesh or one whose uv count differs from its vertex count.
        /// Indices past the last full triple are ignored.
        /// </summary>
        internal static Mesh Bend(Mesh source, int side = 0, bool north = false)
        {
            Vector3[] points = source.vertices;
            Vector2[] uv = source.uv;
            int[] triangles = source.triangles;
            if (points.Length == 0 || uv.Length != points.Length) return null;
            var positions = new List<Vector3>();
            var texture = new List<Vector2>();
            var indexes = new List<int>();
            var normals = new List<Vector3>();
            for (int start = 0; start + 2 < triangles.Length; start += 3)
            {
                List<Vertex> clipped = new List<Vertex> {
                    new Vertex(points[triangles[start]], uv[triangles[start]]),
                    new Vertex(points[triangles[start + 1]], uv[triangles[start + 1]]),
                    new Vertex(points[triangles[start + 2]], uv[triangles[start + 2]])
                };
                // Band 0 keeps heights up to 7, band 1 keeps 7 to 17, and band 2 keeps 17 and up.
                // Cutting at the breakpoints keeps each band's lift rule a single linear piece.
                for (int band = 0; band < 3; band++)
                {
                    List<Vertex> polygon = clipped;
                    if (band > 0) polygon = Clip(polygon, band == 1 ? 7f : 17f, true);
                    if (band < 2) polygon = Clip(polygon, band == 0 ? 7f : 17f, false);
                    int first = positions.Count;
                    foreach (Vertex vertex in polygon)
                    {
                        float height = vertex.Height;
                        // North maps 0 to 17 onto 13 to 17. Other nonzero sides add 8 below 7, map
                        // 7 to 17 onto 15 to 17, and leave the top unchanged. Push moves x by side
                        // times 7/24 below 7, tapering to 0 at 17.
                        float target = north ? (height >= 17f ? height : 13f + height * 0.23529412f)
                            : side == 0 ? SittingCatalog.LegHeight(height)
                            : (height <= 7f ? height + 8f : height >= 17f ? height : 15f + (height - 7f) * 0.2f);
                        float push = north || side == 0 ? 0f
                            : side * (height <= 7f ? 7f : height >= 17f ? 0f : (17f - height) * 0.7f) / 24f;
                        // Moving by (0, d, -d) raises Height by 2·d·16.97, which equals target
                        // minus height, so each vertex lands on its target.
                        float depth = (target - height) * (1f / 33.941125f);
                        positions.Add(vertex.Position + new Vector3(push, depth, -depth));
                        texture.Add(vertex.Uv);
                        normals.Add(new Vector3(0f, -1f, -1f));
                    }
                    // Fan-triangulates the clipped convex polygon from its first vertex. A polygon
                    // with fewer than three vertices adds nothing.
                    for (int index = 1; index + 1 < polygon.Count; index++)
                    {
                        indexes.Add(first);
                        indexes.Add(first + index);
                        indexes.Add(first + index + 1);
                    }
                }
            }
            Mesh result = new Mesh { name = "MelveLin seated player clothing" };
            result.vertices = positions.ToArray();
            result.uv = texture.ToArray();
            result.triangles = indexes.ToArray();
            result.normals = normals.ToArray();
            result.RecalculateBounds();
            return result;
        }

        /// <summary>
        /// Makes one clipping pass against a single height line, keeping vertices on the chosen
        /// side, inclusive. It inserts an interpolated vertex where an edge crosses the line, and a
        /// crossing means the two heights differ, so the division is never by zero.
        /// </summary>
        private static List<Vertex> Clip(List<Vertex> input, float line, bool above)
        {
            var output = new List<Vertex>();
            if (input.Count == 0) return output;
            Vertex previous = input[input.Count - 1];
            bool previousInside = above ? previous.Height >= line : previous.Height <= line;
            foreach (Vertex vertex in input)
            {
                bool inside = above ? vertex.Height >= line : vertex.Height <= line;
                if (previousInside != inside)
                {
                    float amount = (line - previous.Height) / (vertex.Height - previous.Height);
                    output.Add(new Vertex(Vector3.Lerp(previous.Position, vertex.Position, amount), Vector2.Lerp(previous.Uv, vertex.Uv, amount)));
                }
                if (inside) output.Add(vertex);
                previous = vertex;
                previousInside = inside;
            }
            return output;
        }

        private struct Vertex
        {
            internal Vector3 Position;
            internal Vector2 Uv;
            internal Vertex(Vector3 p, Vector2 u) { Position = p; Uv = u; }
            /// <summary>
            /// 16.970562 is 12 times the square root of 2. For example, y 0.5 and z 0 give about
            /// 8.49.
            /// </summary>
            internal float Height { get { return (Position.y - Position.z) * 16.970562f; } }
        }
    }
}
