/*
 * A MonoBehaviour on an owner object draws a diagnostic overlay for one SpouseReturnWalk. Attach
 * binds the walk, reusing the component if one exists. Detach unbinds only the same walk and frees
 * the texture. Update reads F8 and F9 only while the game has focus and no game UI or text input
 * is open. At most every 0.1 unscaled seconds it repaints the grid texture if the navigation data
 * version changed, then updates the hovered cell and the failure summary. OnGUI draws that texture
 * over the world at the bounds RefreshMap found, plus markers and a text panel; any exception
 * hides the overlay and logs a warning.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace MelveLin;

/// <summary>An on-screen view of the sampled spouse navigation grid, toggled with F8;
/// F9 saves a full text report.</summary>
internal sealed class SpouseWalkDebugView : MonoBehaviour
{
    /// <summary>
    /// Walk being observed; while it is null, Update and OnGUI return at once.
    /// </summary>
    private SpouseReturnWalk _walk;
    private Texture2D _map;
    private Color32[] _pixels;
    /// <summary>
    /// Navigation DataVersion last painted into the texture. Attach sets it to -1 so a newly bound
    /// walk is not matched against the old walk's version.
    /// </summary>
    private int _version = -1;
    private Camera _camera;
    private GUIStyle _text;
    private bool _visible;
    /// <summary>
    /// Unscaled time before which Update skips refreshing, limiting map and hover work to ten times
    /// a second even when game time is paused or scaled.
    /// </summary>
    private float _refreshAt;
    private string _hover = "Point at a cell to inspect its sampled blocker.";
    private string _saved = "";
    private string _failure = "";
    /// <summary>
    /// World-space corners of the painted grid, with the diagnostics offset included. While they
    /// are equal, MapRect fails and the map is neither drawn nor inspected.
    /// </summary>
    private Vector2 _minimum, _maximum;

    /// <summary>
    /// Reuses an existing component so that repeated attaches never stack views, and starts the
    /// overlay hidden.
    /// </summary>
    internal static void Attach(GameObject owner, SpouseReturnWalk walk)
    {
        try
        {
            var view = owner.GetComponent<SpouseWalkDebugView>()
                ?? owner.AddComponent<SpouseWalkDebugView>();
            view._walk = walk;
            view._version = -1;
            view._visible = false;
        }
        catch (Exception error)
        {
            // A diagnostic overlay must never break the walk it observes.
            Debug.LogWarning("MelveLin navigation diagnostic view unavailable: " + error);
        }
    }

    /// <summary>
    /// The ReferenceEquals check lets a late detach from an earlier walk leave a newer binding
    /// untouched.
    /// </summary>
    internal static void Detach(GameObject owner, SpouseReturnWalk walk)
    {
        var view = owner.GetComponent<SpouseWalkDebugView>();
        if (view == null || !ReferenceEquals(view._walk, walk)) return;
        view._walk = null;
        view._visible = false;
        view._pixels = null;
        if (view._map != null) Destroy(view._map);
        view._map = null;
    }

    private void Update()
    {
        if (_walk == null || _walk.Disposed || _walk.Offscreen) return;
        try
        {
            // Keys are ignored while game UI or a text field is active, so typing F8 or F9 there
            // does not toggle or save.
            if (Application.isFocused && !GameplayGate.GameUiOpen && !GameplayGate.TextInput)
            {
                if (Input.GetKeyDown(KeyCode.F8)) _visible = !_visible;
                if (Input.GetKeyDown(KeyCode.F9)) Save();
            }
            if (!_visible || Time.unscaledTime < _refreshAt) return;
            // The next refresh is 0.1 unscaled seconds away, so all of the work below runs about
            // ten times a second while visible.
            _refreshAt = Time.unscaledTime + 0.1f;
            _camera = Camera.main;
            RefreshMap();
            InspectCell();
            // Truncated to 160 characters so the panel text stays bounded.
            _failure = Brief(_walk.Diagnostics.FailureProbe.Summary(), 160);
        }
        catch (Exception error)
        {
            _visible = false;
            Debug.LogWarning("MelveLin navigation diagnostic display paused: " + error);
        }
    }


    /// <summary>
    /// Each grid cell becomes a 4x4 pixel block. The texture and pixel array are recreated only
    /// when the grid size changes and are otherwise reused. Cells are sampled column by column, so
    /// cell (i,j) counts as sampled when i*height+j &lt; Built. With height 10 and Built 23,
    /// columns 0 and 1 are complete and column 2 has rows 0 to 2.
    /// </summary>
    private void RefreshMap()
    {
        var navigation = _walk.Navigation;
        if (navigation == null || navigation.DataVersion == _version) return;
        int width = navigation.Nodes.GetLength(0), height = navigation.Nodes.GetLength(1);
        if (_map == null || _map.width != width * 4 || _map.height != height * 4)
        {
            if (_map != null) Destroy(_map);
            _map = new Texture2D(width * 4, height * 4, TextureFormat.RGBA32, false);
            _map.filterMode = FilterMode.Point;
            _map.wrapMode = TextureWrapMode.Clamp;
            // The new array starts fully transparent. Only inner pixels are overwritten later, so
            // cell borders stay see-through.
            _pixels = new Color32[width * height * 16];
            // Bounds from an older grid size must not be used with the new texture.
            _minimum = Vector2.zero; _maximum = Vector2.zero;
        }
        var grey = new Color32(150, 150, 150, 55);
        var clear = new Color32(40, 230, 100, 90);
        var blocked = new Color32(255, 55, 55, 150);
        for (int i = 0; i < width; i++)
        for (int j = 0; j < height; j++)
        {
            bool sampled = i * height + j < navigation.Built;
            var node = navigation.Nodes[i, j];
            Color32 colour;
            if (!sampled) colour = grey;
            else colour = node.walkable ? clear : blocked;
            // Each cell spans four pixels; only its inner two are painted so
            // the borders between cells stay visible.
            for (int dx = 1; dx <= 2; dx++)
            for (int dy = 1; dy <= 2; dy++) _pixels[(j * 4 + dy) * width * 4 + i * 4 + dx] = colour;
        }
        // The version is recorded only after the upload, so a failure above leaves the map marked
        // stale and it is retried.
        _map.SetPixels32(_pixels); _map.Apply(false, false); _version = navigation.DataVersion;
        if (navigation.Built > 0)
        {
            var origin = navigation.Nodes[0, 0].worldPosition + _walk.Diagnostics.Offset;
            // Node [1,0] is sampled only once column 0 is complete (Built > height), and node
            // [0,1] once Built > 1. Until both spacings are known, the bounds stay unset.
            float cellWidth = width > 1 && navigation.Built > height ? navigation.Nodes[1, 0].worldPosition.x - navigation.Nodes[0, 0].worldPosition.x : 0f;
            float cellHeight = height > 1 && navigation.Built > 1 ? navigation.Nodes[0, 1].worldPosition.y - navigation.Nodes[0, 0].worldPosition.y : 0f;
            if (cellWidth > 0 && cellHeight > 0)
            {
                // Node positions are treated as cell centres, so the bounds extend half a cell
                // beyond the first and last. For example, with 20 columns of 0.5 and origin x 0, x
                // runs from -0.25 to 0.5*19.5 = 9.75.
                _minimum = origin - new Vector2(cellWidth / 2, cellHeight / 2);
                _maximum = origin + new Vector2(cellWidth * (width - 0.5f), cellHeight * (height - 0.5f));
            }
        }
    }

    /// <summary>
    /// Converts a world point at the walk's depth into GUI pixels, with y flipped to GUI's top-down
    /// axis. Returns false when there is no camera or the point is behind it.
    /// </summary>
    private bool Project(Vector2 p, out Vector2 screen)
    {
        screen = Vector2.zero; if (_camera == null) return false;
        var v = _camera.WorldToScreenPoint(new Vector3(p.x, p.y, _walk.Depth));
        screen = new Vector2(v.x, Screen.height - v.y); return v.z > 0;
    }

    private bool MapRect(out Rect rect)
    {
        rect = default;
        if (_maximum.x <= _minimum.x || !Project(_minimum, out var a) || !Project(_maximum, out var b)) return false;
        // The world maximum y projects to the smaller GUI y, so b.y is the top and a.y the bottom.
        rect = Rect.MinMaxRect(a.x, b.y, b.x, a.y);
        return rect.width > 0 && rect.height > 0;
    }

    /// <summary>
    /// Maps the mouse onto the projected map rectangle. Row j is counted up from the bottom edge
    /// (yMax) because grid rows increase with world y. For example, a 200-pixel-wide map with 20
    /// columns and the mouse 55 pixels from its left edge gives i = 5.
    /// </summary>
    private void InspectCell()
    {
        var navigation = _walk.Navigation; if (navigation == null || !MapRect(out var map)) return;
        var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        if (!map.Contains(mouse)) { _hover = "Point at a cell to inspect its sampled blocker."; return; }
        int width = navigation.Nodes.GetLength(0), height = navigation.Nodes.GetLength(1);
        int i = Mathf.Clamp((int)((mouse.x - map.x) / map.width * width), 0, width - 1);
        int j = Mathf.Clamp((int)((map.yMax - mouse.y) / map.height * height), 0, height - 1);
        // Same column-major sampling rule as RefreshMap.
        if (i * height + j >= navigation.Built) { _hover = "Cell " + i + "," + j + ": not sampled yet."; return; }
        _hover = "Cell " + i + "," + j + " " + (navigation.Nodes[i, j].walkable ? "CLEAR" : "BLOCKED")
            + " at " + SpouseProbe.Point(navigation.Nodes[i, j].worldPosition) + "\n"
            + Brief(navigation.Probes[i, j].Summary(), 160);
    }

    private void Save()
    {
        try
        {
            var folder = Path.Combine(Paths.ConfigPath, "MelveLin", "diagnostics");
            Directory.CreateDirectory(folder);
            // The UTC timestamp includes milliseconds, so repeated presses within one second still
            // get distinct file names.
            var path = Path.Combine(folder, "spouse-navigation-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".txt");
            File.WriteAllText(path, _walk.Report(true));
            _saved = "Saved report: " + Path.GetFileName(path);
            Debug.Log("MelveLin spouse navigation report saved: " + path);
        }
        catch (Exception error) { _saved = "Report could not be saved; see BepInEx log."; Debug.LogWarning("MelveLin navigation report export: " + error); }
    }

    private void OnGUI()
    {
        // Drawing only on Repaint events avoids repeating the work for layout and input events.
        if (!_visible || _walk == null || _walk.Disposed || _walk.Offscreen || !Application.isFocused || GameplayGate.GameUiOpen || Event.current.type != EventType.Repaint) return;
        // The GUI state is saved here and restored in finally, so other GUI code is unaffected
        // even if drawing throws.
        var old = GUI.color; var oldMatrix = GUI.matrix; int oldDepth = GUI.depth;
        try
        {
            // The identity matrix keeps the screen-pixel positions from Project aligned regardless
            // of scaling set elsewhere. Depth -9999 puts the overlay in front.
            GUI.matrix = Matrix4x4.identity; GUI.depth = -9999; GUI.color = Color.white;
            if (_text == null) { _text = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true, richText = false }; _text.normal.textColor = Color.white; }
            if (_map != null && MapRect(out var map)) GUI.DrawTexture(map, _map, ScaleMode.StretchToFill, true);
            var diagnostics = _walk.Diagnostics;
            if (diagnostics.Route != null)
                for (int i = 0; i < diagnostics.Route.Length; i += Math.Max(1, diagnostics.Route.Length / 200))
                    Mark(diagnostics.Route[i] + diagnostics.Offset, new Color(0, 1, 1, 0.8f), null, 4);
            Mark(diagnostics.Start + diagnostics.Offset, Color.white, "START", 8);
            Mark(diagnostics.Destination + diagnostics.Offset, Color.yellow, "DESTINATION", 12);
            if (diagnostics.HasExits) { Mark(diagnostics.Right + diagnostics.Offset, Color.magenta, "EXIT R", 8); Mark(diagnostics.Left + diagnostics.Offset, Color.magenta, "EXIT L", 8); }
            if (diagnostics.HasTarget) Mark(diagnostics.Target + diagnostics.Offset, Color.cyan, "TARGET", 10);
            Mark(_walk.Position + diagnostics.Offset, Color.white, "NPC", 7);
            if (diagnostics.FailureProbe.Collider != null) Outline(diagnostics.FailureProbe.Collider.bounds, new Color(1, .5f, 0, 1));
            // The panel shrinks to fit small screens, and its top is kept between 12 and 275
            // pixels.
            float width = Math.Min(480, Screen.width - 24), height = Math.Min(410, Screen.height - 40);
            float top = Math.Min(275, Math.Max(12, Screen.height - height - 25));
            GUI.color = new Color(0, 0, 0, .9f); GUI.DrawTexture(new Rect(12, top, width, height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            var navigation = _walk.Navigation;
            string text = "SPOUSE NAVIGATION — F8 hide/show | F9 save report\n"
                + "Red: blocked | Green: clear | Grey: unsampled\n"
                + "Yellow: destination | Cyan: route/target | Purple: exits\n"
                + diagnostics.Status + " | Grid " + (navigation == null ? "unavailable" : navigation.Built + "/" + navigation.Nodes.Length)
                + "\nMap expansions: " + (navigation == null ? 0 : navigation.Expansions)
                + " | Checked corner turns: " + diagnostics.CornerTurns
                + "\nDestination: " + SpouseProbe.Point(diagnostics.Destination)
                + "\nLast stop: " + (diagnostics.Failure == "" ? "none" : diagnostics.Failure)
                + "\n" + _failure + "\nR: " + Brief(diagnostics.ExitRight, 85)
                + "\nL: " + Brief(diagnostics.ExitLeft, 85) + "\n" + _hover + "\n" + _saved;
            GUI.Label(new Rect(22, top + 8, width - 20, height - 16), text, _text);
        }
        catch (Exception error) { _visible = false; Debug.LogWarning("MelveLin navigation overlay rendering paused: " + error); }
        finally { GUI.color = old; GUI.matrix = oldMatrix; GUI.depth = oldDepth; }
    }

    private void Mark(Vector2 position, Color color, string label, float size)
    {
        // Points behind the camera are not drawn at all.
        if (!Project(position, out var p)) return;
        if (p.x < 0 || p.y < 0 || p.x > Screen.width || p.y > Screen.height)
        {
            // The destination is the spouse's logical target, not always a free
            // tile inside this house. Clamp a prominent marker to the window so
            // an off-screen destination never disappears from the inspector.
            if (label != "DESTINATION") return;
            // The 145-pixel right margin leaves room for the 115-pixel label box drawn to the
            // right of the marker.
            p = new Vector2(Mathf.Clamp(p.x, 8, Screen.width - 145), Mathf.Clamp(p.y, 15, Screen.height - 20));
            label = "DEST off-screen";
        }
        GUI.color = color;
        GUI.DrawTexture(new Rect(p.x - size/2, p.y - size/2, size, size), Texture2D.whiteTexture);
        // A black box is drawn behind the label so it stays readable over the map.
        if (label != null) { GUI.color = Color.black; GUI.DrawTexture(new Rect(p.x + 7, p.y - 9, 115, 20), Texture2D.whiteTexture); GUI.color = color; GUI.Label(new Rect(p.x + 9, p.y - 9, 115, 20), label, _text); }
        GUI.color = Color.white;
    }

    /// <summary>
    /// Projects the 3D bounds' x and y corners and draws four 2-pixel-wide edges between them,
    /// marking the collider that caused the last stop.
    /// </summary>
    private void Outline(Bounds bounds, Color color)
    {
        if (!Project(bounds.min, out var a) || !Project(bounds.max, out var b)) return;
        GUI.color = color;
        GUI.DrawTexture(new Rect(a.x, b.y, b.x-a.x, 2), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(a.x, a.y, b.x-a.x, 2), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(a.x, b.y, 2, a.y-b.y), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(b.x, b.y, 2, a.y-b.y), Texture2D.whiteTexture);
        GUI.color = Color.white;
    }

    /// <summary>
    /// The texture is a native Unity object that is released only by Destroy.
    /// </summary>
    private void OnDestroy() { if (_map != null) Destroy(_map); }

    /// <summary>
    /// Cutting at limit-3 and adding "..." keeps the result at exactly limit characters. For
    /// example, 200 characters with limit 160 becomes 157 characters plus "...".
    /// </summary>
    private static string Brief(string value, int limit)
    {
        return value.Length > limit ? value.Substring(0, limit - 3) + "..." : value;
    }
}
