/*
 * Keeps a per-owner choice of whether a spouse works or spends time off, and stores it in a
 * versioned, validated binary form. While a plan is active, Harmony hooks hold the spouse NPC at a
 * saved home spot. A choice made on one day is recorded in SpouseTimeOffBook.Choose and takes
 * effect when Advance reaches the next day. SpouseTimeOffNative.Apply then grabs or releases NPCs
 * to match the active plans. The installed prefixes keep held NPCs idle and off their schedules
 * until Release hands them back to their normal path.
 */
using HarmonyLib;
using UnityEngine;

namespace MelveLin {
  internal sealed class SpouseWalkSafety : MonoBehaviour {
    /// <summary>
    /// Left null, FixedUpdate does nothing.
    /// </summary>
    internal SpouseReturnWalk Walk;
    private void FixedUpdate() { if (Walk != null) Walk.BeforePhysics(); }
  }

  internal sealed class SpouseTimeOffPlan {
    internal string Owner, Spouse, Home;
    /// <summary>
    /// Active is the state in force now. Next is the pending choice, which only becomes Active once
    /// EffectiveDay is reached.
    /// </summary>
    internal bool Active, Next;
    internal int EffectiveDay, Revision, Facing, Layer;
    internal float X, Y;
    /// <summary>
    /// Shows the opposite of the pending choice, so the prompt offers the switch.
    /// </summary>
    internal string Label { get { return Next ? "Work tomorrow" : "Spend time off"; } }
  }

  internal sealed class SpouseTimeOffBook {
    internal const int MaxPlans = 32;
    internal int Revision;
    /// <summary>
    /// Returns the first plan with a matching owner, or null.
    /// </summary>
    internal SpouseTimeOffPlan For(string owner) { return Plans.Find(p => p.Owner == owner); }
    /// <summary>
    /// Only plans with a pending day take effect. With EffectiveDay 6, Advance(5) leaves the plan
    /// alone and Advance(6) copies Next into Active and sets EffectiveDay to 0. The book revision
    /// rises once per call however many plans changed, and checked arithmetic throws rather than
    /// wrapping.
    /// </summary>
    internal bool Advance(int day) {
      var changed = false;
      foreach (var plan in Plans)
        if (plan.EffectiveDay > 0 && day >= plan.EffectiveDay) {
          plan.Active = plan.Next; plan.EffectiveDay = 0;
          plan.Revision = checked(plan.Revision + 1); changed = true;
        }
      if (changed) Revision = checked(Revision + 1);
      return changed;
    }
    /// <summary>
    /// Choosing on day 5 sets EffectiveDay to 6, so the change never applies on the day it is made.
    /// The day must lie in 1..999999, which keeps day + 1 within Decode's bound of 1000000. A plan
    /// not yet in the list is added by reference, and only while fewer than MaxPlans are held.
    /// </summary>
    internal void Choose(SpouseTimeOffPlan plan, int day, bool next) {
      if (day < 1 || day >= 1000000) throw new System.IO.InvalidDataException("Invalid game day.");
      if (!Plans.Contains(plan)) {
        if (Plans.Count >= MaxPlans) throw new System.IO.InvalidDataException("Spouse plan limit reached.");
        Plans.Add(plan);
      }
      plan.Next = next; plan.EffectiveDay = day + 1;
      // Each plan revision step comes with at least one book step, so a plan's revision never
      // exceeds the book's. Decode relies on this rule.
      plan.Revision = checked(plan.Revision + 1); Revision = checked(Revision + 1);
    }
    internal byte[] Encode() {
      using (var stream = new System.IO.MemoryStream())
      using (var writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8)) {
        // Layout: version byte 1, book revision, plan count, then each plan's fields in a fixed
        // order that Decode reads back exactly.
        writer.Write((byte)1); writer.Write(Revision); writer.Write(Plans.Count);
        foreach (var plan in Plans) {
          writer.Write(plan.Owner); writer.Write(plan.Spouse); writer.Write(plan.Home);
          writer.Write(plan.Active); writer.Write(plan.Next); writer.Write(plan.EffectiveDay);
          writer.Write(plan.Revision); writer.Write(plan.X); writer.Write(plan.Y);
          writer.Write(plan.Facing); writer.Write(plan.Layer);
        }
        return stream.ToArray();
      }
    }
    internal static SpouseTimeOffBook Decode(byte[] bytes) {
      var book = new SpouseTimeOffBook();
      // Null or empty input means no saved plans, not an error.
      if (bytes == null || bytes.Length == 0) return book;
      // Size is capped before parsing. Truncated data makes BinaryReader throw
      // EndOfStreamException.
      if (bytes.Length > 8192) throw new System.IO.InvalidDataException("Spouse plans too large.");
      using (var stream = new System.IO.MemoryStream(bytes))
      using (var reader = new System.IO.BinaryReader(stream, System.Text.Encoding.UTF8)) {
        if (reader.ReadByte() != 1) throw new System.IO.InvalidDataException("Unknown spouse plans.");
        book.Revision = reader.ReadInt32(); var count = reader.ReadInt32();
        // The count is limited to MaxPlans, like Choose, so a loaded book can never hold more
        // plans than one built in play.
        if (book.Revision < 0 || count < 0 || count > MaxPlans) throw new System.IO.InvalidDataException("Invalid spouse plans.");
        while (count-- > 0) {
          var plan = new SpouseTimeOffPlan{
            Owner = reader.ReadString(), Spouse = reader.ReadString(), Home = reader.ReadString(),
            Active = reader.ReadBoolean(), Next = reader.ReadBoolean(), EffectiveDay = reader.ReadInt32(),
            Revision = reader.ReadInt32(), X = reader.ReadSingle(), Y = reader.ReadSingle(),
            Facing = reader.ReadInt32(), Layer = reader.ReadInt32()
          };
          // Rejects the whole book if any plan breaks a rule. Ids must pass LifePair.GuidId.
          // Positions must be finite within ±1000, facing 0..3 and layer 0..MaxPlans. Each plan's
          // revision must lie in 1..book revision, and owners may not repeat. A plan with no
          // pending day (EffectiveDay 0) must have Active equal to Next.
          if (!LifePair.GuidId(plan.Owner) || !LifePair.GuidId(plan.Home) || string.IsNullOrEmpty(plan.Spouse) ||
              !PropertyHousingBook.SpouseName(plan.Spouse) ||
              plan.EffectiveDay < 0 || plan.EffectiveDay > 1000000 || plan.Revision < 1 ||
              plan.Revision > book.Revision || !Finite(plan.X) || !Finite(plan.Y) ||
              plan.Facing < 0 || plan.Facing > 3 || plan.Layer < 0 || plan.Layer > MaxPlans ||
              book.For(plan.Owner) != null || (plan.EffectiveDay == 0 && plan.Active != plan.Next))
            throw new System.IO.InvalidDataException("Invalid spouse plan.");
          book.Plans.Add(plan);
        }
        // Trailing bytes after the last plan are rejected.
        if (stream.Position != stream.Length) throw new System.IO.InvalidDataException("Unexpected spouse plan data.");
        return book;
      }
    }
    /// <summary>
    /// Checks range as well as finiteness. The bound is ±1000, the same one TryAnchor applies.
    /// </summary>
    private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && value >= -1000f && value <= 1000f; }
    internal readonly System.Collections.Generic.List<SpouseTimeOffPlan> Plans = new System.Collections.Generic.List<SpouseTimeOffPlan>();
  }

  internal sealed class SpouseTimeOffNative {
    /// <summary>
    /// Resolves the live instance on each call, so static Harmony callbacks do nothing when no
    /// runtime exists.
    /// </summary>
    private static SpouseTimeOffNative Controller { get { var runtime = BedRuntime.Instance; return runtime == null ? null : runtime.TimeOffNative; } }
    private sealed class Hold {
      /// <summary>
      /// CanMove keeps the NPC's value from before the hold, so Release can restore it.
      /// </summary>
      internal string Owner, Scene; internal Vector2 At; internal bool CanMove; internal int Facing, Layer;
    }
    /// <summary>
    /// Keyed by NPC instance. Apply adds entries and Release removes them.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Wish.NPCAI, Hold> _held = new System.Collections.Generic.Dictionary<Wish.NPCAI, Hold>();
    /// <summary>
    /// All reflection lookups are checked before any patch is applied. Harmony binds the hook
    /// parameters by name (__instance, __result, npc, interactType, activeSceneName).
    /// </summary>
    internal static void Install(Harmony hooks) {
      SpouseGoodnightNative.HomeAnchor = HeldAnchor;
      var set = typeof(Wish.NPCManager).GetMethod("SetNPCPath", AnyInstance, null,
        new[]{typeof(Wish.NPCAI), typeof(Wish.NPCPathDescription), typeof(float)}, null);
      var interact = typeof(Wish.NPCAI).GetProperty("InteractionPoint").GetGetMethod();
      if (set == null || Queued == null || QueuedDone == null || Current == null || interact == null)
        throw new System.MissingMethodException("Spouse time-off native methods unavailable.");
      hooks.Patch(interact, postfix: new HarmonyMethod(typeof(SpouseTimeOffNative), "Label"));
      hooks.Patch(typeof(Wish.NPCAI).GetMethod("Interact"), prefix: new HarmonyMethod(typeof(SpouseTimeOffNative), "Interact"));
      hooks.Patch(set, prefix: new HarmonyMethod(typeof(SpouseTimeOffNative), "Schedule"));
      hooks.Patch(PropertyHousingMethods.FullPath, prefix: new HarmonyMethod(typeof(SpouseTimeOffNative), "FullPath"));
      hooks.Patch(PropertyHousingMethods.Graphics, postfix: new HarmonyMethod(typeof(SpouseTimeOffNative), "Graphics"));
      hooks.Patch(typeof(Wish.AI).GetMethod("HandleAI", AnyInstance), prefix: new HarmonyMethod(typeof(SpouseTimeOffNative), "Idle"));
    }
    /// <summary>
    /// Returns the held spot of the first held NPC whose OriginalName matches, or null when none is
    /// held.
    /// </summary>
    private static Vector2? HeldAnchor(string name) {
      var c = Controller;
      if (c != null) foreach (var held in c._held)
        if (held.Key != null && held.Key.OriginalName == name) return held.Value.At;
      return null;
    }
    /// <summary>
    /// Adds the time-off label as a second line only when exactly one line is present, so text that
    /// already has several lines is left alone.
    /// </summary>
    private static void Label(Wish.NPCAI __instance, Wish.InteractionInfo __result) {
      var runtime = BedRuntime.Instance;
      if (runtime == null || __result == null || __instance.temporary) return;
      var label = runtime.TimeOffLabel(__instance.OriginalName);
      if (label != null && __result.interactionText != null && __result.interactionText.Count == 1)
        __result.interactionText = new System.Collections.Generic.List<string>{__result.interactionText[0], label};
    }
    /// <summary>
    /// Returning false skips the game's own interaction. Once a label exists, the original is
    /// skipped even when the choice is refused. The player must be within 4 units: a delta of (3,2)
    /// gives 13 ≤ 16 and counts, while (3,3) gives 18 and does not.
    /// </summary>
    private static bool Interact(Wish.NPCAI __instance, int interactType) {
      if (interactType != 1 || __instance.temporary) return true;
      var runtime = BedRuntime.Instance;
      if (runtime == null || runtime.TimeOffLabel(__instance.OriginalName) == null) return true;
      var player = Wish.Player.Instance;
      if (player != null && !player.Sleeping && !GameplayGate.GameUiOpen && !GameplayGate.TextInput &&
          __instance.canInteract && __instance.Graphics != null && __instance.Graphics.gameObject.activeInHierarchy) {
        var delta = player.transform.position - __instance.transform.position;
        if (delta.x*delta.x + delta.y*delta.y <= 16f) runtime.ChooseTimeOff(__instance.OriginalName);
      }
      return false;
    }
    private static bool Story { get { return Wish.Cutscene.Active || Wish.Cutscene.WithinMultipartCutscene; } }
    /// <summary>
    /// A held NPC stops counting as controlled during a cutscene, or when the manager has a
    /// different instance registered under its name. It is then released without restarting its
    /// path.
    /// </summary>
    private bool Controlled(Wish.NPCAI npc) {
      if (npc == null || !_held.ContainsKey(npc)) return false;
      var manager = Wish.NPCManager.Instance;
      if (Story || (manager != null && manager.GetNPC(npc.OriginalName) != npc)) {
        Release(npc, false);
        return false;
      }
      return true;
    }
    /// <summary>
    /// Prefixes that skip the original method while the NPC is held, so no schedule or path can
    /// move it.
    /// </summary>
    private static bool Schedule(Wish.NPCAI npc) { var c = Controller; return c == null || !c.Controlled(npc); }
    private static bool FullPath(Wish.NPCAI __instance) { var c = Controller; return c == null || !c.Controlled(__instance); }
    private static void Idle(Wish.AI __instance) {
      var c = Controller; var npc = __instance as Wish.NPCAI;
      // Runs before HandleAI and does not skip it, forcing Idle each time the AI updates.
      if (c != null && c.Controlled(npc)) npc.SetAIState(Wish.AIState.Idle);
    }
    private static void Graphics(Wish.NPCAI npc, string activeSceneName) {
      var c = Controller; Hold held;
      if (c == null || npc == null || !c._held.TryGetValue(npc, out held) || npc.Graphics == null) return;
      if (Story) { c.Release(npc, false); return; }
      if (SpouseGoodnightNative.HasPresentation(npc.OriginalName)) return;
      var m = Wish.NPCManager.Instance;
      // The NPC is shown only in the held home scene, while the manager shows NPCs and still maps
      // the name to this instance.
      npc.Graphics.gameObject.SetActive(!Story && m != null && m.ShowNPCs && activeSceneName == held.Scene && m.GetNPC(npc.OriginalName) == npc);
    }
    /// <summary>
    /// Regenerates the NPC's path as a side effect. Only the first description that starts by hour
    /// 6.01 and ends in a scene with a house number is used. If its values fail the bounds, the
    /// method returns false without trying later entries. The bounds match Decode.
    /// </summary>
    internal static bool TryAnchor(string name, out float x, out float y, out int facing, out int layer) {
      x = y = 0f; facing = layer = 0;
      var m = Wish.NPCManager.Instance;
      var npc = m == null ? null : m.GetRealNPC(name);
      if (npc == null) return false; npc.GetSeasonalControllers(); npc.GeneratePath();
      var path = npc.NPCPath;
      if (path == null || path.paths == null) return false;
      foreach (var description in path.paths) {
        if (description == null || description.hour > 6.01f || description.path == null || description.path.Count == 0) continue;
        var step = description.path[description.path.Count - 1];
        if (step == null || PropertyHousingBook.HouseNumber(step.sceneToLoadString) < 0) continue;
        x = step.location.x; y = step.location.y; facing = (int)description.endFacingDirection;
        layer = description.endAnimatorLayer;
        return !float.IsNaN(x) && !float.IsNaN(y) && !float.IsInfinity(x) && !float.IsInfinity(y) &&
          Mathf.Abs(x) <= 1000f && Mathf.Abs(y) <= 1000f && facing >= 0 && facing <= 3 && layer >= 0 && layer <= 32;
      }
      return false;
    }
    /// <summary>
    /// The first pass works on a copy because Release removes entries from _held.
    /// </summary>
    internal void Apply(SpouseTimeOffBook book, System.Collections.Generic.Dictionary<string, string> homes) {
      var m = Wish.NPCManager.Instance; if (m == null) return;
      foreach (var held in new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Wish.NPCAI, Hold>>(_held)) {
        var plan = book.For(held.Value.Owner); string home;
        // Drops a hold if its plan is gone or inactive, its home is missing or differs from the
        // held scene, or its spouse no longer matches. The normal path is restored except during a
        // cutscene.
        if (Story || held.Key == null || plan == null || !plan.Active || !homes.TryGetValue(held.Value.Owner, out home) ||
            home != held.Value.Scene || plan.Spouse != held.Key.OriginalName || m.GetRealNPC(plan.Spouse) != held.Key)
          Release(held.Key, !Story);
      }
      // No new holds are taken during cutscenes or scene transitions.
      if (Story || Wish.GameManager.SceneTransitioning) return;
      foreach (var plan in book.Plans) {
        string scene;
        if (!plan.Active || !homes.TryGetValue(plan.Owner, out scene)) continue;
        var npc = m.GetRealNPC(plan.Spouse);
        // Skips NPCs that are already held, temporary, mid-conversation, watching the player or in
        // a goodnight presentation.
        if (npc == null || _held.ContainsKey(npc) || npc.temporary || npc._talking || npc.watchingPlayer ||
            SpouseGoodnightNative.HasPresentation(plan.Spouse) || m.GetNPC(plan.Spouse) != npc) continue;
        var hold = new Hold{Owner = plan.Owner, Scene = scene, At = new Vector2(plan.X, plan.Y), Facing = plan.Facing, Layer = plan.Layer, CanMove = npc.CanMove};
        _held.Add(npc, hold); npc.CancelPath();
        // Clears the queued and current paths and the arrival callback, so no leftover route
        // resumes after the teleport.
        Queued.SetValue(npc, null); QueuedDone.SetValue(npc, null); Current.SetValue(npc, null);
        npc.onDestinationReached = null; npc.Scene = scene;
        // Keeps the NPC's z so only its 2D position changes.
        npc.transform.position = new Vector3(hold.At.x, hold.At.y, npc.transform.position.z);
        npc.CanMove = true; npc.SetAIState(Wish.AIState.Idle); npc.targetVelocity = Vector2.zero;
        var body = npc.GetComponent<Rigidbody2D>(); if (body != null) body.velocity = Vector2.zero;
        npc.OverrideFacingDirection = false; npc.FacingDirection = (Direction)hold.Facing;
        npc.SetLayer(hold.Layer, true); m.PrioritizeNPCUpdate(npc);
      }
    }
    private void Release(Wish.NPCAI npc, bool restore) {
      Hold held;
      // ReferenceEquals tests for a true null. The later == null also catches a destroyed Unity
      // object, which is removed from _held but not touched.
      if (object.ReferenceEquals(npc, null) || !_held.TryGetValue(npc, out held)) return;
      _held.Remove(npc); if (npc == null) return; npc.CanMove = held.CanMove;
      var m = Wish.NPCManager.Instance;
      // The path is restarted only when asked, outside cutscenes, and when the manager still maps
      // the name to this instance.
      if (restore && !Story && m != null && m.GetRealNPC(npc.OriginalName) == npc) {
        npc.GetSeasonalControllers(); npc.GeneratePath(); m.StartNPCPath(npc); m.PrioritizeNPCUpdate(npc);
      }
    }
    internal void Dispose(bool restore) {
      // Each release is guarded so that one failure does not stop the others. The final Clear
      // empties the map even after failures.
      foreach (var npc in new System.Collections.Generic.List<Wish.NPCAI>(_held.Keys))
        try { Release(npc, restore); } catch (System.Exception e) { Debug.LogWarning("Spouse time-off cleanup: " + e.Message); }
      _held.Clear();
    }
    private static readonly System.Reflection.BindingFlags AnyInstance =
      System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
    /// <summary>
    /// Private path fields on Wish.AI. Apply clears them, and Install refuses to patch if any is
    /// missing.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Queued = typeof(Wish.AI).GetField("queuedPath", AnyInstance);
    private static readonly System.Reflection.FieldInfo QueuedDone = typeof(Wish.AI).GetField("onFinishedQueuedPath", AnyInstance);
    private static readonly System.Reflection.FieldInfo Current = typeof(Wish.AI).GetField("currentpath", AnyInstance);
  }
}
