/*
 * Keeps a barn's displayed flooring in step with the item stored through a port, for one world
 * object captured at construction. Tick loads and applies the stored item, Select loads the held
 * item and writes it once it has been applied, and Reset writes 0 so the default is restored. Each
 * load bumps a generation counter so late callbacks from older loads do nothing.
 */
namespace MelveLin
{
    internal sealed class BarnFlooringSession : System.IDisposable
    {
        private readonly IBarnFlooringPort _port;
        private readonly object _world;
        private int _generation, _prior, _selected;
        private bool _enabled, _disposed, _selecting;
        private int _requested = int.MinValue;

        internal BarnFlooringSession(IBarnFlooringPort port)
        {
            _port = port; _world = port.World;
        }

        private bool Valid { get {
            return !_disposed && _port.Alive && _port.Enabled && _world != null && ReferenceEquals(_world, _port.World);
        } }

        internal void Tick()
        {
            if (!Valid) { Disable(); return; }
            _enabled = true;
            int item = _port.Read();
            // While a selection is loading, an unchanged stored value is left alone so the pending
            // art is not overwritten.
            if (_selecting && item == _prior) return;
            _selecting = false;
            // An unchanged request skips reloading; clearing _requested to MinValue forces the
            // next Tick to act.
            if (item == _requested) return;
            _requested = item;
            int generation = ++_generation;
            if (item <= 0) { _port.Restore(); return; }
            _port.Load(item, art => { if (!Valid || generation != _generation || _port.Read() != item) return;
                if (!_port.Apply(art)) _port.Restore(); }, () => { if (Valid && generation == _generation) _port.Restore(); });
        }

        internal void Select()
        {
            if (!Valid || !_port.CanEdit || _port.HeldItem <= 0) return;
            int item = _port.HeldItem, prior = _port.Read();
            if (item == prior) return;
            if (_selecting && _selected == item && _prior == prior) return;
            _enabled = true; _selecting = true; _prior = prior; _selected = item;
            int generation = ++_generation;
            _port.Load(item, art => { if (!Valid || generation != _generation) return; _selecting = false;
                // If anything changed during the load, the request is cleared and Tick reconciles
                // with the stored value.
                if (!_port.CanEdit || _port.HeldItem != item || _port.Read() != prior || !_port.Apply(art)) { _requested = int.MinValue; Tick(); return; }
                // _requested is set before Write so the next Tick sees a match; if Write throws,
                // it is cleared and the default restored.
                _requested = item; try { _port.Write(item); } catch { _requested = int.MinValue; _port.Restore(); throw; } },
                () => { if (Valid && generation == _generation) { _selecting = false; _requested = int.MinValue; Tick(); } });
        }

        internal void Reset()
        {
            if (!Valid || !_port.CanEdit) return;
            ++_generation; _requested = int.MinValue; _selecting = false;
            // Tick then sees 0 and restores, since _requested was cleared.
            if (_port.Read() != 0) _port.Write(0);
            Tick();
        }

        private void Disable()
        {
            // Idempotent: does nothing once disabled with no outstanding request.
            if (!_enabled && _requested == int.MinValue) return;
            _enabled = false; _requested = int.MinValue; _selecting = false; ++_generation; _port.Restore();
        }

        public void Dispose()
        {
            if (_disposed) return;
            Disable(); _disposed = true; ++_generation;
        }
    }
}
