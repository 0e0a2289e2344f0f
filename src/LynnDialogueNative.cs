/*
 * Harmony patches replace Lynn's bedtime one-liner and her marriage gift-quest turn-in, and add a
 * question about her visitor's spouse to her root dialogue. Install must run first; every hook
 * then checks Owner and Ready before touching anything. All hooks share one decoded
 * LynnDialogueState cached per world and character and stored as a per-character progress string.
 * Select picks a catalog line through a rotation and saves only when the state changed.
 * BeforeDisplay passes a flag through Harmony's __state to AfterDisplay, so the bedtime pick is
 * committed only after the chosen line is pushed for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using PSS;
using UnityEngine;
using UnityEngine.Events;
using Wish;

namespace MelveLin {
  internal static class LynnDialogueNative {
    /// <summary>
    /// Deduplicates logged messages; Warn adds at most 16 and Ready clears it when the world or
    /// character changes.
    /// </summary>
    private static readonly HashSet<string> Warnings = new HashSet<string>();
    private const string SaveKey = "MelveLin.Lynn.Dialogue.v1";
    private static readonly BindingFlags Hidden = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Reflected private spouse name of the overnight cutscene; Install refuses to patch unless it
    /// exists and is a string.
    /// </summary>
    private static readonly FieldInfo NativeSpouse = typeof(MarriageOvernightCutscene).GetField("spouseName", Hidden);
    /// <summary>
    /// The world and character whose save produced _state; Ready compares them by reference to
    /// detect a load or switch.
    /// </summary>
    private static WorldData _world;
    private static CharacterData _character;
    private static LynnDialogueState _state;
    private static bool _failed;
    /// <summary>
    /// The last bedtime line returned by Bedtime, matched by BeforeDisplay to recognise that line
    /// when it is displayed.
    /// </summary>
    private static string _bedText;

    /// <summary>
    /// Each target is resolved by exact parameter list, and the check throws before any Patch call
    /// if one lookup fails.
    /// </summary>
    internal static void Install(Harmony hooks) {
      var talk = typeof(LocalizedDialogueTree).GetMethod("Talk", new[]{typeof(string), typeof(bool), typeof(UnityAction)});
      var choice = typeof(LocalizedDialogueTree).GetMethod("ParseTextAsset", new[]{typeof(DialogueDataType)});
      var pick = typeof(MarriageOvernightCutscene).GetMethod("PickOneLiner", Hidden);
      var push = typeof(DialogueController).GetMethod("PushDialogue", new[]{typeof(DialogueNode), typeof(UnityAction), typeof(bool), typeof(bool)});
      if (talk == null || choice == null || pick == null || push == null || NativeSpouse == null || NativeSpouse.FieldType != typeof(string))
        throw new MissingMethodException("Lynn native dialogue signatures unavailable.");
      hooks.Patch(talk, prefix: new HarmonyMethod(typeof(LynnDialogueNative), "Talk"));
      hooks.Patch(choice, postfix: new HarmonyMethod(typeof(LynnDialogueNative), "VisitorChoice"));
      hooks.Patch(pick, prefix: new HarmonyMethod(typeof(LynnDialogueNative), "PickBedtime"));
      hooks.Patch(push, prefix: new HarmonyMethod(typeof(LynnDialogueNative), "BeforeDisplay"), postfix: new HarmonyMethod(typeof(LynnDialogueNative), "AfterDisplay"));
    }

    /// <summary>
    /// True only with a loaded save, Lynn as local spouse and the MarriedToLynn progress flag set.
    /// </summary>
    private static bool Owner {
      get {
        var s = GameSave.Instance;
        return s != null && PropertyHousingNative.LocalSpouse() == "Lynn" && s.GetProgressBoolCharacter("MarriedToLynn");
      }
    }

    /// <summary>
    /// Returns false until the save, world, character, runtime and owning local player all exist
    /// and the runtime reports Lynn dialogue ready.
    /// </summary>
    private static bool Ready() {
      var save = GameSave.Instance;
      var rt = BedRuntime.Instance;
      if (save == null || save.CurrentWorld == null || GameSave.CurrentCharacter == null ||
        rt == null || !rt.LynnDialogueReady || Player.Instance == null || !Player.Instance.IsOwner)
        return false;
      // A new world or character resets every cache and decodes again; a decode failure sets
      // _failed, which keeps every feature off until the next change.
      if (!ReferenceEquals(_world, save.CurrentWorld) || !ReferenceEquals(_character, GameSave.CurrentCharacter)) {
        _world = save.CurrentWorld;
        _character = GameSave.CurrentCharacter;
        _state = null;
        _failed = false;
        _bedText = null;
        Warnings.Clear();
        try {
          _state = LynnDialogueState.Decode(save.GetProgressStringCharacter(SaveKey));
        } catch (Exception e) {
          _failed = true;
          Warn(e);
        }
      }
      return !_failed && _state != null;
    }

    /// <summary>
    /// Only the first 16 distinct messages are logged; a repeated message is dropped because Add
    /// returns false.
    /// </summary>
    private static void Warn(Exception e) {
      if (Warnings.Count < 16 && Warnings.Add(e.Message))
        Debug.LogWarning("Currently unsupported: Lynn dialogue. " + e.Message);
    }

    private static void Save() {
      GameSave.Instance.SetProgressStringCharacter(SaveKey, _state.Encode());
    }

    /// <summary>
    /// The encoded state before the pick serves as a snapshot: it is saved only if Pick changed the
    /// encoding, and it is decoded back if Pick throws, so a half-applied pick never stays in
    /// memory.
    /// </summary>
    private static int Select(LynnRotation rotation, string token, LynnLine[] lines, LynnDay context) {
      var before = _state.Encode();
      try {
        var index = rotation.Pick(token, lines, context);
        var after = _state.Encode();
        if (after != before)
          Save();
        return index;
      } catch {
        _state = LynnDialogueState.Decode(before);
        throw;
      }
    }

    /// <summary>
    /// A Work day from the runtime is kept only if one of Lynn's real NPC path steps loads the
    /// "Blacksmith" scene; without a path or such a step it becomes Unknown, and other day values
    /// pass through.
    /// </summary>
    private static LynnDay Context() {
      var rt = BedRuntime.Instance;
      if (rt == null)
        return LynnDay.Unknown;
      var ordinary = rt.LynnCurrentDay();
      if (ordinary != LynnDay.Work)
        return ordinary;
      var manager = NPCManager.Instance;
      var npc = manager == null ? null : manager.GetRealNPC("Lynn");
      var path = npc == null ? null : npc.NPCPath;
      if (path == null || path.paths == null)
        return LynnDay.Unknown;
      foreach (var description in path.paths)
        if (description != null && description.path != null)
          foreach (var step in description.path)
            if (step != null && step.sceneToLoadString == "Blacksmith")
              return LynnDay.Work;
      return LynnDay.Unknown;
    }

    /// <summary>
    /// Lines without a key are shown as written; keyed lines are translated with the catalog text
    /// as fallback.
    /// </summary>
    private static string Text(LynnLine line) {
      return string.IsNullOrEmpty(line.Key) ? line.Text : LocalizeText.TranslateText(line.Key, line.Text);
    }

    internal static string Bedtime(string spouse) {
      if (spouse != "Lynn")
        return null;
      var fallback = LocalizeText.TranslateText("MarriageOvernight.Lynn.OL02", LynnDialogueCatalog.Bedtime[1].Text);
      if (!Owner || !Ready())
        return fallback;
      try {
        // The token ties the pick to the runtime's world value and the current day, e.g. "W:12"
        // for day 12.
        var token = BedRuntime.Instance.LynnWorld + ":" + DayCycle.Day;
        var index = Select(_state.Bedtime, token, LynnDialogueCatalog.Bedtime, Context());
        return (_bedText = Text(LynnDialogueCatalog.Bedtime[index]));
      } catch (Exception e) {
        Warn(e);
        return fallback;
      }
    }

    /// <summary>
    /// Prefix: true lets the native PickOneLiner run; false skips it and returns this mod's line
    /// through __result.
    /// </summary>
    private static bool PickBedtime(MarriageOvernightCutscene __instance, ref string __result) {
      if (((string)NativeSpouse.GetValue(__instance)) != "Lynn" || !Owner)
        return true;
      __result = Bedtime("Lynn");
      return false;
    }

    /// <summary>
    /// The flag is set only if this push will actually show, because no dialogue is running or the
    /// caller forces it, and the node is exactly the one bedtime line.
    /// </summary>
    private static void BeforeDisplay(DialogueController __instance, DialogueNode dialogue, bool ignoreDialogueOnGoing, out bool __state) {
      __state = (!__instance.DialogueOnGoing || ignoreDialogueOnGoing) &&
        _bedText != null && dialogue != null && dialogue.dialogueText != null && dialogue.dialogueText.Count == 1 && dialogue.dialogueText[0] == _bedText;
    }

    /// <summary>
    /// Commits the bedtime pick once per display flag; the Completed check skips the commit and
    /// save if it is already recorded.
    /// </summary>
    private static void AfterDisplay(bool __state) {
      if (!__state || !Ready() || !Owner)
        return;
      try {
        if (!_state.Bedtime.Completed) {
          _state.Bedtime.Commit(); Save();
        }
      } catch (Exception e) { Warn(e); }
    }

    private static bool GiftName(string name) {
      return name == "LynnMarriageGiftQuest1" || name == "LynnMarriageGiftQuest2" ||
        name == "LynnMarriageGiftQuest3" || name == "LynnMarriageGiftQuest4";
    }

    /// <summary>
    /// Accepts only one of the four gift quests turned in to Lynn whose second reward lists and
    /// item, progress and kill requirements all exist and are empty; anything else throws so
    /// callers show Unsupported.
    /// </summary>
    private static void ValidateQuest(QuestAsset asset) {
      if (asset == null || !GiftName(asset.name) || asset.npcToTurnInTo != "Lynn" ||
        asset.choiceRewards2 == null || asset.guaranteeRewards2 == null ||
        asset.choiceRewards2.Count != 0 || asset.guaranteeRewards2.Count != 0 ||
        asset.itemRequirements == null || asset.itemRequirements.Count != 0 ||
        asset.questProgressRequirements == null || asset.questProgressRequirements.Count != 0 ||
        asset.killRequirements == null || asset.killRequirements.Count != 0)
        throw new InvalidOperationException("Native Lynn gift requirements changed.");
    }

    /// <summary>
    /// Runs again inside delayed button actions: the world and character must still be the captured
    /// ones, the tree must still be Lynn's for this quest, and the player must still hold it.
    /// </summary>
    private static bool Valid(LocalizedDialogueTree tree, string quest, WorldData world, CharacterData character) {
      var s = GameSave.Instance;
      return s != null && ReferenceEquals(world, s.CurrentWorld) && ReferenceEquals(character, GameSave.CurrentCharacter) &&
        Owner && Player.Instance != null && tree != null && tree.npc != null &&
        tree.npc.OriginalName == "Lynn" && tree.questToTurnIn == quest && Player.Instance.QuestList.HasQuest(quest);
    }

    private static void Push(string text, Dictionary<int, Response> responses, UnityAction completed = null, bool replace = false) {
      var dialogue = new DialogueNode{dialogueText = new List<string>{text}, responses = responses};
      DialogueController.Instance.PushDialogue(dialogue, completed, true, replace);
    }

    /// <summary>
    /// One button at key 0 whose label is fixed here and whose action ends the tree's dialogue if
    /// it has an end handler.
    /// </summary>
    private static Dictionary<int, Response> Exit(LocalizedDialogueTree tree, string label) {
      return new Dictionary<int, Response>{{0, new Response{
        responseText = new StringFunction(() => label),
        action = new UnityAction(() => { if (tree.OnEnd != null) tree.OnEnd(); })
      }}};
    }

    /// <summary>
    /// Replaces the current dialogue with a notice; the quest itself is left untouched.
    /// </summary>
    private static void Unsupported(LocalizedDialogueTree tree) {
      Push("Currently unsupported: this gift transfer. Your pending gift has been kept.", Exit(tree, "Okay."), null, true);
    }

    /// <summary>
    /// Prefix on Talk: returns true, letting native dialogue run, unless this is key "00" on the
    /// non-temporary Lynn NPC with a gift quest ready to turn in for her spouse.
    /// </summary>
    private static bool Talk(LocalizedDialogueTree __instance, string key, UnityAction onComplete) {
      var npc = __instance.npc;
      if (key != "00" || npc == null || npc.temporary || npc.OriginalName != "Lynn" || !Owner ||
        !GiftName(__instance.questToTurnIn) || !__instance.readyToTurnInQuest)
        return true;
      var questName = __instance.questToTurnIn;
      if (!Player.Instance.QuestList.HasQuest(questName))
        return true;
      // Without usable state the native turn-in is blocked too, so the gift cannot be handed out
      // unrecorded.
      if (!Ready()) { Unsupported(__instance); return false; }
      var quest = Player.Instance.QuestList.GetQuest(questName);
      if (quest == null || !quest.CheckForCompletion(null)) return true;
      try {
        ValidateQuest(quest.questAsset);
        // The "start" progress is written with "R" and the invariant culture, so the token
        // reproduces the exact value in any locale, e.g. 3.5 gives "W:LynnMarriageGiftQuest2:3.5".
        var token = BedRuntime.Instance.LynnWorld + ":" + questName + ":" + quest.GetProgress("start").ToString("R", CultureInfo.InvariantCulture);
        var choice = Select(_state.Morning, token, LynnDialogueCatalog.Morning, Context());
        // Delivering means an earlier FinishGift began completion without committing, so another
        // grant is refused.
        if (_state.Morning.Delivering) { Unsupported(__instance); return false; }
        // An already-given gift is cleared by abandoning the quest; if the quest survives, the
        // throw leads to Unsupported.
        if (_state.Morning.Completed) {
          Player.Instance.QuestList.AbandonQuest(questName);
          if (Player.Instance.QuestList.HasQuest(questName))
            throw new InvalidOperationException("Completed gift prompt could not be cleared.");
          __instance.QuestNotReadyToTurnIn();
          Debug.Log("MelveLin cleared completed Lynn gift prompt: " + questName);
          Push("I've already given you this gift, my love.", Exit(__instance, "Thank you."), onComplete);
          return false;
        }
        var entry = LynnDialogueCatalog.Morning[choice];
        if (!Database.ValidID(entry.Item))
          throw new InvalidOperationException("Lynn gift item unavailable.");
        var world = _world;
        var character = _character;
        var tree = __instance;
        // Guards accept against a second click within the same dialogue.
        var submitted = false;
        UnityAction accept = delegate {
          // FinishGift runs only if the context is still valid and the stored token and pending
          // choice still match the gift shown.
          if (submitted || !Valid(tree, questName, world, character) || !Ready() ||
            _state.Morning.Token != token || _state.Morning.Pending != choice) return;
          submitted = true;
          FinishGift(tree, quest, entry, token);
        };
        var responses = new Dictionary<int, Response>();
        // Entries with a native quest number use the first farewell message of that quest as the
        // single button; the others offer two replies, each answered before the same accept
        // button.
        if (entry.Native > 0) {
          var asset = QuestManager.Instance.GetQuest("LynnMarriageGiftQuest" + entry.Native);
          ValidateQuest(asset);
          var label = "Thank you, my love.";
          if (asset.farewellMessages != null && asset.farewellMessages.Count > 0)
            label = LocalizeText.TranslateText(asset.farewellMessages[0].keyFarewellText, asset.farewellMessages[0].farewellText);
          responses.Add(0, new Response{responseText = new StringFunction(() => label), action = accept});
        } else {
          responses.Add(0, new Response{responseText = new StringFunction(() => entry.ReplyA), action = new UnityAction(delegate {
            if (!Valid(tree, questName, world, character)) return;
            var accepted = entry.AnswerA;
            Push(accepted, new Dictionary<int, Response>{{0, new Response{
              responseText = new StringFunction(() => "Thank you, my love."), action = accept}}}, null, true);
          })});
          responses.Add(1, new Response{responseText = new StringFunction(() => entry.ReplyB), action = new UnityAction(delegate {
            if (!Valid(tree, questName, world, character)) return;
            var accepted = entry.AnswerB;
            Push(accepted, new Dictionary<int, Response>{{0, new Response{
              responseText = new StringFunction(() => "Thank you, my love."), action = accept}}}, null, true);
          })});
        }
        Push(Text(entry), responses, onComplete);
        return false;
      } catch (Exception e) {
        Warn(e);
        Unsupported(__instance);
        return false;
      }
    }

    /// <summary>
    /// The item is granted by completing a temporary clone of the quest asset with the catalog item
    /// as its only reward, so the shared asset is never edited; finally restores the original and
    /// destroys the clone.
    /// </summary>
    private static void FinishGift(LocalizedDialogueTree tree, Quest quest, LynnLine entry, string token) {
      QuestAsset clone = null;
      var original = quest.questAsset;
      var completionStarted = false;
      try {
        ValidateQuest(original);
        clone = UnityEngine.Object.Instantiate(original);
        clone.name = original.name;
        // This copies only the validated pending quest instance, grants the fixed item, and restores it.
        clone.giveItemsOnComplete2 = new List<SerializedItemDataAmount>{new SerializedItemDataAmount{
          id = entry.Item, amount = entry.Amount}};
        _state.Morning.Delivering = true;  // Persist delivery intent before the serialized native item.
        Save();
        completionStarted = true;
        quest.questAsset = clone;
        tree.CompleteQuest(null);
        // Completion must remove the quest before CompleteQuest returns, or the delivery cannot be
        // committed.
        if (Player.Instance.QuestList.HasQuest(quest.name))
          throw new InvalidOperationException("Native gift completion did not finish synchronously.");
        if (_state.Morning.Token != token)
          throw new InvalidOperationException("Gift dialogue context changed.");
        _state.Morning.Commit();
        Save();
        if (tree.OnEnd != null) tree.OnEnd();
      } catch (Exception e) {
        // Once completion has started, the delivery guard stays set so the gift is not handed out twice.
        if (!completionStarted) _state.Morning.Delivering = false;
        Warn(e);
        Unsupported(tree);
      } finally {
        quest.questAsset = original;
        if (clone != null) UnityEngine.Object.Destroy(clone);
      }
    }

    /// <summary>
    /// Postfix on ParseTextAsset: while a visitor profile exists, adds one question to a copy of
    /// the "00" node's responses and installs a new node, leaving the parsed node's dictionary
    /// unchanged.
    /// </summary>
    private static void VisitorChoice(LocalizedDialogueTree __instance) {
      try {
        var npc = __instance.npc;
        if (npc == null || npc.temporary || npc.OriginalName != "Lynn" || Cutscene.Active || !Ready() || !__instance.ContainsKey("00"))
          return;
        var profile = BedRuntime.Instance.LynnVisitor();
        if (profile == null)
          return;
        var original = __instance["00"];
        if (original.responses == null)
          return;
        var responses = new Dictionary<int, Response>(original.responses);
        // Takes the first free key from 14 upward, e.g. with 14 and 15 taken it uses 16.
        var slot = 14;
        while (responses.ContainsKey(slot))
          slot++;
        var owner = profile.Owner;
        var world = _world;
        var character = _character;
        var tree = __instance;
        responses.Add(slot, new Response{responseText = new StringFunction(() => "How's life with " + profile.Name + "?"), action = new UnityAction(delegate {
          var s = GameSave.Instance;
          if (s == null || !ReferenceEquals(world, s.CurrentWorld) || !ReferenceEquals(character, GameSave.CurrentCharacter) || !Ready())
            return;
          var p = BedRuntime.Instance.LynnVisitor();
          // If the visitor left or changed since the button was made, the dialogue just ends.
          if (p == null || p.Owner != owner) {
            if (tree.OnEnd != null) tree.OnEnd();
            return;
          }
          try {
            // The serial in the token lets each committed visit question get its own pick for the
            // same visitor.
            var token = BedRuntime.Instance.LynnWorld + ":" + owner + ":" + _state.Visitor.Serial;
            var index = Select(_state.Visitor, token, LynnDialogueCatalog.Visitor, LynnDay.Unknown);
            // The placeholder takes the current visitor's name; the pick is committed right away,
            // so the line is used up once chosen.
            var text = LynnDialogueCatalog.Visitor[index].Text.Replace("{spouseName}", p.Name);
            _state.Visitor.Commit(); Save();
            var rs = Exit(tree, "See you, Lynn.");
            // The second button restarts Lynn's "00" dialogue, which returns to her root node and
            // its responses.
            rs.Add(1, new Response{responseText = new StringFunction(() => "Let's talk about something else."), action = new UnityAction(() => tree.Talk("00", true, null))});
            Push(text, rs, null, true);
          } catch (Exception e) { Warn(e); if (tree.OnEnd != null) tree.OnEnd(); }
        })});
        __instance["00"] = new DialogueNode{dialogueText = original.dialogueText, responses = responses};
      } catch (Exception e) { Warn(e); }
    }
  }
}
