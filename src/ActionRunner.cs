/*
 * Drives a single IActionSession through a staged state machine. The steps are: try candidate
 * tools in order using asynchronous Inspect callbacks, equip the first match, wait a frame, then
 * use it, and optionally repeat while a predicate holds. Start begins a run, Tick advances it once
 * per frame, and End restores the session and returns to Idle. A generation counter makes late
 * Inspect callbacks from an ended run harmless. Status and Failed report the latest outcome to
 * callers.
 */
using System;

namespace MelveLin
{
    internal sealed class ActionRunner
    {
        private enum Stage { Idle, Searching, Loading, Prepared, Armed, Swinging, Repeating }
        private Stage _stage;
        private IActionSession _session;
        private int _candidate;
        /// <summary>
        /// Incremented by every Start and End. Inspect callbacks capture it and are ignored once it
        /// has changed.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Frame at which the tool was equipped or the last swing finished; Use waits until a later
        /// frame.
        /// </summary>
        private int _equipFrame;
        private float _deadline;
        private string _name;
        private Func<bool> _repeat;
        internal bool Busy { get { return _stage != Stage.Idle; } }
        /// <summary>
        /// Requires a repeat predicate, so one-shot actions never report an equipped tool.
        /// </summary>
        internal bool ToolEquipped {
            get { return _repeat != null && _session != null && _session.IsCurrent &&
                    (_stage == Stage.Armed || _stage == Stage.Swinging || _stage == Stage.Repeating); }
        }
        internal string Status { get; private set; }
        internal bool Failed { get; private set; }
        internal Func<bool> WaitForTarget { get; set; }

        /// <summary>
        /// Refuses while busy or when the session cannot act. The five-second deadline only applies
        /// while searching, loading and equipping, because the Swinging and Repeating stages return
        /// before it is checked.
        /// </summary>
        internal bool Start(IActionSession session, float now, string name = "Mine", Func<bool> repeat = null)
        {
            if (Busy || session == null || !session.CanAct || !session.IsCurrent) return false;
            _session = session;
            _candidate = 0;
            _generation++;
            _name = name;
            _repeat = repeat;
            _deadline = now + 5f;
            _stage = Stage.Searching;
            Failed = false;
            Status = "Finding a tool for " + _name + "...";
            return true;
        }

        internal void Tick(int frame, float now)
        {
            if (!Busy) return;
            if (!_session.IsCurrent)
            {
                End("Action cancelled: selection or scene changed.", false);
                return;
            }
            // Interactive sessions receive input every tick. When a swing finishes, the runner
            // moves into Repeating if the predicate still holds, and otherwise ends successfully.
            if (_stage == Stage.Swinging)
            {
                IInteractiveActionSession interactive = _session as IInteractiveActionSession;
                if (interactive != null) interactive.UpdateInput();
                if (_session.Finished)
                {
                    if (_repeat != null && _repeat() && _session.CanAct)
                    { _equipFrame = frame; _stage = Stage.Repeating; }
                    else End(_name + " complete.", false);
                }
                return;
            }
            // The predicate is re-checked every tick, so releasing the key ends the run here.
            if (_stage == Stage.Repeating)
            {
                if (_repeat == null || !_repeat() || !_session.CanAct) { End(_name + " complete.", false); return; }
                if (frame <= _equipFrame) return;
                Use();
                return;
            }
            if (!_session.CanAct) { End("Action cancelled.", false); return; }
            if (now > _deadline) { End(_name + " timed out while preparing the tool.", true); return; }

            switch (_stage)
            {
                case Stage.Searching:
                    if (_candidate >= _session.CandidateCount)
                    { End("No usable tool for " + _name + " found in your inventory.", true); break; }
                    int token = _generation;
                    // Set before Inspect so that a callback arriving synchronously still passes
                    // the Loading check.
                    _stage = Stage.Loading;
                    _session.Inspect(_candidate, delegate(bool matches) {
                        if (token != _generation || _stage != Stage.Loading) return;
                        if (matches) _stage = Stage.Prepared;
                        else { _candidate++; _stage = Stage.Searching; }
                    });
                    break;
                case Stage.Prepared:
                    if (!_session.Equip(_candidate)) { End(_name + " tool changed or could not be equipped.", true); return; }
                    _equipFrame = frame;
                    _stage = Stage.Armed;
                    Status = "Preparing " + _name + "...";
                    break;
                case Stage.Armed:
                    if (frame <= _equipFrame) return;
                    Use();
                    break;
            }
        }

        private void Use()
        {
            // While repeating, a pending WaitForTarget parks the runner in Repeating without
            // swinging. Use is retried on each later frame, because _equipFrame is not advanced.
            if (_repeat != null && _repeat() && WaitForTarget != null && WaitForTarget())
            { _stage = Stage.Repeating; Status = "Waiting for a target for " + _name + "..."; return; }
            if (!_session.UseOnce()) { End(_name + " could not start. Check the tool and target.", true); return; }
            _stage = Stage.Swinging;
            Status = _name + " in progress...";
        }

        /// <summary>
        /// The current swing still completes, then the run ends instead of repeating; ToolEquipped
        /// also turns false at once.
        /// </summary>
        internal void StopRepeating() { _repeat = null; }
        internal void Cancel(string reason) { if (Busy) End(reason, false); }
        /// <summary>
        /// All state is cleared before Restore, so the runner is already Idle even if Restore
        /// throws.
        /// </summary>
        private void End(string status, bool failed)
        {
            IActionSession session = _session;
            _session = null;
            _repeat = null;
            _stage = Stage.Idle;
            _generation++;
            Status = status;
            Failed = failed;
            if (session != null) session.Restore();
        }
    }
}
