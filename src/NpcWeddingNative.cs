/*
 * Hooks the game's marriage cutscene, through Harmony and reflection, so that a modded NPC wedding
 * can run on it. Install resolves private members, checks that they all exist, then patches
 * completion, guest dialogue, heart spawning, the kiss emote and the statue Bernard's spawn and
 * interaction. The static Owner stage is shared state: each patch changes behaviour only while
 * Owner is set and, where it checks Source, only for the cutscene that stage drives. Spouse and
 * PendingSpouse read the local save and quest list to find the current or upcoming NPC spouse.
 */
namespace MelveLin {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Reflection;
  using HarmonyLib;
  using UnityEngine;
  using Wish;

  internal static class NpcWeddingNative {
    internal const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
    internal static readonly MethodInfo Routine = typeof(MarriageCutscene).GetMethod(
      "SceneRoutine", Hidden, null, Type.EmptyTypes, null);
    internal static readonly MethodInfo OneLiners = typeof(MarriageCutscene)
      .GetMethod("SetNPCOneLiners", Hidden, null, Type.EmptyTypes, null);
    internal static readonly MethodInfo HideGuests = typeof(MarriageCutscene)
      .GetMethod("HideNPCS", Hidden, null, Type.EmptyTypes, null);
    internal static readonly FieldInfo Continue = typeof(Cutscene).GetField(
      "_continue", Hidden);
    static readonly FieldInfo StatueBernard = typeof(SunHavenTownQuestManager)
      .GetField("bernardWedding", Hidden);
    /// <summary>
    /// The active stage; while it is null, every patch below lets the original game code run
    /// unchanged.
    /// </summary>
    internal static NpcWeddingStage Owner;
    /// <summary>
    /// Set by the StatueSpawned postfix and cleared by LeaveStatue.
    /// </summary>
    static NPCAI _statueBernard;

    /// <summary>
    /// Returns an empty string unless the save is married to a name in NpcWeddingPlan.Cast.
    /// </summary>
    internal static string Spouse() {
      var save = SingletonBehaviour<GameSave>.Instance;
      if (save == null || !save.GetProgressBoolCharacter("Married"))
        return "";
      string spouse = save.GetProgressStringCharacter("MarriedWith");
      return NpcWeddingPlan.Supported(spouse) ? spouse : "";
    }
    internal static string PendingSpouse() {
      var player = Player.Instance;
      if (player == null || player.QuestList == null) return "";
      // Stops at the first marriage quest found: it returns that name only once the quest's Days
      // progress has reached 1, otherwise an empty string without checking later names.
      foreach (string name in NpcWeddingPlan.Cast) {
        string id = name + "MarriageQuest";
        if (player.QuestList.HasQuest(id))
          return player.QuestList.GetQuest(id).GetProgress("Days") >= 1f ?
            name : "";
      }
      return "";
    }
    internal static void Install(Harmony hooks) {
      // Every reflected member is checked before any patch is applied, so a game build missing one
      // fails with no hooks installed.
      if (Routine == null || Routine.ReturnType != typeof(IEnumerator) ||
          OneLiners == null || HideGuests == null ||
          Continue == null || StatueBernard == null || WeddingNative.Field(
          "marriageQuest") == null || WeddingNative.Field("npcToMarry") == null ||
          WeddingNative.Field("acceptedMarriage") == null) throw new
        MissingMemberException(
          "Native NPC ceremony sequence is unavailable.");
      hooks.Patch(typeof(MarriageCutscene).GetMethod("Complete",
        Type.EmptyTypes), prefix: new HarmonyMethod(typeof(
        NpcWeddingNative), "Complete"));
      hooks.Patch(OneLiners, prefix: new HarmonyMethod(typeof(
        NpcWeddingNative), "GuestDialogue"));
      hooks.Patch(typeof(ParticleManager).GetMethod(
        "InstantiateAnimation", new[] { typeof(GameObject), typeof(Vector3) }),
        prefix: new HarmonyMethod(typeof(NpcWeddingNative), "PlaceHeart"),
        postfix: new HarmonyMethod(typeof(NpcWeddingNative), "Heart"));
      hooks.Patch(typeof(Player).GetMethod("Emote", new[] {
        typeof(byte) }), prefix: new HarmonyMethod(typeof(NpcWeddingNative),
        "KissEmote"));
      hooks.Patch(typeof(SunHavenTownQuestManager).GetMethod(
        "SpawnBernardWedding", Hidden, null, new[] { typeof(int), typeof(int) },
        null), postfix: new HarmonyMethod(typeof(NpcWeddingNative),
        "StatueSpawned"));
      hooks.Patch(typeof(NPCAI).GetMethod("Interact", new[] {
        typeof(int) }), prefix: new HarmonyMethod(typeof(NpcWeddingNative),
        "StatueInteract"));
    }
    static void StatueSpawned(SunHavenTownQuestManager __instance) {
      _statueBernard = StatueBernard.GetValue(__instance) as NPCAI;
    }
    internal static void LeaveStatue() {
      if (_statueBernard != null) {
        var manager = SingletonBehaviour<NPCManager>.Instance;
        if (manager != null) manager.DestroyTemporaryNPC(_statueBernard);
        _statueBernard = null;
      }
    }
    static bool StatueInteract(NPCAI __instance, int interactType) {
      var bed = BedRuntime.Instance;
      // A plain interaction (type 0) with the recorded statue Bernard asks the bed runtime to
      // start a first wedding; the native Interact is skipped only if that request returns true.
      return interactType != 0 || __instance !=
        _statueBernard || bed == null || !bed.RequestFirstNpcWedding();
    }
    static bool Complete(MarriageCutscene __instance) {
      // Later calls for the stage's own cutscene are swallowed; the first call copies the
      // acceptance flag, and the native Complete runs only for a first wedding.
      if (Owner == null || Owner.Source != __instance) return true;
      if (Owner.Finished) return false;
      Owner.Accepted = (bool)WeddingNative.Field("acceptedMarriage")
        .GetValue(__instance);
      Owner.Finished = true;
      return Owner.First;
    }
    static bool GuestDialogue(MarriageCutscene __instance) {
      // Skips the native one-liners for the staged cutscene unless it is a first wedding.
      return Owner == null || Owner.Source != __instance || Owner.First;
    }
    static void Heart(GameObject __0) {
      // Postfix that counts each wedding heart the game spawns while a stage is active.
      if (Owner != null && __0 == SingletonBehaviour<Prefabs>.Instance
        .WeddingHeart) Owner.Hearts++;
    }
    static void PlaceHeart(GameObject __0, ref Vector3 __1) {
      // Prefix that moves the heart's spawn position to one chosen by the stage.
      if (Owner != null && __0 == SingletonBehaviour<Prefabs>.Instance
          .WeddingHeart) __1 = Owner.PlaceHeart();
    }
    static bool KissEmote(Player __instance, byte __0) {
      // Emote 5 is suppressed for the ceremony's celebrants; any other emote or player passes
      // through.
      return __0 != 5 || Owner == null ||
        !Owner.Celebrant(__instance);
    }
    internal static bool CanStage(NpcWeddingPlan plan) {
      // When the owner's entry has avatar 0, no avatar lookup is needed to stage.
      return WeddingNative.Ready && Player.Instance != null && (plan.Members[0]
        .Player == 0 || WeddingNative.Avatar(plan.Members[0].Player) != null);
    }
    internal static Vector3 Arrival(NpcWeddingPlan plan, string owner) {
      // The owner gets a fixed arrival point; every other member is placed by their index minus
      // one, so the member at index 1 takes audience slot 0.
      if (owner == plan.Owner) return new Vector3(100.7f, 105.71245f, 0f);
      int place = plan.Members.FindIndex(m => m.Owner == owner) - 1;
      return WeddingAudience.At(place);
    }
  }
}
