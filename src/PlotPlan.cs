/*
 * Models a right-angled outline of grid tiles that the user builds corner by corner, and turns it
 * into the list of tiles it covers. Add snaps each new corner onto the row or column of the
 * previous corner. It then checks the trial path with Valid and the size limits with Build before
 * it commits anything. Pressing the last corner again finishes the plot, and pressing the start
 * closes it, with TryClose adding at most one joining corner. Preview runs the same steps on a
 * copy without saving, and Build scans rows to produce outline or filled tiles.
 */
using System;
using System.Collections.Generic;

namespace MelveLin
{
    /// <summary>Orthogonal tile plot. Pure model, independent of input and UI.</summary>
    internal sealed class PlotPlan
    {
        /// <summary>
        /// These are the caps on corners, on bounding-box side length and on total tiles. The error
        /// texts spell out 64, 256 and 4,096 literally, so they must change together with these
        /// values.
        /// </summary>
        internal const int MaxPoints = 64, MaxDimension = 256, MaxTiles = 4096;
        private readonly List<PlotPoint> _points = new List<PlotPoint>();
        internal int PointCount { get { return _points.Count; } }
        /// <summary>
        /// Falls back to a default point when no corner exists, so callers can read it without
        /// checking PointCount.
        /// </summary>
        internal PlotPoint Start { get { return _points.Count == 0 ? new PlotPoint() : _points[0]; } }
        /// <summary>
        /// Returns where the next corner would land: the mouse snapped from the last corner. With
        /// no corners, or with the mouse on the start, it returns the raw mouse, because that press
        /// closes the plot instead of snapping.
        /// </summary>
        internal PlotPoint PreviewTarget(PlotPoint mouse)
        {
            if (_points.Count != 0 && !mouse.Equals(_points[0])) return Snap(_points[_points.Count - 1], mouse);
            return mouse;
        }
        internal void CopyPointsTo(HashSet<PlotPoint> target)
        {
            // Clears first so the target holds exactly the current corners.
            target.Clear();
            foreach (PlotPoint point in _points) target.Add(point);
        }
        /// <summary>
        /// Finished is set whenever the plot stops taking corners; Closed is set only when the
        /// outline also returns to its start.
        /// </summary>
        internal bool Closed { get; private set; }
        internal bool Finished { get; private set; }

        internal void Clear() { _points.Clear(); Closed = Finished = false; }

        internal static PlotPoint Snap(PlotPoint from, PlotPoint mouse)
        {
            // Keeps the axis with the larger movement and zeroes the other. From (0,0), mouse
            // (5,2) gives (5,0) and mouse (1,4) gives (0,4), while an equal pull such as (3,3)
            // goes horizontal to (3,0). The long casts keep the differences from overflowing.
            return Math.Abs((long)mouse.X - from.X) < Math.Abs((long)mouse.Y - from.Y) ? new PlotPoint(from.X, mouse.Y) : new PlotPoint(mouse.X, from.Y);
        }

        internal bool Add(PlotPoint mouse, out string error)
        {
            error = null;
            // Any press after a finished plot discards it and starts a new one at this tile.
            if (Finished) Clear();
            if (_points.Count == 0) { _points.Add(mouse); return true; }
            // Pressing the start with at least three corners closes the loop. TryClose works on a
            // copy because it may append a joining corner, and only a copy that passes validation
            // and the limits replaces the stored points.
            if (_points.Count >= 3 && mouse.Equals(_points[0]))
            {
                List<PlotPoint> candidate = new List<PlotPoint>(_points);
                if (!TryClose(candidate, out error)) return false;
                List<PlotPoint> ignored; int w, h; bool fill;
                // Only the limit checks matter here; the tiles are discarded.
                if (!Build(candidate, true, out ignored, out w, out h, out fill, out error)) return false;
                _points.Clear(); _points.AddRange(candidate); Closed = Finished = true; return true;
            }
            PlotPoint previous = _points[_points.Count - 1];
            PlotPoint next = Snap(previous, mouse);
            // A press that snaps back onto the last corner means that corner was pressed again,
            // which finishes the plot.
            if (next.Equals(previous)) return Finish(out error);
            bool close = next.Equals(_points[0]);
            // Closing adds no corner, so only extending the path is held to the corner cap.
            if (!close && _points.Count >= MaxPoints) { error = "Corner limit reached (64). Clear to start again."; return false; }
            List<PlotPoint> path = new List<PlotPoint>(_points);
            // A snapped close reuses the existing corners, and the side back to the start is
            // implied; Valid then needs at least four corners.
            if (!close) path.Add(next);
            if (!Valid(path, close, out error)) return false;
            List<PlotPoint> cells; int width, height; bool filled;
            if (!Build(path, close, out cells, out width, out height, out filled, out error)) return false;
            if (close) Closed = Finished = true; else _points.Add(next);
            return true;
        }
        private bool Finish(out string error)
        {
            List<PlotPoint> path = new List<PlotPoint>(_points);
            // Tries to close when there are three or more corners, and keeps the plot open if no
            // closing works. Build runs with autoClose off so an open result is checked as an open
            // line.
            string ignored; bool close = path.Count >= 3 && TryClose(path, out ignored);
            List<PlotPoint> cells; int width, height; bool fill;
            if (!Valid(path, close, out error) || !Build(path, close, out cells, out width, out height, out fill, out error, false)) return false;
            // The committed copy may include a corner added by TryClose, so a closed plot can hold
            // one more corner than the user placed.
            _points.Clear(); _points.AddRange(path); Closed = close; Finished = true; return true;
        }
        // Visual preview may temporarily include the next corner, but must never be saved.
        internal bool Preview(PlotPoint mouse, out List<PlotPoint> cells, out int width, out int height, out bool filled, out string error)
        {
            List<PlotPoint> path = new List<PlotPoint>(_points);
            bool close = Closed;
            error = null;
            // A finished plot is shown as stored, ignoring the mouse.
            if (!Finished && path.Count != 0)
            {
                PlotPoint previous = path[path.Count - 1];
                if (path.Count >= 3 && mouse.Equals(path[0]))
                {
                    // Mirrors the close branch of Add, working on the local copy.
                    close = TryClose(path, out error);
                    if (!close) { cells = new List<PlotPoint>(); width = height = 0; filled = false; return false; }
                }
                else
                {
                    PlotPoint next = Snap(previous, mouse);
                    // Snapping onto the start counts as closing only with four or more corners, as
                    // Valid requires; otherwise the target is appended as a trial corner for Valid
                    // to judge.
                    if (!next.Equals(previous)) { close = next.Equals(path[0]) && path.Count >= 4; if (!close) path.Add(next); }
                }
            }
            if (!Valid(path, close, out error)) { cells = new List<PlotPoint>(); width = height = 0; filled = false; return false; }
            // With autoClose set to !Finished, an unfinished outline of three or more corners is
            // previewed closed and filled whenever TryClose can close it. A finished open plot
            // stays an outline.
            return Build(path, close, out cells, out width, out height, out filled, out error, !Finished);
        }

        private static bool Aligned(PlotPoint a, PlotPoint b) { return a.X == b.X || a.Y == b.Y; }
        private static bool Between(int v, int a, int b) { return v >= Math.Min(a, b) && v <= Math.Max(a, b); }
        /// <summary>
        /// Tests two axis-aligned segments. Parallel ones meet when they lie on one line and their
        /// ranges overlap, end points included. A vertical and a horizontal meet when each one's
        /// fixed coordinate lies within the other's range, so touching at a single point counts.
        /// </summary>
        private static bool Intersects(PlotPoint a, PlotPoint b, PlotPoint c, PlotPoint d)
        {
            if (a.Y == b.Y && c.Y == d.Y) return a.Y == c.Y && Math.Max(Math.Min(a.X, b.X), Math.Min(c.X, d.X)) <= Math.Min(Math.Max(a.X, b.X), Math.Max(c.X, d.X));
            if (a.X == b.X && c.X == d.X) return a.X == c.X && Math.Max(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y)) <= Math.Min(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y));
            if (a.X == b.X) return Between(a.X, c.X, d.X) && Between(c.Y, a.Y, b.Y);
            return Between(c.X, a.X, b.X) && Between(a.Y, c.Y, d.Y);
        }
        /// <summary>
        /// Requires every side to be a nonzero axis-aligned step, and no two sides may meet except
        /// neighbours at their shared corner. Neighbours may turn or continue along one line, but
        /// parallel neighbours overlapping by more than a point would double back.
        /// </summary>
        private static bool Valid(List<PlotPoint> p, bool closed, out string error)
        {
            error = null;
            if (closed && p.Count < 4) { error = "Add more corners before closing the plot."; return false; }
            // An open path of n corners has n-1 sides; a closed one adds the side from the last
            // corner back to the first, reached through the modulo below.
            int sides = closed ? p.Count : p.Count - 1;
            for (int i = 0; i < sides; i++)
            {
                PlotPoint a = p[i], b = p[(i + 1) % p.Count];
                if (a.Equals(b) || !Aligned(a, b)) { error = "Each side must follow X or Y."; return false; }
                for (int j = 0; j < i; j++)
                {
                    PlotPoint c = p[j], d = p[(j + 1) % p.Count];
                    if (!Intersects(a, b, c, d)) continue;
                    // Side 0 and the closing side share the start corner, so they count as
                    // neighbours as well.
                    bool adjacent = j == i - 1 || (closed && j == 0 && i == sides - 1);
                    if (adjacent)
                    {
                        bool horizontal = a.Y == b.Y;
                        if (horizontal != (c.Y == d.Y)) continue;
                        int start = horizontal ? Math.Max(Math.Min(a.X, b.X), Math.Min(c.X, d.X)) : Math.Max(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y));
                        int end = horizontal ? Math.Min(Math.Max(a.X, b.X), Math.Max(c.X, d.X)) : Math.Min(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y));
                        // start == end means the parallel neighbours share only their joint, as
                        // with (0,0)-(2,0) followed by (2,0)-(5,0).
                        if (start == end) continue;
                    }
                    error = "Sides cannot cross, overlap or touch another side."; return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Closes the given list in place. If start and last share a row or column, the closing
        /// side is straight. Otherwise it tries corner (last.X, start.Y), then (start.X, last.Y),
        /// keeps the first that validates and removes any that fails, so on failure the list is as
        /// before.
        /// </summary>
        private static bool TryClose(List<PlotPoint> p, out string error)
        {
            PlotPoint start = p[0], last = p[p.Count - 1];
            if (Aligned(start, last)) return Valid(p, true, out error);
            // The extra corner must still fit under the corner cap.
            if (p.Count >= MaxPoints) { error = "Corner limit reached (64). Clear to start again."; return false; }
            PlotPoint[] pair = { new PlotPoint(last.X, start.Y), new PlotPoint(start.X, last.Y) };
            foreach (PlotPoint corner in pair)
            {
                p.Add(corner); if (Valid(p, true, out error)) return true; p.RemoveAt(p.Count - 1);
            }
            error = "Add another corner so the closing sides do not cross the outline."; return false;
        }
        /// <summary>
        /// Inclusive tile range, normalised so From &lt;= To.
        /// </summary>
        private struct Span { internal int From, To; internal Span(int a,int b){From=Math.Min(a,b);To=Math.Max(a,b);} }
        private static bool Build(List<PlotPoint> path, bool closed, out List<PlotPoint> cells, out int width, out int height, out bool filled, out string error, bool autoClose = true)
        {
            // These defaults cover the early returns; an empty path counts as a successful empty
            // plot.
            cells = new List<PlotPoint>(); width = height = 0; filled = false; error = null;
            if (path.Count == 0) return true;
            List<PlotPoint> p = new List<PlotPoint>(path);
            // Closes only the local copy, so the caller's path stays as given.
            string ignored; if (autoClose && !closed && p.Count >= 3) closed = TryClose(p, out ignored);
            int left = p[0].X, right = left, bottom = p[0].Y, top = bottom;
            foreach (PlotPoint point in p)
            {
                left = Math.Min(left, point.X); right = Math.Max(right, point.X);
                bottom = Math.Min(bottom, point.Y); top = Math.Max(top, point.Y);
            }
            // Long arithmetic keeps the extent from overflowing for far-apart coordinates.
            if ((long)right - left + 1 > MaxDimension || (long)top - bottom + 1 > MaxDimension) { error = "Plot limit: 256 tiles along each axis."; return false; }
            width = right - left + 1; height = top - bottom + 1;
            int edgeCount = closed ? p.Count : p.Count - 1;
            if (closed)
            {
                // area gathers twice the signed shoelace area and boundary the tiles along the
                // outline. Coordinates are shifted to the box corner to keep the products small.
                long area = 0, boundary = 0;
                for (int i = 0; i < edgeCount; i++)
                {
                    PlotPoint a = p[i], b = p[(i + 1) % p.Count];
                    area += ((long)a.X - left) * ((long)b.Y - bottom) - ((long)b.X - left) * ((long)a.Y - bottom);
                    boundary += Math.Abs((long)a.X - b.X) + Math.Abs((long)a.Y - b.Y);
                }
                // By Pick's theorem, interior plus boundary points equal area + boundary/2 + 1,
                // the exact tile count, so oversized loops fail before any scanning. A square from
                // (0,0) to (2,2) gives area term 8 and boundary 8, so (8 + 8) / 2 + 1 = 9.
                long possible = (Math.Abs(area) + boundary) / 2 + 1;
                if (possible > MaxTiles) { error = "Plot limit: 4,096 tiles. Choose a smaller outline."; return false; }
            }
            List<Span> spans = new List<Span>();
            List<int> crossings = new List<int>();
            for (int row = 0; row < height; row++)
            {
                int y = bottom + row; spans.Clear(); crossings.Clear();
                // A lone corner has no sides, so it marks its own tile.
                if (p.Count == 1) spans.Add(new Span(left, left));
                for (int i = 0; i < edgeCount; i++)
                {
                    PlotPoint a = p[i], b = p[(i + 1) % p.Count];
                    // Horizontal sides contribute their whole run on their own row; vertical sides
                    // contribute one tile on every row they cover.
                    if (a.Y == b.Y) { if (y == a.Y) spans.Add(new Span(a.X, b.X)); continue; }
                    if (Between(y, a.Y, b.Y)) spans.Add(new Span(a.X, a.X));
                    // Crossings use a half-open row range, so they come in pairs. For the 3×3
                    // square, rows 0 and 1 get crossings at 0 and 2, and row 2 gets none, taking
                    // its tiles from the top side.
                    if (closed && y >= Math.Min(a.Y, b.Y) && y < Math.Max(a.Y, b.Y)) crossings.Add(a.X);
                }
                crossings.Sort();
                // Each consecutive pair of crossings bounds an inside run.
                for (int i = 0; i + 1 < crossings.Count; i += 2) spans.Add(new Span(crossings[i], crossings[i + 1]));
                spans.Sort((a, b) => a.From.CompareTo(b.From));
                // previousEnd tracks the rightmost tile already emitted on this row, so
                // overlapping spans add each tile once. It is a long to stay safe at the int
                // minimum.
                long previousEnd = left - 1L;
                foreach (Span span in spans)
                {
                    long start = Math.Max(span.From, previousEnd + 1);
                    for (long x = start; x <= span.To; x++)
                    {
                        // This cap also guards open outlines, which skip the area check above.
                        if (cells.Count == MaxTiles) { cells.Clear(); error = "Plot limit: 4,096 tiles. Choose a smaller outline."; return false; }
                        cells.Add(new PlotPoint((int)x, y));
                    }
                    previousEnd = Math.Max(previousEnd, span.To);
                }
            }
            // filled reflects any auto-close made above.
            filled = closed; return true;
        }
    }
}
