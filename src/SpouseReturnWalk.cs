/*
 * Moves an NPC to a destination by handing one waypoint at a time to the NPC's own path motor,
 * after checking each leg with box overlaps and box casts sized to the NPC's footprint. Routes
 * come from SpouseNativeNavigation. Before any movement a route is compressed, or smoothed for
 * leisure walks, and then validated in time-sliced batches. Tick runs this state machine every
 * frame, while BeforePhysics and AllowNativeStep can veto single physics steps. When the house
 * unloads, LeaveScene suspends physics and AdvanceOutside moves a virtual position along the
 * remaining points; EnterScene puts the body back there and rebuilds navigation. Failures go
 * through Wait, which stops the motor, drops the route and schedules a retry five seconds later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using Wish;

namespace MelveLin;

/// <summary>Drives the native NPC motor along a footprint-checked route, continuing progress while the house is unloaded.</summary>
internal sealed class SpouseReturnWalk : IDisposable
{
    private readonly NPCAI _npc;
    private readonly NPCAI _real;
    private readonly Vector2 _destination;
    private readonly bool _leisure;
    private readonly Rigidbody2D _body;
    private readonly BoxCollider2D _box;
    private readonly Vector2 _size, _offset;
    /// <summary>
    /// Shared result buffers for the non-allocating queries in Clear. A query that fills all 64
    /// slots is rejected, because further hits may have been dropped.
    /// </summary>
    private readonly Collider2D[] _overlaps = new Collider2D[64];
    private readonly RaycastHit2D[] _hits = new RaycastHit2D[64];
    /// <summary>
    /// Holds the ignore-collision flag each bed collider had before BedCollisions(true) changed it,
    /// so that BedCollisions(false) can restore exactly that flag.
    /// </summary>
    private readonly Dictionary<Collider2D, bool> _bedCollisions = new();
    /// <summary>
    /// Holds the ignore-collision flag each player collider had before Blocks told the footprint to
    /// ignore it; LeaveScene and Dispose restore these flags.
    /// </summary>
    private readonly Dictionary<Collider2D, bool> _playerCollisions = new();
    /// <summary>
    /// Includes triggers so that leisure queries report trigger colliders; Blocks then counts a
    /// trigger only when it sits under a ScenePortalSpot.
    /// </summary>
    private static readonly ContactFilter2D LeisureFilter = new() { useTriggers = true };
    private SpouseNativeNavigation? _navigation;
    private readonly SpouseWalkTelemetry _telemetry;
    /// <summary>
    /// _hasExit means _exitTarget holds a bed-side exit that has already been chosen; the
    /// constructor overwrites _leavingBed from whether a bed was given.
    /// </summary>
    private bool _offscreen, _leavingBed = true, _hasExit;
    private Decoration? _bed;
    /// <summary>
    /// Number of entries of _points already checked by ValidateTravel; the route is fully checked
    /// only when this equals _points.Length.
    /// </summary>
    private int _validated;
    private Vector2[]? _points;
    /// <summary>
    /// Raw leisure route and its smoothed copy, both built across several ticks. _leisureCursor is
    /// the raw index last accepted and _leisureCandidate is the raw index tried next.
    /// </summary>
    private Vector2[]? _leisureRaw;
    private List<Vector2>? _leisureSmooth;
    private int _leisureCursor, _leisureCandidate;
    private Vector2 _target;
    /// <summary>
    /// _index is the next waypoint in _points, _revision is the navigation revision the current
    /// route was built against, and _guardTurns counts the corner repairs BeforePhysics made on
    /// this route, which it caps at four.
    /// </summary>
    private int _index = 0, _revision, _guards, _guardTurns;
    private bool _moving, _paused, _disposed = false, _conversationPause, _faulted;
    private bool _blockedEpisode;
    /// <summary>
    /// _retry is the unscaled time before which no new route is attempted, _progressAt is the last
    /// time the NPC moved more than 0.1 units, and _resumeAt ends the hold after a conversation.
    /// </summary>
    private float _retry, _progressAt, _resumeAt;
    /// <summary>
    /// _safeAt is the last position from which a predicted physics step was clear, and _retreatFrom
    /// is where a retreat toward it began.
    /// </summary>
    private Vector2 _progressPosition, _lastPosition, _safeAt, _retreatFrom;
    private Vector2 _exitTarget;
    /// <summary>
    /// _ignoredRetreat is non-null only inside StepClear during a retreat, so that Blocks skips
    /// that one collider.
    /// </summary>
    private Collider2D? _retreatCollider, _ignoredRetreat;
    private bool _hasSafeAt, _retreating;
    private float _retreatBudget;
    private int _travelIndex;
    private Vector2 _travelPosition;
    private Vector2[]? _travelPoints;
    /// <summary>
    /// _travelBudget is the distance still available to cover offscreen, and _travelSpeed is the
    /// distance gained per unit of time passed to AdvanceOutside.
    /// </summary>
    private float _travelBudget, _travelSpeed;
    private int _trips;
    private float _outsideSeconds;
    private double _maxGuardMs, _diagnosticMs, _maxDiagnosticMs;
    private Vector2 _checkFrom;
    /// <summary>
    /// An AdvanceOutside call only leaves budget over with points remaining when its eight-segment
    /// cap stops the loop; a partial segment sets the budget to zero. So this is true only after
    /// that cap is hit.
    /// </summary>
    internal bool CatchingUp => _offscreen && _travelPoints != null && _travelIndex < _travelPoints.Length && _travelBudget > 0;
    internal bool Offscreen => _offscreen;
    internal bool NeedsBed => _leavingBed;
    /// <summary>
    /// Checks legs from _checkFrom to each following point, at most eight per call and stopping
    /// once Elapsed reaches 1 (the measure reported elsewhere in milliseconds). It returns false
    /// until the whole route is checked, so Tick resumes the check on a later frame.
    /// </summary>
    private bool ValidateTravel()
    {
        // The first leg starts at the bed exit when leaving bed, because the walk from the bed to
        // that exit is checked separately with the bed ignored.
        if (_validated == 0)
            _checkFrom = _leavingBed ? _exitTarget : Position;
        long started = Stopwatch.GetTimestamp();
        int advanced = 0;
        while (_validated < _points!.Length && advanced++ < 8)
        {
            Vector2 span = _points[_validated];
            bool clear = Clear(_checkFrom, span, false);
            SpouseProbe probe = Diagnostics.LastProbe;
            bool corner = false;
            // For a diagonal leg, the code tries an L-shaped detour, horizontal first and then
            // vertical first, and uses it even when the direct leg is clear. For example, a leg
            // from (0,0) to (2,1) becomes the legs to (2,0) and then to (2,1) if both are clear.
            if (Math.Abs(span.x - _checkFrom.x) > .0001f && Math.Abs(span.y - _checkFrom.y) > .0001f)
                foreach (Vector2 turn in new[] { new Vector2(span.x, _checkFrom.y), new Vector2(_checkFrom.x, span.y) })
                    if (Clear(_checkFrom, turn, false) && Clear(turn, span, false))
                    {
                        List<Vector2> route = new(_points);
                        // The turn is inserted at the current check index and counted as checked
                        // here; the span itself is counted by the increment below, so the count
                        // stays aligned with the longer array.
                        route.Insert(_validated, turn);
                        _points = route.ToArray();
                        _validated++;
                        Diagnostics.CornerTurns++;
                        corner = true;
                        break;
                    }
            if (!corner && !clear)
            {
                // The failed point is reported to the navigation so that a later route can avoid
                // it; Wait then drops the route.
                _navigation!.Block(span, false);
                Wait("Planned route segment failed the footprint check", probe);
                return false;
            }
            _checkFrom = span;
            _validated++;
            if (SpouseNativeNavigation.Elapsed(started) >= 1) break;
        }
        Diagnostics.Route = _points;
        if (_validated < _points.Length)
        {
            Diagnostics.Status = "Checking return route";
            return false;
        }
        return true;
    }
    /// <summary>
    /// Keeps the remaining route only if it is fully validated and built against the current
    /// navigation revision. Otherwise the travel list is empty and the NPC stays put while
    /// offscreen.
    /// </summary>
    internal void LeaveScene()
    {
        if (_offscreen || _disposed) return;
        _travelPosition = Position;
        _travelIndex = 0;
        _travelBudget = 0;
        // Uses the same speed formula as CaptureShared. For example, move speed 2, multiplier 1
        // and daySpeed 1 give 2/60, about 0.033 distance per time unit.
        _travelSpeed =
            _npc._pathMoveSpeed * _npc._moveSpeedMultiplier * PlaySettingsManager.PlaySettings.daySpeed / 60;
        List<Vector2> remainder = new();
        if (!_faulted && _points != null && _validated == _points.Length && _navigation != null &&
            _navigation.Revision == _revision)
        {
            if (_leavingBed && _hasExit) remainder.Add(_exitTarget);
            for (int i = _index; i < _points.Length; i++)
            {
                // Leading points that lie on the current position are skipped; once any point has
                // been kept, later points are all kept.
                if (remainder.Count == 0 && (_points[i] - _travelPosition).sqrMagnitude <= 1e-6f) continue;
                remainder.Add(_points[i]);
            }
            // An empty remainder counts as arrival only within 0.1 units of the destination (0.01
            // squared).
            if (remainder.Count == 0 && (_travelPosition - _destination).sqrMagnitude <= .01f) Returned = true;
        }
        _travelPoints = remainder.ToArray();
        Stop();
        BedCollisions(false);
        // Player-collision ignore flags changed by Blocks are restored before physics is
        // suspended, because the navigation, bed and buffers are released below.
        foreach (KeyValuePair<Collider2D, bool> pair in _playerCollisions)
            if (pair.Key != null) Physics2D.IgnoreCollision(_box!, pair.Key, pair.Value);
        _playerCollisions.Clear();
        _body!.simulated = false;
        _offscreen = true;
        Diagnostics.Status = Returned ? "Arrived during house exit" : "Continuing outside the loaded house";
        _trips++;
        // Telemetry records only the first two house exits; _trips still counts every exit for the
        // report.
        if (_trips <= 2) _telemetry.Record("scene-left", _trips.ToString(), false);
        if (_navigation != null)
        {
            _navigation.Dispose();
            _navigation = null;
        }
        _bed = null;
        Array.Clear(_overlaps, 0, _overlaps.Length);
        Array.Clear(_hits, 0, _hits.Length);
        _retreating = _hasSafeAt = false;
        _retreatCollider = null;
        Diagnostics.LastProbe = default;
        Diagnostics.FailureProbe = default;
    }
    /// <summary>
    /// Spends elapsed time as distance along the travel points. Negative, NaN or infinite inputs
    /// are ignored, and outside seconds keep accumulating even after the points run out.
    /// </summary>
    internal void AdvanceOutside(float seconds)
    {
        if (!_offscreen || _disposed || Returned || seconds < 0 || float.IsNaN(seconds) ||
            float.IsInfinity(seconds) || _travelPoints == null) return;
        _outsideSeconds += seconds;
        if (_travelIndex >= _travelPoints.Length) return;
        _travelBudget += seconds * _travelSpeed;
        int advanced = 0;
        while (_travelIndex < _travelPoints.Length && _travelBudget > 0 && advanced++ < 8)
        {
            Vector2 delta = _travelPoints[_travelIndex] - _travelPosition;
            // Vertical distance is divided by 1.3, so moving vertically costs less; a delta of (0,
            // 1.3) costs 1.
            float distance = new Vector2(delta.x, delta.y / 1.3f).magnitude;
            if (distance > _travelBudget)
            {
                // A segment longer than the budget is walked partway. With budget 0.5 and a
                // segment costing 2, the position moves a quarter of the delta and the budget
                // becomes 0.
                _travelPosition += delta * (_travelBudget / distance);
                _travelBudget = 0;
                return;
            }
            _travelPosition = _travelPoints[_travelIndex++];
            _travelBudget -= distance;
            // Reaching any point ends bed-leaving, since LeaveScene puts the exit target first
            // when one was chosen.
            if (_leavingBed) _leavingBed = false;
        }
        // An empty travel list never sets Returned here; only LeaveScene's destination check can
        // do that.
        if (_travelPoints.Length > 0 && _travelIndex == _travelPoints.Length)
        {
            Returned = true;
            Diagnostics.Status = "Arrived while house unloaded";
        }
    }
    /// <summary>
    /// Places the body at the virtual position and rebuilds a route from the unvisited points.
    /// _validated returns to zero, so the whole remainder is checked again against fresh navigation
    /// before the NPC moves.
    /// </summary>
    internal void EnterScene(Decoration bed)
    {
        if (!_offscreen || _disposed || Returned) return;
        _bed = bed;
        // A null bed cancels bed-leaving, so the first remaining point is then treated as an
        // ordinary waypoint instead of an exit.
        _leavingBed = _leavingBed && bed != null;
        _npc.transform.position = new Vector3(_travelPosition.x, _travelPosition.y, _npc.transform.position.z);
        _body!.position = _travelPosition;
        _lastPosition = _travelPosition;
        List<Vector2> remainder = new();
        for (int i = _travelIndex; i < _travelPoints!.Length; i++) remainder.Add(_travelPoints[i]);
        _hasExit = _leavingBed && remainder.Count > 0;
        if (_hasExit)
        {
            _exitTarget = remainder[0];
            remainder.RemoveAt(0);
        }
        _points = remainder.Count > 0 ? remainder.ToArray() : null;
        _index = _validated = _revision = 0;
        _guardTurns = 0;
        _retry = _resumeAt = 0;
        _conversationPause = _paused = false;
        _travelPoints = null;
        _offscreen = false;
        _navigation = new SpouseNativeNavigation(_travelPosition, _destination,
            (a, c) => Clear(a, c, false), () => Diagnostics.LastProbe, false);
        _body.velocity = Vector2.zero;
        _body.simulated = true;
        Diagnostics.Status = "Checking remaining route after house re-entry";
        if (_trips <= 2) _telemetry.Record("scene-returned", _trips.ToString(), false);
    }
    internal SpouseNativeNavigation? Navigation => _navigation;
    /// <summary>
    /// Gives the virtual position while offscreen; otherwise it prefers the physics body, then the
    /// transform, and then the last recorded position.
    /// </summary>
    internal Vector2 Position => _offscreen ? _travelPosition :
        (_body != null ? _body.position : (_npc == null ? _lastPosition : (Vector2)_npc.transform.position));
    internal float Depth => _npc.transform.position.z;
    internal bool Disposed => _disposed;
    internal string Motor => _offscreen
        ? "Offscreen route progress; native motor and physics suspended"
        : _npc != null && _body != null
            ? "state=" + _npc.AIState + "; CanMove=" + _npc.CanMove + "; simulated=" + _body.simulated +
              "; velocity=" + SpouseProbe.Point(_body.velocity) + "; physics root=" +
              SpouseProbe.Point(_body.position) + "; displayed root=" +
              SpouseProbe.Point(_npc.transform.position)
            : "Native actor/body unavailable";
    internal bool Returned { get; private set; }
    internal bool Waiting { get; private set; }
    internal int BlockedEpisode { get; private set; }
    internal string? WaitingMessage { get; private set; }
    internal readonly SpouseWalkDiagnostics Diagnostics = new();
    internal bool Moving => _moving && !_paused && !_disposed && !_offscreen;
    /// <summary>
    /// Takes the footprint from the NPC's BoxCollider2D, resets the native motor, creates
    /// navigation and registers the safety and debug components. Missing collider or body throws.
    /// </summary>
    internal SpouseReturnWalk(NPCAI npc, NPCAI real, Decoration bed, Vector2 destination, bool leisure = false)
    {
        _npc = npc;
        _real = real;
        _bed = bed;
        _destination = destination;
        _leisure = leisure;
        _leavingBed = bed != null;
        _lastPosition = npc.transform.position;
        _telemetry = new(() => Diagnostics.Capture(_navigation, Position, Motor, ReportFooter()), leisure);
        _box = npc.GetComponent<BoxCollider2D>();
        _body = npc.GetComponent<Rigidbody2D>();
        if (_box == null || _body == null) throw new InvalidOperationException("The spouse's walking footprint is unavailable.");
        Vector3 scale = npc.transform.lossyScale;
        // A trigger box is replaced by a fixed feet-level size and offset, while the trigger
        // itself is left untouched.
        Vector2 boxSize = _box.isTrigger ? new(.75f, 0.47140452f) : _box.size, boxOffset =
            _box.isTrigger ? new(0, 0.23570226f) : _box.offset;
        // The footprint is scaled by the lossy scale and widened by 0.24 on each axis, a margin of
        // 0.12 per side. Abs keeps a mirrored scale from giving a negative size.
        _size = new(Math.Abs(boxSize.x * scale.x) + .24f, Math.Abs(boxSize.y * scale.y) + .24f);
        _offset = new(boxOffset.x * scale.x, boxOffset.y * scale.y);
        Diagnostics.FootprintSource = _box.isTrigger
            ? "Feet-level navigation proxy (native interaction trigger preserved)"
            : "Native solid BoxCollider2D";
        Diagnostics.Start = npc.transform.position;
        Diagnostics.Destination = destination;
        Diagnostics.Footprint = _size;
        Diagnostics.Offset = _offset;
        _npc.CancelPath();
        _npc.CanMove = true;
        _npc.OverrideFacingDirection = false;
        _npc.animation = 0;
        _npc.freezeMovementAnimation = false;
        _npc._pathMoveSpeed = 2;
        _body.velocity = Vector2.zero;
        _body.simulated = true;
        try
        {
            // A leisure walk whose destination footprint is blocked never builds navigation;
            // TickCore then stops at its leisure-waiting check on every tick.
            if (leisure && !Clear(destination, destination, false))
            {
                Waiting = true;
                Diagnostics.Status = "Optional indoor destination unavailable";
            }
            else _navigation = new SpouseNativeNavigation(Position, destination,
                (a, b) => Clear(a, b, false), () => Diagnostics.LastProbe, leisure);
        }
        catch (NotSupportedException)
        {
            // A NotSupportedException raised while building navigation leaves the walk waiting,
            // with no navigation and its first obstruction episode counted.
            Waiting = true;
            _blockedEpisode = true;
            BlockedEpisode = 1;
            WaitingMessage = "Currently unsupported return area. Your spouse will wait here.";
            Diagnostics.Wait("Requested grid exceeds the prototype area limit", default, Position);
            _telemetry.Record("blocked", Diagnostics.Failure, false);
        }
        (npc.gameObject.GetComponent<SpouseWalkSafety>() ??
                npc.gameObject.AddComponent<SpouseWalkSafety>()).Walk = this;
        SpouseWalkDebugView.Attach(npc.gameObject, this);
        _telemetry.Record("started", "", false);
    }
    /// <summary>
    /// Decides whether a collider stops the footprint. Inactive colliders never do, and triggers do
    /// only during leisure walks when under a ScenePortalSpot. Player colliders never block but are
    /// set to be ignored by the solid footprint, with their prior flag saved once. The NPC, the
    /// second actor and their children are excluded, and bed parts are excluded only when ignoreBed
    /// is set.
    /// </summary>
    private bool Blocks(Collider2D collider, bool ignoreBed)
    {
        if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) return false;
        if (collider.isTrigger)
            return _leisure && collider.GetComponentInParent<ScenePortalSpot>() != null;
        if (collider == _ignoredRetreat) return false;
        if (collider.GetComponentInParent<Player>() != null)
        {
            if (!_box!.isTrigger && !_playerCollisions.ContainsKey(collider))
            {
                _playerCollisions.Add(collider, Physics2D.GetIgnoreCollision(_box, collider));
                Physics2D.IgnoreCollision(_box, collider, true);
            }
            return false;
        }
        Transform transform = collider.transform;
        if (transform == _npc.transform || transform.IsChildOf(_npc.transform) ||
            (_real != null && (transform == _real.transform || transform.IsChildOf(_real.transform))))
            return false;
        // Any other enabled solid collider blocks.
        return !ignoreBed || (transform != _bed!.transform && !transform.IsChildOf(_bed.transform));
    }
    /// <summary>
    /// A leg passes only if three checks find nothing blocking: the footprint at the start, a box
    /// sweep along the leg and the footprint at the end. Leisure walks first require the segment to
    /// stay on the house floor layout. Each rejection records its reason and collider in
    /// Diagnostics.
    /// </summary>
    private bool Clear(Vector2 from, Vector2 to, bool ignoreBed)
    {
        Diagnostics.BeginProbe(from, to);
        if (_leisure && !NpcIndoorLayout.Segment(from, to)) return Diagnostics.Reject("Outside native house floor", null);
        Vector2 delta = to - from;
        float distance = delta.magnitude;
        int count = _leisure
            ? Physics2D.OverlapBox(from + _offset, _size, 0, LeisureFilter, _overlaps)
            : Physics2D.OverlapBoxNonAlloc(from + _offset, _size, 0, _overlaps);
        if (count >= _overlaps.Length) return Diagnostics.Reject("Overlap result buffer full (64 hits)", null);
        for (int i = 0; i < count; i++)
            if (Blocks(_overlaps[i], ignoreBed))
                return Diagnostics.Reject("Footprint overlaps solid collider", _overlaps[i]);
        // A zero-length leg needs only the start overlap, which is how callers test whether a
        // single spot is free.
        if (distance < 1e-4f) return true;
        count = _leisure
            ? Physics2D.BoxCast(from + _offset, _size, 0, delta / distance, LeisureFilter, _hits, distance)
            : Physics2D.BoxCastNonAlloc(from + _offset, _size, 0, delta / distance, _hits, distance);
        if (count >= _hits.Length) return Diagnostics.Reject("Sweep result buffer full (64 hits)", null);
        for (int i = 0; i < count; i++)
            if (Blocks(_hits[i].collider, ignoreBed))
                return Diagnostics.Reject("Footprint sweep hits solid collider", _hits[i].collider);
        count = _leisure
            ? Physics2D.OverlapBox(to + _offset, _size, 0, LeisureFilter, _overlaps)
            : Physics2D.OverlapBoxNonAlloc(to + _offset, _size, 0, _overlaps);
        if (count >= _overlaps.Length) return Diagnostics.Reject("Landing overlap buffer full (64 hits)", null);
        for (int i = 0; i < count; i++)
            if (Blocks(_overlaps[i], ignoreBed))
                return Diagnostics.Reject("Landing footprint overlaps solid collider", _overlaps[i]);
        return true;
    }

    /// <summary>
    /// Builds bounds from the bed position and its enabled solid colliders, then tries one exit to
    /// the right and one to the left at the start height. Each candidate lies past the bounds by
    /// half the footprint plus 0.2, corrected for the offset. For example, max.x 3, width 1 and
    /// offset 0 give a right exit at x = 3.7.
    /// </summary>
    private bool Exit(Vector2 start, out Vector2 exit)
    {
        Bounds bounds = new(_bed!.transform.position, Vector3.zero);
        foreach (Collider2D c in _bed.GetComponentsInChildren<Collider2D>())
            if (c.enabled && !c.isTrigger) bounds.Encapsulate(c.bounds);
        Vector2[] exits = { new(
              bounds.max.x + _size.x * .5f + .2f - _offset.x, start.y),
                            new(bounds.min.x - _size.x * .5f -
                              .2f - _offset.x, start.y) };
        exit = start;
        bool found = false;
        float best = float.MaxValue;
        for (int index = 0; index < exits.Length; index++)
        {
            Vector2 candidate = exits[index];
            float d = (candidate - start).sqrMagnitude;
            // Candidates more than 8 units away (64 squared) are skipped, as are candidates no
            // nearer than one already accepted; of the clear candidates the nearest wins.
            if (d >= best || d > 64)
            {
                Diagnostics.Exit(index == 0, candidate, "Not checked: farther than chosen exit or beyond limit",
                    default);
                continue;
            }
            if (!Clear(candidate, candidate, false))
            {
                Diagnostics.Exit(index == 0, candidate, "Exit landing blocked", Diagnostics.LastProbe);
                continue;
            }
            // The walk to the exit ignores the bed, because the NPC starts inside the bed's
            // colliders.
            if (!Clear(start, candidate, true))
            {
                Diagnostics.Exit(index == 0, candidate, "Exit travel blocked", Diagnostics.LastProbe);
                continue;
            }
            Diagnostics.Exit(index == 0, candidate, "Clear", default);
            best = d;
            exit = candidate;
            found = true;
        }
        return found;
    }

    /// <summary>
    /// Makes the solid footprint ignore the bed's solid colliders, or restores their saved flags. A
    /// trigger footprint has no physical contact, so it is left alone.
    /// </summary>
    private void BedCollisions(bool ignore)
    {
        if (_box == null)
        {
            _bedCollisions.Clear();
            return;
        }
        if (_box.isTrigger) return;
        if (ignore)
        {
            foreach (Collider2D c in _bed!.GetComponentsInChildren<Collider2D>())
                if (c != null && !c.isTrigger && !_bedCollisions.ContainsKey(c))
                {
                    _bedCollisions.Add(c, Physics2D.GetIgnoreCollision(_box, c));
                    Physics2D.IgnoreCollision(_box, c, true);
                }
        }
        else
        {
            foreach (KeyValuePair<Collider2D, bool> pair in _bedCollisions)
                if (pair.Key != null) Physics2D.IgnoreCollision(_box, pair.Key, pair.Value);
            _bedCollisions.Clear();
        }
    }

    /// <summary>
    /// Wraps TickCore with timing. The sample passed to telemetry subtracts the time telemetry and
    /// Wait diagnostics measured during the tick, clamped at zero.
    /// </summary>
    internal void Tick(bool paused, bool talking = false)
    {
        if (_disposed || Returned || _faulted || _offscreen) return;
        long started = Stopwatch.GetTimestamp();
        double netBefore = _telemetry.MainMilliseconds;
        double diagnosticsBefore = _diagnosticMs;
        try
        {
            TickCore(paused, talking);
        }
        finally
        {
            double total = SpouseNativeNavigation.Elapsed(started);
            _telemetry.Sample(Time.unscaledDeltaTime, total, _paused || Time.deltaTime <= 0,
                Math.Max(0,
                total - (_telemetry.MainMilliseconds - netBefore) - (_diagnosticMs - diagnosticsBefore)));
            if (!_paused && Time.deltaTime > 0) _telemetry.WholeTick(SpouseNativeNavigation.Elapsed(started));
        }
    }

    /// <summary>
    /// Handles, in order: pause, leisure waiting, the post-conversation hold, retreat, route
    /// invalidation, map building, motor progress, the retry delay, bed exit choice, route building
    /// and validation, the bed exit leg, arrival, and finally the next leg.
    /// </summary>
    private void TickCore(bool paused, bool talking)
    {
        _lastPosition = Position;
        _paused = paused || talking;
        // The first unpaused tick after talking starts a two-second hold (lines below) before the
        // walk resumes.
        if (talking) _conversationPause = true;
        if (_paused || Time.deltaTime <= 0)
        {
            Diagnostics.Status = talking ? "Talking (expected pause)" : "Paused by UI or focus";
            Stop();
            return;
        }
        if (_leisure && Waiting)
        {
            Stop();
            return;
        }
        if (_conversationPause)
        {
            _conversationPause = false;
            _resumeAt = Time.unscaledTime + 2;
        }
        if (Time.unscaledTime < _resumeAt)
        {
            _paused = true;
            Diagnostics.Status = "Resuming after conversation";
            Stop();
            return;
        }
        if (_retreating)
        {
            _retreatBudget -= Time.deltaTime;
            Vector2 gap = _safeAt - Position;
            // A retreat ends once the motor is idle, within 0.1 of the safe point and the
            // footprint there is clear. The route is then dropped so that planning restarts from
            // that spot.
            if (_npc.AIState == AIState.Idle && gap.sqrMagnitude <= .01f && Clear(Position, Position, false))
            {
                _retreating = false;
                Stop();
                _points = null;
                _hasExit = false;
                _retry = 0;
            }
            else
            {
                // The retreat budget is one second of game time; running out turns the retreat
                // into a normal wait.
                if (_retreatBudget <= 0)
                {
                    _retreating = false;
                    Wait("Short return to the last clear position did not finish", Diagnostics.LastProbe);
                    return;
                }
                if (!_moving) Start(_safeAt);
                return;
            }
        }
        if (_navigation == null) return;
        // A revision change means the navigation data changed, for example after Block, so the
        // current route is discarded.
        if (_navigation.Revision != _revision)
        {
            _revision = _navigation.Revision;
            Stop();
            _points = null;
            _hasExit = false;
            _retry = 0;
        }
        if (_points == null)
        {
            _navigation.BuildStep();
            if (!_navigation.Ready)
            {
                Diagnostics.Status = "Building navigation map";
                return;
            }
        }
        Vector2 position = Position;
        if (_moving)
        {
            Vector2 moved = position - _progressPosition;
            // Progress means moving more than 0.1 units since the last mark; it also ends the
            // current obstruction episode, so the next Wait counts a new one.
            if (moved.sqrMagnitude > .01f)
            {
                _progressPosition = position;
                _progressAt = Time.unscaledTime;
                _blockedEpisode = false;
            }
            if (_npc.AIState == AIState.Idle)
            {
                Stop();
                // An idle motor more than 0.2 units from its target (0.04 squared) counts as a
                // failed leg, not an arrival.
                if ((_target - position).sqrMagnitude > .04f)
                {
                    Wait("Native motor stopped before reaching its target", default);
                    return;
                }
                // Finishing the exit leg does not advance _index, because the exit target is kept
                // outside _points.
                if (_leavingBed)
                {
                    _leavingBed = false;
                    BedCollisions(false);
                }
                else _index++;
            }
            else
            {
                if (Time.unscaledTime - _progressAt > 2)
                    Wait("Native motor made no measurable progress for two seconds", default);
                return;
            }
        }
        if (Time.unscaledTime < _retry)
        {
            Diagnostics.Status = "Waiting for retry";
            return;
        }
        // The bed exit is chosen once per route; Wait clears _hasExit, so it is chosen again after
        // a failure.
        if (_leavingBed && !_hasExit)
        {
            if (!Exit(position, out _exitTarget))
            {
                Wait("No valid bed-side exit (see both exit results)", Diagnostics.LastProbe);
                return;
            }
            _hasExit = true;
        }
        if (_points == null)
        {
            Vector2 origin = _leavingBed ? _exitTarget : position;
            Vector2[]? route = _navigation.Route(origin, _destination);
            if (route == null)
            {
                // A null route while the map is still growing is not a failure, so the status is
                // updated without waiting.
                if (!_navigation.Ready)
                {
                    Waiting = false; Diagnostics.Status = "Expanding navigation map";
                    Diagnostics.Route = null;
                    return;
                }
                Wait(_navigation.Failure, _navigation.FailureProbe);
                return;
            }
            // Normal routes are compressed; leisure routes stay raw so that PrepareLeisureRoute
            // can smooth them first. Its first candidate is raw index min(15, length - 1).
            _points = _leisure ? route : Compress(origin, route);
            if (_leisure)
            {
                _leisureRaw = route;
                _leisureSmooth = new();
                _leisureCursor = -1;
                _leisureCandidate = Math.Min(15, route.Length - 1);
            }
            _index = 0;
            _guardTurns = 0;
            _validated = 0;
            _checkFrom = origin;
            Diagnostics.Route = route;
        }
        if (_leisureRaw != null && !PrepareLeisureRoute()) return;
        if (!ValidateTravel()) return;
        if (_leavingBed)
        {
            // The bed leg is rechecked from the live position every tick before the motor starts;
            // bed collisions are ignored only for this leg and restored when the motor reaches the
            // exit.
            if (!Clear(position, _exitTarget, true) || !Clear(_exitTarget, _exitTarget, false))
            {
                Wait("Bed-side exit changed while away", Diagnostics.LastProbe);
                return;
            }
            BedCollisions(true);
            Start(_exitTarget);
            return;
        }
        if (_index >= _points.Length)
        {
            Diagnostics.Status = "Arrived";
            Returned = true;
            Stop();
            return;
        }
        // Each leg is checked again from the real position; a corner detour is tried before the
        // point is blocked and the walk waits.
        if (!Clear(position, _points[_index], false))
        {
            SpouseProbe failure = Diagnostics.LastProbe;
            if (!TurnCorner(position, _points[_index]))
            {
                Diagnostics.LastProbe = failure;
                _navigation.Block(_points[_index], false);
                Wait("Planned route segment failed the footprint check", failure);
                return;
            }
        }
        Start(_points[_index]);
    }
    /// <summary>
    /// Smooths the raw leisure route by line of sight. From the last accepted point it tries a raw
    /// point up to 16 ahead and steps back one at a time until a leg is clear. For example, with 40
    /// raw points it accepts indices 15, 31 and 39 when each is visible. Every retry counts toward
    /// the eight-step and time limits per call.
    /// </summary>
    private bool PrepareLeisureRoute()
    {
        long started = Stopwatch.GetTimestamp();
        int advanced = 0;
        while (_leisureCursor < _leisureRaw!.Length - 1 && advanced++ < 8)
        {
            Vector2 from = _leisureSmooth!.Count == 0 ? Position : _leisureSmooth[^1];
            Vector2 candidate = _leisureRaw[_leisureCandidate];
            bool clear = Clear(from, candidate, false);
            // Only when even the adjacent raw point is blocked does it try an L-shaped join
            // through a corner.
            if (!clear && _leisureCandidate > _leisureCursor + 1) { _leisureCandidate--; continue; }
            if (!clear)
            {
                bool joined = false;
                foreach (Vector2 turn in new[] { new Vector2(candidate.x, from.y), new Vector2(from.x, candidate.y) })
                    if (Clear(from, turn, false) && Clear(turn, candidate, false))
                    { _leisureSmooth.Add(turn); joined = true; break; }
                if (!joined) { _leisureRaw = null; Wait("Optional route has no safe furniture-corner join", Diagnostics.LastProbe); return false; }
            }
            _leisureSmooth.Add(candidate);
            _leisureCursor = _leisureCandidate;
            _leisureCandidate = Math.Min(_leisureCursor + 16, _leisureRaw.Length - 1);
            if (SpouseNativeNavigation.Elapsed(started) >= 1) break;
        }
        if (_leisureCursor < _leisureRaw.Length - 1)
        {
            Diagnostics.Status = "Checking indoor route corners";
            return false;
        }
        // Once smoothed, the route resets _index and _validated, so ValidateTravel checks it from
        // the start.
        _points = SmoothDeparture(Position, _leisureSmooth!.ToArray());
        _leisureRaw = null; _leisureSmooth = null; _index = _validated = 0;
        return true;
    }
    /// <summary>
    /// Drops up to four leading points that lie within 1.5 units (2.25 squared) of the start, as
    /// long as the start can see the point after each one; this avoids doubling back at departure.
    /// </summary>
    private Vector2[] SmoothDeparture(Vector2 from, Vector2[] points)
    {
        int candidate = 0;
        while (candidate < 4 && candidate + 1 < points.Length &&
            (points[candidate] - from).sqrMagnitude <= 2.25f && Clear(from, points[candidate + 1], false)) candidate++;
        if (candidate == 0) return points;
        Vector2[] trimmed = new Vector2[points.Length - candidate]; Array.Copy(points, candidate, trimmed, 0, trimmed.Length); return trimmed;
    }
    /// <summary>
    /// A leg that already runs along one axis gets no detour. Otherwise the turn is inserted at the
    /// current index, so the motor heads for the turn first, and the route is marked fully
    /// validated so that ValidateTravel does not run over it again.
    /// </summary>
    private bool TurnCorner(Vector2 from, Vector2 to)
    {
        if (Math.Abs(to.x - from.x) < 1e-4f || Math.Abs(to.y - from.y) < 1e-4f) return false;
        foreach (Vector2 turn in new[] { new Vector2(to.x, from.y), new Vector2(from.x, to.y) })
            if (Clear(from, turn, false) && Clear(turn, to, false))
            {
                List<Vector2> route = new(_points!);
                route.Insert(_index, turn);
                _points = route.ToArray();
                _validated = _points.Length;
                Diagnostics.Route = _points;
                Diagnostics.CornerTurns++;
                return true;
            }
        return false;
    }

    /// <summary>
    /// Removes duplicate points and the middle point of any straight, same-direction run. The start
    /// is added first so the first point can merge with it, and it is removed at the end. For
    /// example, from (0,0) with (1,0), (2,0), (2,1) the result is (2,0), (2,1).
    /// </summary>
    private static Vector2[] Compress(Vector2 from, Vector2[] route)
    {
        List<Vector2> points = new() { from };
        foreach (Vector2 point in route)
        {
            if ((point - points[^1]).sqrMagnitude < 1e-6f) continue;
            if (points.Count >= 2)
            {
                Vector2 previous = points[^1] - points[^2], next = point - points[^1];
                // A cross product below 1e-4 means the two steps are collinear; a positive dot
                // product excludes reversals, which are kept.
                if (Math.Abs(previous.x * next.y - previous.y * next.x) < 1e-4f && previous.x * next.x +
                    previous.y * next.y > 0) points.RemoveAt(points.Count - 1);
            }
            points.Add(point);
        }
        points.RemoveAt(0);
        return points.ToArray();
    }
    /// <summary>
    /// Resets the no-progress timer and zeroes the body velocity before giving the motor its
    /// target.
    /// </summary>
    private void Start(Vector2 target)
    {
        _target = target;
        Waiting = false;
        _moving = true;
        _progressPosition = Position;
        _progressAt = Time.unscaledTime;
        Diagnostics.Target = target;
        Diagnostics.HasTarget = true;
        Diagnostics.Status = _leavingBed ? "Walking out of bed" : _leisure ? "Indoor leisure walk" : "Walking to room";
        _npc.OverrideFacingDirection = false;
        _body!.velocity = Vector2.zero;
        _npc.SetTarget(target, 0f);
    }

    /// <summary>
    /// Null checks let Dispose and RecordFault call this when the actor or body is gone.
    /// </summary>
    private void Stop()
    {
        _moving = false;
        if (_npc != null)
        {
            _npc.CancelPath();
            _npc.targetVelocity = Vector2.zero;
        }
        if (_body != null) _body.velocity = Vector2.zero;
    }

    /// <summary>
    /// Returns false to hold the motor back. Within 0.1 units of the target it first checks the
    /// final step with StepClear and waits if that step would collide.
    /// </summary>
    internal bool AllowNativeStep()
    {
        if (!Moving) return false;
        if ((_target - (Vector2)_npc.transform.position).sqrMagnitude <= .01f &&
            !StepClear(Position, _target))
        {
            Wait("Native arrival step would collide", Diagnostics.LastProbe);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Stops the motor, drops the route and exit, and sets a retry for five seconds later.
    /// BlockedEpisode increases only once per episode; progress in TickCore clears the flag.
    /// </summary>
    private void Wait(string reason, SpouseProbe probe)
    {
        Stop();
        _retreating = false;
        _points = null;
        _hasExit = false;
        Waiting = true;
        _retry = Time.unscaledTime + 5;
        if (!_blockedEpisode)
        {
            _blockedEpisode = true;
            BlockedEpisode++;
        }
        long started = Stopwatch.GetTimestamp();
        Diagnostics.Wait(reason, probe, Position);
        double elapsed = SpouseNativeNavigation.Elapsed(started);
        _diagnosticMs += elapsed;
        _maxDiagnosticMs = Math.Max(_maxDiagnosticMs, elapsed);
        _telemetry.Record("blocked",
            reason + "|" + (probe.Collider == null ? 0 : probe.Collider.GetInstanceID()), false);
        // The message depends on navigation flags: the area limit is checked first, then
        // unsupported performance, and otherwise a plain blocked message is used.
        WaitingMessage = _navigation != null && _navigation.AreaLimited
            ? "The route extends beyond the navigation limit. Your spouse will wait here."
            : _navigation != null && _navigation.Unsupported
                ? "Currently unsupported return performance. Your spouse will wait here."
                : "The way back is blocked. Your spouse will wait for a clear path.";
    }

    /// <summary>
    /// Predicts the next physics step from velocity times fixedDeltaTime. If that step collides,
    /// the code tries a short retreat, then up to four corner repairs per route, and finally blocks
    /// the predicted point and waits. A clear step records the current position as the safe point.
    /// Exceptions fault the walk instead of escaping.
    /// </summary>
    internal void BeforePhysics()
    {
        if (!Moving || _body!.velocity.sqrMagnitude < 1e-6f) return;
        long started = Stopwatch.GetTimestamp();
        _guards++;
        try
        {
            Vector2 from = Position;
            Vector2 to = from + _body.velocity * Time.fixedDeltaTime;
            if (!StepClear(from, to))
            {
                SpouseProbe failure = Diagnostics.LastProbe;
                Stop();
                if (!_leavingBed && !_retreating && TryRetreat(from, failure)) return;
                if (!_leavingBed && _points != null && _index < _points.Length &&
                    _guardTurns < 4 && TurnCorner(from, _target))
                {
                    _guardTurns++;
                    Start(_points[_index]);
                    return;
                }
                _navigation!.Block(to, true);
                Wait("Next native physics step would collide", failure);
                return;
            }
            if (!_retreating)
            {
                _safeAt = from;
                _hasSafeAt = true;
            }
        }
        catch (Exception error)
        {
            RecordFault(error);
        }
        finally
        {
            _maxGuardMs = Math.Max(_maxGuardMs, SpouseNativeNavigation.Elapsed(started));
        }
    }

    /// <summary>
    /// A retreat is allowed only when the NPC is between 0.001 and 0.2 units from the safe point,
    /// the failure was a start overlap with a known collider, and the safe spot is clear.
    /// </summary>
    private bool TryRetreat(Vector2 from, SpouseProbe failure)
    {
        float gap = (from - _safeAt!).sqrMagnitude;
        if (!_hasSafeAt || gap < 1e-6f || gap > .04f ||
            failure.Kind != "Footprint overlaps solid collider" || failure.Collider == null ||
            !Clear(_safeAt, _safeAt, false))
            return false;
        _retreatFrom = from;
        _retreatCollider = failure.Collider;
        _retreating = true;
        _retreatBudget = 1;
        if (!StepClear(from, _safeAt))
        {
            _retreating = false;
            return false;
        }
        _points = null;
        _hasExit = false;
        Start(_safeAt);
        Diagnostics.Status = "Stepping back to the last clear position";
        _telemetry.Record("overlap-recovery", failure.Collider.GetInstanceID().ToString(), false);
        return true;
    }

    /// <summary>
    /// Outside a retreat, this is Clear with the bed ignored while leaving bed. During a retreat
    /// both ends must stay within 0.25 of where it began (0.0625 squared), and the step must not
    /// move away from the safe point. The overlapped collider is ignored only for this check.
    /// </summary>
    private bool StepClear(Vector2 from, Vector2 to)
    {
        if (!_retreating) return Clear(from, to, _leavingBed);
        if ((from - _retreatFrom).sqrMagnitude > .0625f || (to - _retreatFrom).sqrMagnitude > .0625f ||
            (to - _safeAt).sqrMagnitude > (from - _safeAt).sqrMagnitude + 1e-6f) return false;
        _ignoredRetreat = _retreatCollider;
        try { return Clear(from, to, false); } finally { _ignoredRetreat = null; }
    }

    internal string Report(bool full) =>
        Diagnostics.Report(_navigation, Position, Motor, full) + ReportFooter();
    /// <summary>
    /// Numbers use invariant culture, so reports read the same under any locale.
    /// </summary>
    private string ReportFooter() =>
        "\nHouse exits: " + _trips + "; active offscreen seconds: " +
        _outsideSeconds.ToString("F3", CultureInfo.InvariantCulture) + "\nObstruction episode: " +
        BlockedEpisode + "; current route physics corner repairs: " + _guardTurns + "; physics guards: " +
        _guards + "\nMax physics guard ms: " + _maxGuardMs.ToString("F3", CultureInfo.InvariantCulture) +
        "\nMax failure-detail capture ms: " +
        _maxDiagnosticMs.ToString("F3", CultureInfo.InvariantCulture) + "\n" + _telemetry.Summary();

    /// <summary>
    /// Setting _faulted stops all later ticks. Stop is guarded because the fault may come from
    /// broken actor state; in that case only the moving flag is cleared.
    /// </summary>
    internal void RecordFault(Exception error)
    {
        _faulted = true;
        try
        {
            Stop();
        }
        catch
        {
            _moving = false;
        }
        Waiting = true;
        WaitingMessage = "Currently unsupported spouse return. Your spouse will wait here.";
        if (!_blockedEpisode)
        {
            _blockedEpisode = true;
            BlockedEpisode++;
        }
        Diagnostics.Status = "Unexpected return exception";
        Diagnostics.Failure = error.ToString();
        _telemetry.Record("exception", error.GetType().FullName!, true);
        UnityEngine.Debug.LogWarning("MelveLin spouse navigation exception: " + error);
    }
    /// <summary>
    /// Runs once. Physics is re-enabled if the NPC was offscreen, and bed and player collision
    /// flags are restored before the navigation is disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        if (_offscreen && _body != null) _body.simulated = true;
        BedCollisions(false);
        foreach (KeyValuePair<Collider2D, bool> pair in _playerCollisions)
            if (_box != null && pair.Key != null) Physics2D.IgnoreCollision(_box, pair.Key, pair.Value);
        _playerCollisions.Clear();
        SpouseWalkDebugView.Detach(_npc.gameObject, this);
        _telemetry.Record(Returned ? "arrived" : "cleanup", "", true);
        _navigation?.Dispose();
    }

    /// <summary>
    /// Copies position, speed, phase and the remaining route into the shared state. Phase
    /// precedence is arrived, then waiting or faulted, then walking, then planning. An onscreen
    /// route is shared only when it is fully validated and current, with the exit first when
    /// leaving bed.
    /// </summary>
    internal void CaptureShared(NpcReturnState state)
    {
        state.Facing = (byte)_npc.FacingDirection;
        state.At = Position;
        state.Home = _destination;
        state.LeavingBed = _leavingBed;
        state.Speed = _npc._pathMoveSpeed * _npc._moveSpeedMultiplier *
            PlaySettingsManager.PlaySettings.daySpeed / 60;
        state.Velocity = _offscreen ? Vector2.zero : _npc.targetVelocity;
        state.Phase = Returned ? NpcReturnPhase.Arrived :
            Waiting || _faulted ? NpcReturnPhase.Waiting :
            (Moving || (_offscreen && _travelPoints != null && _travelPoints.Length > 0))
                ? NpcReturnPhase.Walking : NpcReturnPhase.Planning;
        List<Vector2> points = new();
        if (_offscreen && _travelPoints != null)
        {
            for (int i = _travelIndex; i < _travelPoints.Length; i++) points.Add(_travelPoints[i]);
        }
        else if (_points != null && _validated == _points.Length && _navigation != null &&
            _navigation.Revision == _revision)
        {
            if (_leavingBed && _hasExit) points.Add(_exitTarget);
            for (int i = _index; i < _points.Length; i++) points.Add(_points[i]);
        }
        // Routes over 256 points throw instead of being shared.
        if (points.Count > 256) throw new NotSupportedException("Currently unsupported shared return route size.");
        state.Route = points.ToArray();
        // An unfinished, non-waiting state that still has points is reported as walking even while
        // planning.
        if (!state.Finished && state.Phase != NpcReturnPhase.Waiting && points.Count > 0)
            state.Phase = NpcReturnPhase.Walking;
    }

    /// <summary>
    /// Moves the body and transform to the shared position and rebuilds the route in
    /// CaptureShared's layout, where the first point is the exit when leaving bed. _revision is
    /// synced so the route is not discarded, and _validated is reset so it is rechecked.
    /// </summary>
    internal void RestoreShared(NpcReturnState state)
    {
        Stop();
        _body!.position = state.At;
        _npc.transform.position = new Vector3(state.At.x, state.At.y, _npc.transform.position.z);
        _lastPosition = state.At;
        _leavingBed = state.LeavingBed;
        _revision = _navigation == null ? 0 : _navigation.Revision;
        if (_leavingBed && _bed == null) { Wait("Occupied bed is not available after driver handoff", default); return; }
        int exitCount = _leavingBed && state.Route.Length > 0 ? 1 : 0;
        _hasExit = exitCount == 1;
        if (_hasExit) _exitTarget = state.Route[0];
        _points = state.Route.Length > exitCount ? new Vector2[state.Route.Length - exitCount] : null;
        if (_points != null) Array.Copy(state.Route, exitCount, _points, 0, _points.Length);
        _index = _validated = 0;
        _retry = _resumeAt = 0;
        _paused = _conversationPause = false;
    }
}
