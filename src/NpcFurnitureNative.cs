/*
 * Picks a seat or bed spot for an indoor NPC, and later checks that a stored pick still matches
 * the world. Choose builds candidates with Seat and Bed and filters them through Consider and the
 * caller's free and clear callbacks. Valid rebuilds a stored record from the live seat or bed and
 * compares the two with Same, caching the resolved object between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.SceneManagement;
using Wish;

namespace MelveLin {
    internal sealed class NpcFurnitureNative {
        // Bed companions stay on Lynn's opposite side.
        private NpcFurniture _bound;
        private SittingTarget _seat;
        private Decoration _bed;
        /// <summary>
        /// Next index into SceneTargets.Props. It persists across Choose calls, so each budgeted
        /// scan resumes where the last one stopped, and it wraps to 0 past the end.
        /// </summary>
        private int _cursor;

        /// <summary>
        /// A seat qualifies when its placed profile exists and is not North, and the profile either
        /// has no Layout or belongs to item 10420.
        /// </summary>
        internal static bool Supported(SittingSeat seat) {
            SittingProfile profile = SittingCatalog.Placed(seat.Source.Item, true, seat.Variation);
            bool sideCouch = seat.Source.Item == 10420;
            return profile != null && !profile.North
                && (sideCouch || profile.Layout == null);
        }

        /// <summary>
        /// Front seats (Side 0) face 1 unless the NPC's seat profile has Side set; then they face 3
        /// when toward lies left of the anchor and 2 otherwise. Side seats keep the target's own
        /// facing. The approach is 0.9 below Reach for a front seat, otherwise 0.8 outward and 0.25
        /// below, so Side -1 gives (-0.8, -0.25).
        /// </summary>
        private static NpcFurniture Seat(SittingTarget target, string companion,
            Vector3 toward, string npc) {
            NpcFurniture f = new NpcFurniture {
                Kind = 1, Source = target.Seat.Source,
                Slot = target.Slot, Geometry = target.Seat.Encode(),
                Visual = target.Anchor, Companion = companion
            };
            NpcSeatProfile seat = NpcSeatProfile.For(npc);
            f.Facing = target.Side == 0
                ? (byte)(seat != null && seat.Side
                    ? toward.x < target.Anchor.x ? 3 : 2 : 1)
                : (byte)target.Facing;
            f.Approach = (Vector2)target.Reach + (target.Side == 0
                ? new Vector2(0f, -0.9f)
                : new Vector2(target.Side * 0.8f, -0.25f));
            return f;
        }

        /// <summary>
        /// Returns null unless the bed has exactly two spaces. The approach sits 0.85 beyond the
        /// left or right edge of a corridor spanning both spots and every enabled solid collider,
        /// at the corridor's vertical middle. For example, spots at x 10 and 11 with a collider
        /// from 9.5 to 11.8 give x 8.65 on the left and 12.65 on the right.
        /// </summary>
        private static NpcFurniture Bed(Decoration bed, int slot,
            string companion, bool left) {
            BedGeometry geometry = BedNative.Geometry(bed, true);
            if (geometry.Spaces != 2) return null;
            Vector3 visual = geometry.Spot(slot);
            // The reachable corridor uses the larger collider envelope while
            // preserving the model's real positions.
            float startX = Mathf.Min(geometry.Spot(0).x, geometry.Spot(1).x);
            float endX = Mathf.Max(geometry.Spot(0).x, geometry.Spot(1).x);
            float bottom = bed.transform.position.y;
            float top = visual.y;
            foreach (Collider2D collider in
                    bed.GetComponentsInChildren<Collider2D>()) {
                if (!collider.enabled || collider.isTrigger) continue;
                startX = Mathf.Min(startX, collider.bounds.min.x);
                endX = Mathf.Max(endX, collider.bounds.max.x);
                bottom = Mathf.Min(bottom, collider.bounds.min.y);
                top = Mathf.Max(top, collider.bounds.max.y);
            }
            return new NpcFurniture {
                Kind = 2, Facing = 1,
                Source = BedNative.Anchor(bed), Slot = slot,
                Geometry = geometry.Encode(), Visual = visual,
                // Full-sprite edge approaches keep arrival/exit on the corridor.
                Approach = new Vector2(left ? startX - 0.85f : endX + 0.85f,
                    (bottom + top) * 0.5f), Companion = companion
            };
        }

        internal NpcFurniture Choose(NpcIndoorState s,
                Func<NpcFurniture, bool> free, Func<Vector2, bool> clear) {
            NpcFurniture company = s.Company;
            // Distances are measured from the companion's visual when there is a companion,
            // otherwise from the NPC's own position.
            Vector3 near = company == null
                ? new Vector3(s.Move.At.x, s.Move.At.y, 0f) : company.Visual;
            string partner = company == null ? "" : company.Companion;
            // Try the nearer side of the bed first; the layout and clearance
            // tests reject a blocked side.
            if (s.Move.Name == "Lynn" && company != null &&
                    company.Kind == 2) {
                Decoration bed = BedNative.Find(company.Source);
                if (bed != null) {
                    // 1 - company.Slot is the other of the bed's two spaces, so slot 0 maps to 1
                    // and 1 to 0. Each edge of that space gives its own approach point.
                    NpcFurniture left = Bed(bed, 1 - company.Slot, partner, true);
                    NpcFurniture right = Bed(bed, 1 - company.Slot, partner, false);
                    if (left != null && right != null &&
                        (right.Approach - s.Move.At).sqrMagnitude <
                        (left.Approach - s.Move.At).sqrMagnitude) {
                        NpcFurniture swap = left; left = right; right = swap;
                    }
                    foreach (NpcFurniture candidate in new[] { left, right }) {
                        if (candidate != null && candidate.Valid &&
                                NpcIndoorLayout.Contains(candidate.Approach) &&
                                free(candidate) && clear(candidate.Approach))
                            return candidate;
                    }
                }
            }
            NpcFurniture best = null;
            float bestDistance = float.MaxValue;
            // Keep the seat beside the companion's chosen seat rather than
            // adopting a different one.
            if (company != null && company.Kind == 1 &&
                    SittingNative.Find(SittingSeat.Decode(company.Geometry),
                        company.Slot, out SittingTarget selected))
                Consider(selected.Source, s, near, partner, free, clear,
                    ref best, ref bestDistance, true);
            if (best != null) return best;
            // The scan is budgeted so it does not become a CPU spike on a map
            // with many decorations.
            List<Entity> props = SceneTargets.Props;
            // At most 64 props are examined per call. The first is always examined, and the loop
            // stops once Elapsed passes 0.75. Props farther than 32 units from near are skipped
            // when the NPC is alone, or farther than 7 when there is a companion.
            int budget = Math.Min(64, props.Count);
            long start = Stopwatch.GetTimestamp();
            for (int i = 0; i < budget; ++i) {
                if (i > 0 && SpouseNativeNavigation.Elapsed(start) > 0.75) break;
                if (_cursor >= props.Count) _cursor = 0;
                Entity source = props[_cursor++];
                if (source == null) continue;
                if (((Vector2)source.transform.position - (Vector2)near).sqrMagnitude >
                        (company == null ? 32f * 32f : 7f * 7f)) continue;
                Consider(source, s, near, partner, free, clear,
                    ref best, ref bestDistance, false);
            }
            return best;
        }

        /// <summary>
        /// Slot 0 must resolve to a Supported seat, or the whole source is skipped. A slot replaces
        /// best only when it is strictly nearer than the current best and passes the facing, Valid,
        /// layout, free and clear tests. With a companion, it must also lie within 6 units of near.
        /// </summary>
        private static void Consider(Entity source, NpcIndoorState s,
                Vector3 near, string companion, Func<NpcFurniture, bool> free,
                Func<Vector2, bool> clear, ref NpcFurniture best,
                ref float distance, bool same) {
            if (!SittingNative.TryTarget(source, 0, out SittingTarget first) ||
                    !Supported(first.Seat)) return;
            for (int slot = 0; slot < first.Seat.Spaces; ++slot) {
                if (!SittingNative.TryTarget(source, slot, out SittingTarget target))
                    continue;
                // Lynn only uses side seats, except on item 10420.
                if (s.Move.Name == "Lynn" && target.Side == 0 &&
                        target.Seat.Source.Item != 10420) continue;
                NpcFurniture candidate = Seat(target, companion, near, s.Move.Name);
                if (!NpcSeatProfile.Supports(s.Move.Name, candidate.Facing)) continue;
                float sqr = ((Vector2)near - (Vector2)candidate.Visual).sqrMagnitude;
                if (companion != "" && sqr > 6f * 6f) continue;
                if ((!same && sqr >= distance) ||
                        !candidate.Valid || !NpcIndoorLayout.Contains(candidate.Approach) ||
                        !free(candidate) || !clear(candidate.Approach) ||
                        sqr >= distance) continue;
                best = candidate; distance = sqr;
            }
        }

        /// <summary>
        /// Returns false outside the active scene. Cached objects are re-resolved when the record
        /// differs from _bound or the object for its Kind is missing. Any Kind other than 1 is
        /// treated as a bed, and the bed's side is recovered from whether the approach lies left of
        /// the visual.
        /// </summary>
        internal bool Valid(NpcFurniture f, string npc = "Lynn") {
            if (f == null || f.Source.Scene != Wish.ScenePortalManager.ActiveSceneIndex)
                return false;
            if (_bound == null || !_bound.Same(f) ||
                    (f.Kind == 1 && (_seat == null || _seat.Source == null)) ||
                    (f.Kind == 2 && _bed == null)) {
                _bound = f.Copy(); _seat = null; _bed = null;
                if (f.Kind == 1)
                    SittingNative.Find(SittingSeat.Decode(f.Geometry), f.Slot, out _seat);
                else _bed = BedNative.Find(f.Source);
            }
            if (f.Kind == 1) {
                if (!NpcSeatProfile.Supports(npc, f.Facing) ||
                        !SittingNative.Valid(_seat) || !Supported(_seat.Seat))
                    return false;
                // The toward point lies 1 left of the visual for facing 3 and 1 right otherwise,
                // so Seat recomputes the same facing; the rebuilt record must then equal the
                // stored one.
                NpcFurniture current = Seat(_seat, f.Companion,
                    f.Visual + new Vector3(f.Facing == 3 ? -1 : 1, 0f, 0f), npc);
                return current.Same(f);
            }
            if (_bed != null && BedNative.Supported(_bed) &&
                    BedNative.Anchor(_bed).Equals(f.Source) &&
                    BedNative.Geometry(_bed, true).Spaces == 2 &&
                    Bed(_bed, f.Slot, f.Companion, f.Approach.x < f.Visual.x).Same(f))
                return true;
            return false;
        }

        /// <summary>
        /// A fresh instance caches nothing, so each call resolves the seat or bed again.
        /// </summary>
        internal static bool Live(NpcFurniture f, string npc) =>
            new NpcFurnitureNative().Valid(f, npc);
    }
}
