/*
 * Finds the NPC under the pointer and its display name. TryRead offers registered NPCs, scene
 * walkers and active stationary interactables to Consider, which keeps the one whose ScreenHover
 * hit has the smallest area. Walkers must first pass ConsiderWalker's activity and scene checks.
 * The winner is stored in HoveredSource, and its name is resolved, localized and cleaned.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Wish;

namespace MelveLin {
    internal static class NpcReader {
        internal static Component HoveredSource { get; private set; }
        /// <summary>
        /// Sum of the sizes of the three collections TryRead draws from, counting the manager's
        /// list as 0 when it is absent.
        /// </summary>
        internal static int CachedNpcCount =>
            SceneTargets.Walkers.Count + SceneTargets.Stationary.Count +
            ((NPCManager.Instance != null && NPCManager.Instance._npcsList != null)
                ? NPCManager.Instance._npcsList.Count : 0);

        internal static bool TryRead(Camera camera, out string name) {
            // Cleared first, so a miss leaves no hover from an earlier call.
            HoveredSource = null;
            name = null;
            Entity best = null; float smallestArea = float.MaxValue;
            NPCManager manager = NPCManager.Instance;
            if (manager != null && manager._npcsList != null)
                for (int i = 0; i < manager._npcsList.Count; ++i) {
                    NPCAI npc = manager._npcsList[i];
                    if (npc == null) continue;
                    // Inactive/shell instances are never tangible event owners.
                    NPCAI real = manager.GetNPC(npc.OriginalName);
                    // When one exists, the registered NPC for the same original name is used
                    // instead of the list entry.
                    ConsiderWalker(real != null ? real : npc, camera, ref best, ref smallestArea);
                }
            foreach (NPCAI npc in SceneTargets.Walkers)
                ConsiderWalker(npc, camera, ref best, ref smallestArea);
            foreach (NPCInteractable npc in SceneTargets.Stationary) {
                if (npc == null || !npc.gameObject.activeInHierarchy ||
                        npc.gameObject.scene != SceneManager.GetActiveScene()) continue;
                Consider(npc, camera, ref best, ref smallestArea);
            }
            if (best == null) return false;
            HoveredSource = best;
            if (best is NPCAI walker) {
                // For Kid, the first interaction text is used as the name. Otherwise, or when that
                // text is blank, the localized name is used, then the actual name.
                if (walker.OriginalName == "Kid" && walker.Graphics != null) {
                    List<string> locations = walker.InteractionPoint.interactionText;
                    if (locations != null && locations.Count > 0)
                        name = locations[0];
                }
                if (string.IsNullOrWhiteSpace(name))
                    name = walker.LocalizedActualNPCName;
                if (string.IsNullOrWhiteSpace(name)) name = walker.ActualNPCName;
            } else {
                NPCInteractable npc = (NPCInteractable)best;
                // Translates KeyNPCName, and falls back to NPCName when the result is blank.
                name = LocalizeText.TranslateText(npc.KeyNPCName, npc.NPCName);
                if (string.IsNullOrWhiteSpace(name)) name = npc.NPCName;
            }
            name = WorldNames.Clean(name);
            return !string.IsNullOrWhiteSpace(name);
        }

        private static void ConsiderWalker(NPCAI npc, Camera camera, ref Entity best,
                ref float smallestArea) {
            // Walker registries can retain stale AIs while crowded cutscenes spawn
            // same-named copies. Only a real, scene-owned world agent is tangible.
            if (npc == null || !npc.Active || !npc.gameObject.activeInHierarchy) return;
            // An NPC with no Scene string is matched by its GameObject's scene; otherwise its
            // Scene name must equal the active scene name under ordinal comparison.
            if (string.IsNullOrWhiteSpace(npc.Scene)
                    ? npc.gameObject.scene != SceneManager.GetActiveScene()
                    : !string.Equals(npc.Scene, ScenePortalManager.ActiveSceneName,
                        System.StringComparison.Ordinal)) return;
            Consider(npc, camera, ref best, ref smallestArea);
        }

        private static void Consider(Entity npc, Camera camera, ref Entity best,
                ref float smallestArea) {
            // A missing Graphics object does not exclude the NPC. The strict < keeps the first of
            // equal areas, so an NPC offered twice changes nothing.
            if (npc.Graphics != null && !npc.Graphics.gameObject.activeInHierarchy)
                return;
            if (ScreenHover.TryHit(camera, npc.Renderer, out float area) && area < smallestArea) {
                best = npc;
                smallestArea = area;
            }
        }
    }
}
