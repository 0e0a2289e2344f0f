/*
 * Builds a private local walk grid covering two points, fills it a few cells at a time through a
 * supplied clearance callback, and routes across it by calling the game's non-public
 * Pathfinding.FindPath through reflection. The constructor sizes the grid within a 4096-cell
 * budget. BuildStep must be called repeatedly until Ready before Route can return a path.
 * Decoration create and delete events in the same scene restart the fill after a quarter second.
 * When a search finds no path, a flood fill finds which grid edges each endpoint reaches, and the
 * grid grows toward those edges and refills.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using Wish;

namespace MelveLin {
internal sealed class SpouseNativeNavigation : IDisposable {
	private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
	private readonly GameObject _owner;
	private readonly Grid _grid;
	private Node[,] _nodes;
	private readonly Pathfinding _solver;
	private readonly Func<Vector2, Vector2, Vector2[]> _find;
	private readonly Func<Vector2, Vector2, bool> _clear;
	private readonly Func<SpouseProbe> _probe;
	/// <summary>
	/// Parallel to _nodes; holds the probe captured when each cell was filled or later blocked,
	/// reported when an anchor lands on a blocked cell.
	/// </summary>
	private SpouseProbe[,] _probes;
	private int _nx;
	private int _ny;
	private readonly short _scene;
	private int _built;
	/// <summary>
	/// BuildStep does nothing until unscaled time passes this value, so bursts of decoration events
	/// settle before refilling.
	/// </summary>
	private float _changedAt;
	private bool _disposed;
	/// <summary>
	/// Set when one search takes over 4 ms; Route then refuses until a decoration change clears it.
	/// </summary>
	private bool _slow;
	internal int Revision { get; private set; }
	internal int Searches { get; private set; }
	internal int DataVersion { get; private set; }
	internal int Built { get { return _built; } }
	internal Node[,] Nodes { get { return _nodes; } }
	internal SpouseProbe[,] Probes { get { return _probes; } }
	internal string Failure { get; private set; }
	internal SpouseProbe FailureProbe { get; private set; }
	internal double MaxBuildMilliseconds { get; private set; }
	internal double MaxSearchMilliseconds { get; private set; }
	internal double MaxRouteMilliseconds { get; private set; }
	internal bool Ready { get { return _built == _nodes.Length; } }
	internal bool Unsupported { get { return _slow; } }
	/// <summary>
	/// World units added so far per side, indexed 0 left, 1 right, 2 down, 3 up; ExpandEdges tries
	/// the least-grown side first.
	/// </summary>
	private readonly int[] _expandedSides = new int[4];
	internal int Expansions { get; private set; }
	internal string Expansion { get; private set; }
	internal bool AreaLimited { get; private set; }

	internal SpouseNativeNavigation(Vector2 from, Vector2 to, Func<Vector2, Vector2, bool> clear, Func<SpouseProbe> probe = null, bool leisure = false) {
		_clear = clear;
		_probe = probe;
			_scene = ScenePortalManager.ActiveSceneIndex;
		// Y distance is divided by sqrt(2) because rows are stored compressed and BuildStep scales
		// them back. Example: from (0,0) to (10,14.14) gives width 26, height 22, 26*22*4 = 2288
		// cells.
		int width = (int)Math.Ceiling(Math.Abs(to.x - from.x) + 16); int height = (int)Math.Ceiling(Math.Abs(to.y - from.y) / Mathf.Sqrt(2 ) + 12);
		// Each world unit holds 2x2 nodes, hence the factor 4. If the padded size is too big, or
		// leisure is requested, the margin is retried at 8, 6, 4 and 2 until it fits.
		if (leisure || width * height * 4 > 4096) {
			int margin = 8;
			do {
				width = (int)Math.Ceiling(Math.Abs(to.x - from.x)) + margin;
				height = (int)Math.Ceiling(Math.Abs(to.y - from.y) / Mathf.Sqrt(2)) + margin;
				margin -= 2;
			} while (width * height * 4 > 4096 && margin >= 2);
		}
		if (width * height * 4 > 4096) throw new NotSupportedException("The local navigation area is too large for this prototype.");
		_owner = new GameObject("MelveLin private spouse navigation");
		// Any failure here, such as a reflected field being absent, destroys the helper object
		// before rethrowing.
		try {
			_grid = _owner.AddComponent<Grid>(); _grid.nodeRadius = .25f;
			_solver = _owner.AddComponent<Pathfinding>(); _solver.grid = _grid;
			// The grid is centred on the midpoint, with its y also in compressed rows.
			Resize(width, height, new Vector2Int((int)Math.Round((from.x + to.x) / 2), (int)Math.Round((from.y + to.y) / 2 / Mathf.Sqrt(2))));
			_find = (Func<Vector2, Vector2, Vector2[]>)Delegate.CreateDelegate(typeof(Func<Vector2, Vector2, Vector2[]>), _solver, typeof(Pathfinding).GetMethod("FindPath", Private)); GameManager.onDecorationCreated += Changed; GameManager.onDecorationDeleted += Changed;
		} catch {
			UnityEngine.Object.Destroy(_owner);
			throw;
		}
	}
	/// <summary>
	/// Writes a private instance field by name and throws MissingFieldException when the type has
	/// no such field.
	/// </summary>
	private static void Set(object target, string name, object value) { var field = target.GetType().GetField(name, Private); if (field == null) throw new MissingFieldException(target.GetType().Name, name); field.SetValue(target, value); }
	private void Changed(Vector3Int position, Vector2Int size, short scene) { if (scene != _scene) return; _built = 0; _changedAt = Time.unscaledTime + .25f; _slow = false; AreaLimited = false; Revision++; DataVersion++; }

	internal void BuildStep() {
		if (Ready || Time.unscaledTime < _changedAt) return;
		var started = Stopwatch.GetTimestamp(); int done = 0;
		// Fills at most 32 cells per call and also stops after 1 ms. Cells go column by column:
		// with _ny = 44, _built = 45 fills x 1, y 1.
		while (_built < _nodes.Length && done++ < 32) {
			int x = _built / _ny, y = _built % _ny;
			// Spreads the index evenly across gridWorldSize in (_nx - 1) steps from the lower
			// edge, then multiplies y by sqrt(2) to return to world space.
			var point = new Vector2(-_grid.gridWorldSize.x / 2f - .25f + _grid.gridOffset.x + (float)(x * _grid.gridWorldSize.x) / (_nx - 1), (-_grid.gridWorldSize.y / 2f - .25f + _grid.gridOffset.y + (float)(y * _grid.gridWorldSize.y) / (_ny - 1)) * Mathf.Sqrt(2));
			bool walkable = _clear(point, point); _nodes[x, y] = new Node(walkable, point, x, y); _probes[x, y] = _probe != null ? _probe() : new SpouseProbe(); _built++;
			if (Elapsed(started) >= 1) break;
		}

		// DataVersion rises on every call that gets past the guard, even when time ran out after
		// one cell.
		MaxBuildMilliseconds = Math.Max(MaxBuildMilliseconds, Elapsed(started)); DataVersion++;
	}

	internal Vector2[] Route(Vector2 from, Vector2 to) {
		var started = Stopwatch.GetTimestamp(); try { return RouteCore(from, to); } finally { MaxRouteMilliseconds = Math.Max(MaxRouteMilliseconds, Elapsed(started)); }
	}

	private Vector2[] RouteCore(Vector2 from, Vector2 to) {
		// Failure is cleared on each call, and every null return sets a reason.
		Failure = ""; FailureProbe = new SpouseProbe(); if (!Ready) { Failure = "Grid still building"; return null; } if (_slow) { Failure = "Native search exceeded the 4 ms retry limit"; return null; }
		// The start's probe is saved because anchoring the destination overwrites FailureProbe.
		var start = Anchor(from); var startFailure = FailureProbe; var end = Anchor(to);
		if (start == null) { Failure = "No clear start anchor near the NPC"; FailureProbe = startFailure; return null; }
		if (end == null) { Failure = "No clear destination anchor near the captured home position"; return null; }
		var searchStarted = Stopwatch.GetTimestamp(); Searches++; var route = _find(start.worldPosition, end.worldPosition); double elapsed = Elapsed(searchStarted); MaxSearchMilliseconds = Math.Max(MaxSearchMilliseconds, elapsed); if (elapsed > 4) _slow = true;
		// Since && binds tighter than ||, an empty route is accepted only when both anchors share
		// a cell or are orthogonally adjacent.
		if (route == null || route.Length == 0 && start != end && Math.Abs(start.gridX - end.gridX) + Math.Abs(start.gridY - end.gridY) > 1) {
			// A successful expansion still returns null; the caller must keep building and retry
			// once Ready.
			FailureProbe = new SpouseProbe(); if (!_slow && ExpandDisconnected(start, end)) { Failure = "Expanding navigation map toward an open boundary"; return null; }
			Failure = AreaLimited ? "Navigation area limit reached; open passage continues outside the map" : "No connected route between valid start and destination anchors";
			return null;
		}
		// The path runs from the start anchor through the solver's points to the end anchor, then
		// to the exact target.
		var points = new List<Vector2> { start.worldPosition }; points.AddRange(route); points.Add(end.worldPosition); points.Add(to); return points.ToArray();
	}

	/// <summary>
	/// Uses the nearest node only if it lies within 1 unit. Otherwise it picks, among neighbours up
	/// to two cells away, the closest walkable one within 1.5 units (squared 2.25) that has a clear
	/// line from the point.
	/// </summary>
	private Node Anchor(Vector2 point) {
		FailureProbe = new SpouseProbe(); var node = _grid.NodeFromWorldPoint(point);
		if (node == null || (node.worldPosition - point).sqrMagnitude > 1f) { FailureProbe = new SpouseProbe { Kind = "Point outside the grid's supported anchor range", From = point, To = point }; return null; }
		if (node.walkable && _clear(point, node.worldPosition)) return node;
		FailureProbe = node.walkable ? (_probe != null ? _probe() : new SpouseProbe()) : _probes[node.gridX, node.gridY]; Node best = null; float score = 2.25f;
		foreach (var item in _grid.GetNeighbours(node, 2)) { float distance = (item.worldPosition - point).sqrMagnitude; if (item.walkable && distance < score && _clear(point, item.worldPosition)) { best = item; score = distance; } }
		return best;
	}

	/// <summary>
	/// Marks the node under the point unwalkable. With occupancyOnly, it does so only when the
	/// cell's own clearance test now fails. Ignored while building.
	/// </summary>
	internal void Block(Vector2 point, bool occupancyOnly = false) { if (!Ready) return; var node = _grid.NodeFromWorldPoint(point); if (node != null && (!occupancyOnly || !_clear(node.worldPosition, node.worldPosition))) { node.walkable = false; _probes[node.gridX, node.gridY] = _probe != null ? _probe() : new SpouseProbe(); DataVersion++; } }
	internal static double Elapsed(long started) { return (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency; }

	/// <summary>
	/// Can be called more than once; later calls do nothing.
	/// </summary>
	public void Dispose() {
		if (_disposed) return; _disposed = true; GameManager.onDecorationCreated -= Changed; GameManager.onDecorationDeleted -= Changed;
		UnityEngine.Object.Destroy(_owner);
	}

	/// <summary>
	/// Allocates two nodes per world unit on each axis, writes them into Grid's private fields, and
	/// gives the solver a heap sized to the cell count. It then resets the fill so BuildStep
	/// rebuilds every cell.
	/// </summary>
	private void Resize(int width, int height, Vector2Int offset) {
		_nx = width * 2; _ny = height * 2; _nodes = new Node[_nx, _ny]; _probes = new SpouseProbe[_nx, _ny];
		_grid.gridWorldSize = new Vector2Int(width, height); _grid.gridOffset = offset;
		Set(_grid, "grid", _nodes); Set(_grid, "gridSizeX", _nx); Set(_grid, "gridSizeY", _ny); Set(_grid, "nodeDiameter", .5f);
		Set(_solver, "openSet", new Heap<Node>(_nodes.Length)); Set(_solver, "closedSet", new HashSet<Node>());
		_built = 0; _changedAt = 0; AreaLimited = false; DataVersion++;
	}

	/// <summary>
	/// Tries sides both endpoints reach first, then sides either reaches. AreaLimited means some
	/// edge was reachable but no growth fit the budget.
	/// </summary>
	private bool ExpandDisconnected(Node start, Node end) {
		int startEdges = ReachableEdges(_nodes, start); int endEdges = ReachableEdges(_nodes, end);
		if (ExpandEdges(startEdges & endEdges) || ExpandEdges(startEdges | endEdges)) return true;
		AreaLimited = (startEdges | endEdges) != 0; return false;
	}
	private bool ExpandEdges(int edges) {
		int attempted = 0;
		for (int attempt = 0; attempt < 4; attempt++) {
			int side = -1;
			for (int index = 0; index < 4; index++) if ((edges & 1 << index) != 0 && (attempted & 1 << index) == 0 && (side < 0 || _expandedSides[index] < _expandedSides[side])) side = index;
			if (side < 0) break; attempted |= 1 << side;
			// Tries growth of 8, then 4, then 2 units, taking the first that fits. The offset
			// moves half the step toward that side so the opposite edge stays put. Example: a
			// right step of 8 on width 20 gives width 28 and offset.x + 4.
			for (int step = 8; step >= 2; step /= 2) {
				int width = _grid.gridWorldSize.x + (side < 2 ? step : 0); int height = _grid.gridWorldSize.y + (side >= 2 ? step : 0);
				if (width * height * 4 > 4096) continue;
				var offset = _grid.gridOffset; if (side < 2) offset.x += side == 0 ? -step / 2 : step / 2; else offset.y += side == 2 ? -step / 2 : step / 2;
				Resize(width, height, offset); Revision++; Expansions++; _expandedSides[side] += step; Expansion = "Expanded " + new[] { "left", "right", "down", "up" }[side] + "; " + _nodes.Length + " / 4096 cells"; return true;
			}
		}
		return false;
	}
	/// <summary>
	/// Breadth-first fill over walkable 8-neighbours, using flat index x*height+y. Returns a
	/// bitmask of touched edges: 1 left, 2 right, 4 bottom, 8 top. Returns 0 for a null or blocked
	/// start.
	/// </summary>
	internal static int ReachableEdges(Node[,] nodes, Node start) {
		if (start == null || !start.walkable) return 0;
		int width = nodes.GetLength(0), height = nodes.GetLength(1), edges = 0, count = 0, last = 0; bool[] found = new bool[nodes.Length]; int[] queue = new int[nodes.Length];
		int at = start.gridX * height + start.gridY; found[at] = true; queue[count++] = at;
		while (last < count) {
			int current = queue[last++]; int x = current / height, y = current % height;
			if (x == 0) edges |= 1; if (x == width - 1) edges |= 2; if (y == 0) edges |= 4; if (y == height - 1) edges |= 8;
			for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) {
				int nx = x + dx, ny = y + dy;
				if (nx >= 0 && ny >= 0 && nx < width && ny < height) { int index = nx * height + ny; if (!found[index] && nodes[nx, ny].walkable) { found[index] = true; queue[count++] = index; } }
			}
		}
		return edges;
	}
}
}
