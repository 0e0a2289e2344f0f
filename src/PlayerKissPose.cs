/*
 * Computes the kiss animation's positions and timing curves and temporarily poses the local
 * player's head layers for it. The static helpers turn elapsed seconds into an amount from 0 to 1,
 * and that amount into positions. An instance records the player's eye state and head-layer local
 * positions when built. Apply closes the eyes and shifts those layers, and Dispose puts both back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Wish;

namespace MelveLin
{
    /// <summary>Closed-eyed contact pose for the real local character.</summary>
    internal sealed class PlayerKissPose : IDisposable
    {
        internal const float Inset = 0.2f, HeadReach = 0.125f, PlayerLip = 0.375f, NpcLip = 0.41666666f, WeddingHold = 2.5f, WeddingRelease = 0.6f, WeddingZoom = 2.5f;
        readonly Player _player;
        readonly bool _eyes;
        readonly Dictionary<Transform, Vector3> _head = new Dictionary<Transform, Vector3>();
        /// <summary>
        /// Moves standing.x by a clamped fraction toward a point beside the midpoint on its own
        /// side, offset 0.5 (0.4583 for an NPC); standing 0, other 2 and amount 1 give 0.5, and
        /// amount 0.5 gives 0.25.
        /// </summary>
        internal static Vector3 Contact(Vector3 standing, Vector3 other, float amount, bool npc)
        {
            float local = npc ? 0.45833334f : 0.5f;
            float target = (standing.x + other.x) / 2;
            standing.x += (target + (standing.x > other.x ? local : -local) - standing.x) * Math.Max(0f, Math.Min(1f, amount));
            return standing;
        }
        /// <summary>
        /// Steps through 0, 0.33, 0.67 and 1 each tenth of a second and is 0 outside [0,1); for
        /// example, 0.25 gives 0.67.
        /// </summary>
        internal static float Frame(double elapsed) { return elapsed < 0 || elapsed >= 1 ? 0 : elapsed < 0.1 ? 0 : elapsed < 0.2 ? 0.33f : elapsed < 0.3 ? 0.67f : 1; }
        internal static Vector3 Shift(float amount, int direction) { return new Vector3(direction * amount * HeadReach, 0, 0); }
        internal static float Smooth(double elapsed, double duration) { float linear = (float)Math.Max(0, Math.Min(1, elapsed / duration)); return linear * linear * (3 - 2 * linear); }
        /// <summary>
        /// After the first second the value holds at 1 until 2.5 s, then eases to 0 over 0.6 s; at
        /// 2.8 s the smoothstep of 0.5 gives 0.5.
        /// </summary>
        internal static float WeddingFrame(double elapsed) { return elapsed < 1 ? Frame(elapsed) : elapsed < WeddingHold ? 1 : 1 - Smooth(elapsed - WeddingHold, WeddingRelease); }
        internal static Vector3 HeartAt(Vector3 left, Vector3 right, float kiss, bool npc)
        {
            return new Vector3((left.x + right.x) / 2 + (npc ? (PlayerLip + HeadReach * kiss - NpcLip) / 2 : 0), (left.y + right.y) / 2, -1.1338835f);
        }
        /// <summary>
        /// Private layer fields are read by reflection; absent ones are skipped, and a transform
        /// shared by several fields is saved once.
        /// </summary>
        internal PlayerKissPose(Player player)
        {
            _player = player; _eyes = player.EyesClosed;
            foreach (string name in new[] { "_head", "_eye", "_eyeGlow", "_mouth", "_hair", "_hairGlow", "_hat", "_hatGlow", "_ears", "_face" })
            {
                var field = typeof(PlayerAnimationLayers).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                var component = field == null ? null : field.GetValue(player.AnimationLayers) as Component;
                if (component != null && !_head.ContainsKey(component.transform)) _head.Add(component.transform, component.transform.localPosition);
            }
        }
        internal void Eyes(float amount) { if (_player != null) _player.EyesClosed = _eyes || amount > 0.1f; }
        internal void Apply(float amount, int direction)
        {
            Eyes(amount);
            if (amount <= 0) return;
            foreach (var item in _head) if (item.Key != null) item.Key.position += Shift(amount, direction);
        }
        public void Dispose()
        {
            if (_player != null) _player.EyesClosed = _eyes;
            foreach (var item in _head) if (item.Key != null) item.Key.localPosition = item.Value;
        }
    }
}
