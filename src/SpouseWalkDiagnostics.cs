/*
 * SpouseWalkDiagnostics holds state the walk writes while probing and routing: probe endpoints,
 * rejection reason, exits, waits and route. It turns that state into text. SpouseProbe records one
 * probe and formats its blocking collider, briefly (Summary) or in detail (Describe). BeginProbe
 * must start a probe before Reject fills it in, and Wait copies it as the failure. Report reads
 * the live navigation grid directly. Capture copies header, route and grid into a
 * SpouseReportSnapshot, whose Format can build the text later without touching navigation.
 */
using System.Globalization;
using System.Text;
using UnityEngine;

namespace MelveLin;

/// <summary>Human-readable explanation of why a navigation probe was rejected:
/// the collider that blocked it and the probe's endpoints.</summary>
internal struct SpouseProbe
{
    internal Collider2D Collider;
    internal string Kind;
    internal Vector2 From, To;

    /// <summary>
    /// A probe counts as failed only once Reject has set a Kind.
    /// </summary>
    internal bool Failed => Kind != null;

    internal string Summary()
    {
        // Without a failure or a collider, the short form has nothing extra, so the full
        // description is used.
        if (!Failed || Collider == null) return Describe();
        // The Decoration is searched up the parent chain, so colliders on child objects are still
        // named by their furniture item.
        var decoration = Collider.GetComponentInParent<Wish.Decoration>();
        string name = decoration == null
            ? Collider.transform.name
            : decoration.gameObject.name + " (item " + decoration.id + ")";
        return Kind + ": " + name + "; layer " + LayerMask.LayerToName(Collider.gameObject.layer)
            + (decoration == null ? "" : "; rug=" + decoration.placeableAsRug);
    }

    internal string Describe()
    {
        if (!Failed) return "No blocking collider recorded.";
        if (Collider == null) return Kind + " (no individual collider identified).";
        var collider = Collider;
        string name = collider.transform.name;
        var parent = collider.transform.parent;
        // Prefixes up to eight ancestor names, giving a path such as Parent/Child, without walking
        // very deep hierarchies.
        for (int i = 0; parent != null && i < 8; i++, parent = parent.parent) name = parent.name + "/" + name;
        var decoration = collider.GetComponentInParent<Wish.Decoration>();
        string item = decoration == null ? "" : "; furniture=" + decoration.decorationName + "; itemId="
            + decoration.id + "; placeableAsRug=" + decoration.placeableAsRug;
        return Kind + ": " + name + "; " + collider.GetType().Name + " #" + collider.GetInstanceID()
            + "; layer=" + LayerMask.LayerToName(collider.gameObject.layer) + " ("
            + collider.gameObject.layer + ")" + item + "; trigger=" + collider.isTrigger
            + "; enabled=" + collider.enabled + "; bounds=" + Point(collider.bounds.min) + ".."
            + Point(collider.bounds.max);
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator on every system locale, with three
    /// decimals.
    /// </summary>
    internal static string Point(Vector2 p) { return p.x.ToString("F3", CultureInfo.InvariantCulture) + "," + p.y.ToString("F3", CultureInfo.InvariantCulture); }
}

internal sealed class SpouseWalkDiagnostics
{
    internal string Status = "Building navigation map";
    internal string Failure = "";
    internal string ExitRight = "Not checked";
    internal string ExitLeft = "Not checked";
    internal string FootprintSource = "";
    /// <summary>
    /// LastProbe is overwritten by every BeginProbe. FailureProbe keeps the struct copy taken at
    /// the most recent Wait.
    /// </summary>
    internal SpouseProbe LastProbe, FailureProbe;
    internal string FailureDetail = "";
    /// <summary>
    /// The debug view adds Offset to every position it draws.
    /// </summary>
    internal Vector2 Start, Destination, Target, Right, Left, Footprint, Offset;
    internal bool HasTarget, HasExits;
    internal Vector2[] Route;
    internal int Failures;
    internal int CornerTurns;

    /// <summary>
    /// A fresh probe has no Kind, so it reads as not failed until Reject is called.
    /// </summary>
    internal void BeginProbe(Vector2 from, Vector2 to) { LastProbe = new SpouseProbe { From = from, To = to }; }
    /// <summary>
    /// Returns false so a probe check can end with return Reject(...).
    /// </summary>
    internal bool Reject(string kind, Collider2D collider) { LastProbe.Collider = collider; LastProbe.Kind = kind; return false; }

    internal void Exit(bool right, Vector2 at, string outcome, SpouseProbe probe)
    {
        HasExits = true;
        // Collider details are appended only when the probe actually failed.
        string text = outcome + (probe.Failed ? "; " + probe.Describe() : "");
        if (right) { Right = at; ExitRight = text; }
        else { Left = at; ExitLeft = text; }
    }

    internal void Wait(string reason, SpouseProbe probe, Vector2 position)
    { Status = "Waiting"; Failure = reason; FailureProbe = probe; Failures++; FailureDetail = probe.Describe(); }

    /// <summary>
    /// Common header for Report and Capture. The scene name and every field are read at the moment
    /// of the call.
    /// </summary>
    private StringBuilder Header(Vector2 position, string motor)
    {
        var s = new StringBuilder();
        s.AppendLine("Brivaria QoL spouse navigation diagnostic - " + Plugin.Version);
        s.AppendLine("Scene: " + Wish.ScenePortalManager.ActiveSceneName);
        s.AppendLine("Status: " + Status + "; last failure: " + Failure + "; waits: " + Failures);
        s.AppendLine("NPC: " + SpouseProbe.Point(position) + "; initial: " + SpouseProbe.Point(Start)
            + "; destination: " + SpouseProbe.Point(Destination));
        s.AppendLine("Target: " + SpouseProbe.Point(Target) + "; footprint: " + SpouseProbe.Point(Footprint)
            + "; offset: " + SpouseProbe.Point(Offset));
        s.AppendLine("Footprint source: " + FootprintSource);
        s.AppendLine("Checked corner turns: " + CornerTurns);
        s.AppendLine("Native motor: " + motor);
        s.AppendLine("Deciding blocker at rejection: " + FailureDetail);
        s.AppendLine("Rejected probe root endpoints: " + SpouseProbe.Point(FailureProbe.From) + " -> " + SpouseProbe.Point(FailureProbe.To));
        s.AppendLine("Right exit " + SpouseProbe.Point(Right) + ": " + ExitRight);
        s.AppendLine("Left exit " + SpouseProbe.Point(Left) + ": " + ExitLeft);
        return s;
    }

    private static void NavigationSummary(StringBuilder s, SpouseNativeNavigation navigation)
    {
        if (navigation == null) { s.AppendLine("Grid unavailable."); return; }
        s.AppendLine("Grid: " + navigation.Built + "/" + navigation.Nodes.Length + " cells; revision="
            + navigation.Revision + "; searches=" + navigation.Searches);
        s.AppendLine("Map expansions: " + navigation.Expansions + "; " + navigation.Expansion
            + "; area limit reached=" + navigation.AreaLimited);
        s.AppendLine("Max CPU ms: build slice=" + navigation.MaxBuildMilliseconds.ToString("F3", CultureInfo.InvariantCulture)
            + "; native search=" + navigation.MaxSearchMilliseconds.ToString("F3", CultureInfo.InvariantCulture)
            + "; whole route attempt (includes anchors/search/connectivity)=" + navigation.MaxRouteMilliseconds.ToString("F3", CultureInfo.InvariantCulture));
    }

    internal SpouseReportSnapshot Capture(SpouseNativeNavigation navigation, Vector2 position, string motor, string footer)
    {
        var header = Header(position, motor);
        NavigationSummary(header, navigation);
        // The route is flattened to x,y pairs; 3 points give 6 floats. The array is never null, so
        // a snapshot from Capture always has a route section.
        var route = new float[Route == null ? 0 : Route.Length * 2];
        for (int i = 0; i < route.Length / 2; i++) { route[i * 2] = Route[i].x; route[i * 2 + 1] = Route[i].y; }
        int columns = navigation == null ? 0 : navigation.Nodes.GetLength(0);
        int rows = navigation == null ? 0 : navigation.Nodes.GetLength(1);
        var cells = new char[columns * rows];
        int at = 0;
        // Rows are written from highest y down so the text looks like the map. When navigation is
        // null, rows and columns are 0 and these loops never touch it.
        for (int j = rows - 1; j >= 0; j--)
            for (int i = 0; i < columns; i++)
                cells[at++] = i * rows + j >= navigation.Built ? '?' : (navigation.Nodes[i, j].walkable ? '.' : '#');
        // The header is already a string, so later changes to these fields do not alter the
        // snapshot.
        return new SpouseReportSnapshot(header.ToString(), footer, route, cells, columns);
    }

    /// <summary>
    /// With full, lists every sampled cell with the probe description cached when it was sampled.
    /// Otherwise it prints the same character grid that Capture builds.
    /// </summary>
    internal string Report(SpouseNativeNavigation navigation, Vector2 position, string motor, bool full = true)
    {
        var s = Header(position, motor);
        s.AppendLine("Route points (physical NPC root coordinates):");
        if (Route != null) foreach (var point in Route) s.AppendLine(SpouseProbe.Point(point));
        NavigationSummary(s, navigation);
        if (navigation == null) return s.ToString();
        if (!full)
        {
            s.AppendLine("Cached grid (# blocked, . clear, ? unbuilt); rows from highest y to lowest:");
            for (int j = navigation.Nodes.GetLength(1) - 1; j >= 0; j--)
            {
                for (int i = 0; i < navigation.Nodes.GetLength(0); i++) s.Append(i * navigation.Nodes.GetLength(1) + j >= navigation.Built ? '?' : (navigation.Nodes[i, j].walkable ? '.' : '#'));
                s.AppendLine();
            }
            return s.ToString();
        }
        s.AppendLine("Cell x,y | root position | walkable | deciding blocker when sampled (cached, not a fresh probe)");
        for (int i = 0; i < navigation.Nodes.GetLength(0); i++)
            for (int j = 0; j < navigation.Nodes.GetLength(1); j++)
            {
                // Cells beyond Built have no sampled data yet, so they are left out.
                if (i * navigation.Nodes.GetLength(1) + j >= navigation.Built) continue;
                var node = navigation.Nodes[i, j];
                s.Append(i).Append(',').Append(j).Append(" | ").Append(SpouseProbe.Point(node.worldPosition))
                    .Append(" | ").Append(node.walkable).Append(" | ")
                    .AppendLine(navigation.Probes[i, j].Describe());
            }
        return s.ToString();
    }
}

/// <summary>
/// Immutable copy of a report's parts, so the text can be built after the live diagnostics have
/// changed.
/// </summary>
internal sealed class SpouseReportSnapshot
{
    private readonly string _header, _footer;
    private readonly float[] _points;
    private readonly char[] _cells;
    private readonly int _columns;
    internal SpouseReportSnapshot(string header, string footer = "", float[] points = null, char[] cells = null, int columns = 0)
    { _header = header; _footer = footer; _points = points; _cells = cells; _columns = columns; }
    internal string Format()
    {
        var s = new StringBuilder(_header);
        if (_points != null)
        {
            s.AppendLine("Route points (physical NPC root coordinates):");
            for (int i = 0; i < _points.Length; i += 2) s.Append(_points[i].ToString("F3", CultureInfo.InvariantCulture)).Append(',').AppendLine(_points[i + 1].ToString("F3", CultureInfo.InvariantCulture));
        }
        // A column count of 0 means there is no grid; _cells is read only when it is positive.
        if (_columns > 0)
        {
            s.AppendLine("Cached grid (# blocked, . clear, ? unbuilt); rows from highest y to lowest:");
            // Each row is exactly _columns characters taken from the flat array.
            for (int i = 0; i < _cells.Length; i += _columns) s.Append(_cells, i, _columns).AppendLine();
        }
        return s.Append(_footer).ToString();
    }
}
