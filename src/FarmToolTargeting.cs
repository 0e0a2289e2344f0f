using System;
using UnityEngine;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// While the player walks toward the mouse with a hoe or watering can, holds each use back
    /// until the plot tile under the cursor is within the tool's reach, so the swing lands on the
    /// tile the player is heading for instead of every tile passed on the way. After one error the
    /// assistance stays off for the session and uses are never held back.
    /// </summary>
    internal sealed class FarmToolTargeting : IDisposable
    {
        /// <summary>
        /// World units between the player and the hovered tile's centre within which the tool's
        /// use goes ahead. It is wider than the 0.22 units at which ActionMouseMovement stops
        /// walking, so a player who keeps following the cursor always reaches it.
        /// </summary>
        private const float Reach = 1.25f;
        private readonly Func<UseItem, bool> _isFollowing;
        private readonly Action<Exception> _report;
        private bool _failed;
        private bool _disposed;

        internal FarmToolTargeting(Func<UseItem, bool> isFollowing, Action<Exception> report)
        {
            if (isFollowing == null) throw new ArgumentNullException("isFollowing");
            if (report == null) throw new ArgumentNullException("report");
            _isFollowing = isFollowing;
            _report = report;
        }

        /// <summary>
        /// True only for a farm tool while movement follows the mouse, the cursor is over a plot
        /// tile, and that tile is still out of reach. Anything else lets the use go ahead.
        /// </summary>
        internal bool ShouldWait(UseItem item)
        {
            if (_disposed || _failed || !(item is Hoe || item is WateringCan)) return false;
            try
            {
                if (!_isFollowing(item)) return false;
                Player player = Player.Instance;
                Vector2Int tile;
                // Without a plot tile under the cursor there is no target to wait for.
                if (player == null || !NativePlotBorder.TryGetTile(player, out tile)) return false;
                // Tile centres are stretched by √2 on y, as NativePlotBorder places its marker:
                // tile (3, 4) centres at (3.5, 6.36).
                Vector3 at = player.transform.position;
                float x = tile.x + 0.5f - at.x, y = (tile.y + 0.5f) * 1.41421354f - at.y;
                if (float.IsNaN(x) || float.IsNaN(y) || float.IsInfinity(x) || float.IsInfinity(y)) return false;
                return x * x + y * y > Reach * Reach;
            }
            catch (Exception error)
            {
                _failed = true;
                _report(error);
                return false;
            }
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}
