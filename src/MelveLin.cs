/*
 * Checks the installed game files against a list of verified builds, then calls either a pause or
 * a start callback. Also gates input on the player, menu, text-entry and pointer state, and
 * defines player-to-player gift parcels. A GiftParcel is encoded into bytes, kept as Pending in a
 * GiftLedger, and recorded by key in the Sent or Seen tables, and the whole ledger round-trips
 * through a Base64 string. Gifted items earn skill experience: GiftExperienceNative classifies the
 * item from the game database, GiftExperience sizes the award and charges it against a daily
 * budget in the ledger, and Apply adds it to the character's profession before calling persist.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Events;
using Mirror;
using BepInEx;
using BepInEx.Configuration;
using Wish;
using HarmonyLib;
using PSS;

namespace MelveLin {
/// <summary>
/// The Steam manifest is read two folders above the game directory, and each file in Files is
/// hashed inside the managed directory. A build passes only when every hash equals the embedded row
/// for its build id.
/// </summary>
static class GameBuildGate {
  const string Resource = "MelveLin.VerifiedGameBuilds";
  /// <summary>
  /// Order matters: the embedded list gives one hash per file in this same order, so adding or
  /// moving a file changes the expected row width and what each column means.
  /// </summary>
  static readonly string[] Files = {"SunHaven.Core.dll", "SunHaven.External.dll", "SunHaven.Loading.dll", "MemoryPack.Core.dll", "Mirror.dll", "ZeroFormatter.dll"};

  internal static void Start(string gameDirectory, string managedDirectory, Action<string> pause, Action start) {
    // A null reason means the build passed; any other text goes to pause instead of starting.
    string reason = Check(gameDirectory, managedDirectory);
    if (reason != null) pause("Brivaria QoL paused. " + reason + " Install a Brivaria QoL release verified for this Sun Haven build.");
    else start();
  }

  static string Check(string gameDirectory, string managedDirectory) {
    try {
      var game = new DirectoryInfo(gameDirectory);
      // Expects the layout steamapps/common/<game folder>, with the manifest in steamapps itself.
      var common = game.Parent;
      if (common == null || common.Parent == null || !string.Equals(common.Name, "common", StringComparison.OrdinalIgnoreCase) || !string.Equals(common.Parent.Name, "steamapps", StringComparison.OrdinalIgnoreCase))
        return "The Steam install could not be identified.";
      var manifest = new FileInfo(Path.Combine(common.Parent.FullName, "appmanifest_1432860.acf"));
      // Manifests over 64 KiB are rejected before being read into memory.
      if (!manifest.Exists || manifest.Length > 65536L)
        return "The Steam build manifest is missing or invalid.";
      string text = File.ReadAllText(manifest.FullName);
      string build = SteamValue(text, "buildid");
      uint id;
      // The manifest must name this app id and carry a build id that parses as a uint. Its install
      // folder must equal the game folder's name, compared without case.
      if (SteamValue(text, "appid") != "1432860" || !uint.TryParse(build, out id) || !string.Equals(SteamValue(text, "installdir"), game.Name, StringComparison.OrdinalIgnoreCase))
        return "The Steam build manifest does not match this install.";
      string[] hashes = VerifiedHashes(build);
      if (hashes == null) return "Sun Haven Steam build " + build + " is unverified.";
      // Hex is compared as BitConverter produces it, uppercase without dashes, so the embedded
      // hashes must be written the same way; the first mismatching file ends the check.
      using (var sha = System.Security.Cryptography.SHA256.Create()) {
        for (int i = 0; i < Files.Length; i++) {
          using (var stream = File.OpenRead(Path.Combine(managedDirectory, Files[i])))
            if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != hashes[i]) return "Sun Haven build " + build + " has an unexpected " + Files[i] + ".";
        }
      }
      return null;
    } catch (Exception e) {
      return "The installed Sun Haven build could not be verified. " + e.GetBaseException().Message;
    }
  }

  static string SteamValue(string contents, string key) {
    // Matches a whole line holding the quoted key, then spaces or tabs, then a quoted value; for
    // example a line with "buildid" and "123" yields 123.
    string pattern = "(?m)^[ \\t]*\"" + key + "\"[ \\t]+\"([^\"\\r\\n]*)\"[ \\t\\r]*$";
    var matches = Regex.Matches(contents, pattern);
    // A key that appears more than once is treated like a missing key and gives null.
    return matches.Count == 1 ? matches[0].Groups[1].Value : null;
  }

  static string[] VerifiedHashes(string build) {
    using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource)) {
      if (resource == null) throw new InvalidDataException("The verified build list is missing.");
      using (var reader = new StreamReader(resource)) {
        string line;
        while ((line = reader.ReadLine()) != null) {
          line = line.Trim();
          // Blank lines and lines starting with # are skipped; other lines split on spaces into a
          // build id followed by the hashes.
          if (line.Length == 0 || line[0] == '#') continue;
          var fields = line.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
          if (fields[0] != build) continue;
          // Only the first row whose id matches is used; with six files it must have exactly seven
          // fields, otherwise the whole check fails instead of trying a later row.
          if (fields.Length != Files.Length + 1) throw new InvalidDataException("The verified build entry is incomplete.");
          var result = new string[Files.Length];
          Array.Copy(fields, 1, result, 0, result.Length);
          return result;
        }
      }
    }
    // No matching row means the build is reported as unverified.
    return null;
  }
}

static class GameplayGate {
  /// <summary>
  /// Consulted only when the player is paused and the caller allows seated fishing; while it is
  /// null, paused players stay blocked.
  /// </summary>
  internal static Func<Player, bool> SeatedFishing;

  internal static bool GameUiOpen {
    get {
      var ui = UIHandler.Instance;
      // True while the inventory, another game window, the end-of-day screen or a scene transition
      // is active, or when the game suppressed item input this frame.
      return UIHandler.InventoryOpen || (ui != null && (ui.InventoryUiActiveInHierarchy || ui.AnotherUIOpen || ui.IsEndofDayScreenOpen)) || UIHandler.UIWasOpenThisFrame || UIHandler.SuppressItemUseInput || GameManager.SceneTransitioning;
    }
  }

  // System.Reflection: keep a stripped IME/TMP module from failing this gate.
  internal static bool TextInput {
    get {
      // A nonzero IMGUI keyboard control means an immediate-mode text field owns the keyboard.
      if (GUIUtility.keyboardControl != 0) return true;
      var system = EventSystem.current;
      var selected = system != null ? system.currentSelectedGameObject : null;
      if (selected == null || !selected.activeInHierarchy) return false;
      var input = selected.GetComponent<InputField>();
      if (input != null && input.isFocused) return true;
      // Components are found by type name so their isFocused state can be read through reflection
      // without a compile-time reference.
      var other = selected.GetComponent("TMP_InputField") ?? selected.GetComponent("PropertyNameField");
      if (other == null) return false;
      var property = other.GetType().GetProperty("isFocused");
      return property != null && (bool)property.GetValue(other, null);
    }
  }

  // Menus, search boxes, inventory selection, cutscenes and scene loading.
  // Keep the pointer excluded: a controller cursor may leave the window.
  internal static bool CanInteract(Player player) {
    // Shares GameplayReady with CanControl but accepts a controller without the pointer check;
    // paused players never pass here.
    return GameplayReady(player, false) && (MouseVisualManager.UsingController || MouseInWindow());
  }

  // Keyboard lock/plant/eat and hold-to-fish/mine states also require a real
  // pointer on this screen.
  internal static bool CanControl(Player player, bool allowSeatedFishing = false) {
    // Rejects controller mode outright, so these actions work only with a mouse cursor inside the
    // window.
    return GameplayReady(player, allowSeatedFishing) && !MouseVisualManager.UsingController && MouseInWindow();
  }

  // A stable cursor on another monitor has no usable position, including the
  // zero reported immediately after the game window has focus.
  static bool MouseInWindow() {
    var mouse = Input.mousePosition;
    // Screen coordinates start at the bottom-left; width and height are exclusive, so a cursor at
    // x equal to Screen.width counts as outside.
    return mouse.x >= 0f && mouse.y >= 0f && mouse.x < Screen.width && mouse.y < Screen.height;
  }

  static bool GameplayReady(Player player, bool allowSeatedFishing) {
    // Every condition must hold: the player must be Player.Instance, owned, and not the main-menu
    // player. The window must be focused, with no open UI or text entry. Input and action-bar
    // changes must be allowed, with Interact and Inventory not disabled. The player must not be
    // sleeping, dying, petting or in a mine cart, no cutscene may run, and time must be moving.
    return player != null && player == Player.Instance && player.IsOwner && !player.IsMainMenuPlayer &&
      Application.isFocused && !GameUiOpen && !TextInput &&
      PlayerInput.AllowInput && PlayerInput.AllowChangeActionBarItem &&
      !PlayerInput.DisabledButtons.ContainsKey(Wish.Button.Interact) &&
      !PlayerInput.DisabledButtons.ContainsKey(Wish.Button.Inventory) &&
      (!player.pause || (allowSeatedFishing && SeatedFishing != null && SeatedFishing(player))) &&
      !player.Sleeping && !player.Dying && !player.Petting && !player.InMineCart &&
      !Cutscene.Active && !Cutscene.WithinMultipartCutscene && Time.timeScale > 0f;
  }

  // Where Brivaria intentionally reads the game's own mouse-button controls.
  internal static bool CanAct(Player player, KeyCode actionKey = KeyCode.None, bool allowSeatedFishing = false) {
    // Each mouse button must be released unless it is actionKey; for example Mouse0 tolerates a
    // held left button, but a held right button still blocks. Interact and SecondaryInteract must
    // not be pressed either.
    return CanControl(player, allowSeatedFishing) &&
      (actionKey == KeyCode.Mouse0 || !Input.GetMouseButton(0)) &&
      (actionKey == KeyCode.Mouse1 || !Input.GetMouseButton(1)) &&
      !PlayerInput.GetButton(Wish.Button.Interact, false) &&
      !PlayerInput.GetButton(Wish.Button.SecondaryInteract, false);
  }
}

/// <summary>
/// A gold parcel carries a positive Gold and no Items; an item parcel carries Gold of zero and one
/// item's serialized bytes.
/// </summary>
sealed class GiftParcel {
  internal string Id, World, From, To, FromName, ToName;
  internal long Day;
  internal int Scene, Gold;
  internal byte[] Items; // Serialized bytes of one Item.
  internal bool IsGold { get { return Gold > 0; } }
  /// <summary>
  /// Accepts only 32 hex digits without dashes, the Guid "N" form.
  /// </summary>
  internal static bool GuidValue(string value) { Guid parsed; return value != null && value.Length == 32 && Guid.TryParseExact(value, "N", out parsed); }
  internal bool Valid {
    get {
      // Day must be a whole number of days in ticks, Scene must fit a short, names are capped at
      // 64 characters, and sender and recipient must differ. A negative Gold fails because the
      // item branch requires exactly zero.
      return GuidValue(Id) && GuidValue(World) && GuidValue(From) && GuidValue(To) && From != To &&
        FromName != null && ToName != null && FromName.Length <= 64 && ToName.Length <= 64 &&
        Day >= 0 && Day <= DateTime.MaxValue.Ticks && Day % TimeSpan.TicksPerDay == 0 &&
        Scene >= 0 && Scene <= short.MaxValue && (IsGold ? Items == null : Gold == 0 && Items != null && Items.Length > 0 && Items.Length <= 4096);
    }
  }

  internal byte[] Encode() {
    // Refusing invalid parcels here keeps Decode's validity check able to accept whatever Encode
    // produced.
    if (!Valid) throw new InvalidDataException("Invalid player gift.");
    using (var buffer = new MemoryStream())
    using (var output = new BinaryWriter(buffer, Encoding.UTF8)) {
      // Format byte 2 marks gold and 1 marks an item, and Decode picks the tail layout from it;
      // strings are length-prefixed UTF-8 as BinaryWriter writes them.
      output.Write((byte)(IsGold ? 2 : 1));
      output.Write(Id); output.Write(World); output.Write(From); output.Write(To);
      output.Write(FromName); output.Write(ToName); output.Write(Day); output.Write(Scene);
      if (IsGold) output.Write(Gold);
      else { output.Write(Items.Length); output.Write(Items); }
      return buffer.ToArray();
    }
  }

  internal static GiftParcel Decode(byte[] bytes) {
    // The size cap bounds the input before any field is read.
    if (bytes == null || bytes.Length > 6144) throw new InvalidDataException("Invalid gift size.");
    using (var buffer = new MemoryStream(bytes))
    using (var input = new BinaryReader(buffer, Encoding.UTF8)) {
      byte version = input.ReadByte();
      if (version != 1 && version != 2) throw new InvalidDataException("Unknown gift format.");
      var parcel = new GiftParcel {
        Id = input.ReadString(), World = input.ReadString(), From = input.ReadString(), To = input.ReadString(),
        FromName = input.ReadString(), ToName = input.ReadString(), Day = input.ReadInt64(), Scene = input.ReadInt32(),
      };
      if (version == 2) parcel.Gold = input.ReadInt32();
      else {
        int count = input.ReadInt32();
        // The count is range-checked before ReadBytes so a corrupt length cannot request a large
        // buffer; a short read means the data ended early.
        if (count < 1 || count > 4096) throw new InvalidDataException("Invalid gift items.");
        parcel.Items = input.ReadBytes(count);
        if (parcel.Items.Length != count) throw new EndOfStreamException();
      }
      // Trailing bytes after the last field are rejected, as is any parcel Valid refuses.
      if (!parcel.Valid || buffer.Position != buffer.Length) throw new InvalidDataException("Invalid gift contents.");
      return parcel;
    }
  }

  internal string Hash {
    // SHA-256 in Base64 is always 44 characters, which Load checks. Gold parcels hash sender,
    // recipient and amount; item parcels hash only the item bytes.
    get { using (var sha = SHA256.Create()) return Convert.ToBase64String(IsGold ? sha.ComputeHash(Encoding.ASCII.GetBytes(From + To + Gold.ToString(CultureInfo.InvariantCulture))) : sha.ComputeHash(Items)); }
  }
  /// <summary>
  /// Both keys are the 32-character world id plus another 32-character id, 64 in all as Load
  /// requires. Gold gifts key on the parcel id; item gifts key on the recipient here and on the
  /// sender in SeenKey.
  /// </summary>
  internal string SentKey { get { return World + (IsGold ? Id : To); } }
  internal string SeenKey { get { return World + (IsGold ? Id : From); } }
}

/// <summary>
/// One remembered gift: its parcel id, content hash and day.
/// </summary>
sealed class GiftStamp { internal string Id, Hash; internal long Day; }

/// <summary>
/// Holds the selected recipient, one pending outgoing parcel, sent and seen receipts, and the gift
/// experience budgets.
/// </summary>
sealed class GiftLedger {
  /// <summary>
  /// An empty Picker means no recipient is chosen; otherwise Load requires Picker and PickerWorld
  /// to be 32-digit ids.
  /// </summary>
  internal string Picker = "", PickerWorld = "", PickerName = "";
  internal GiftParcel Pending;
  internal readonly Dictionary<string, GiftStamp> Sent = new Dictionary<string, GiftStamp>(), Seen = new Dictionary<string, GiftStamp>();
  /// <summary>
  /// Day and running total for the budget Claim reads when called without a world.
  /// </summary>
  internal long ExperienceDay;
  internal int ExperienceUsed;
  internal readonly Dictionary<string, GiftExperienceBudget> ExperienceWorlds = new Dictionary<string, GiftExperienceBudget>();

  internal static bool Used(Dictionary<string, GiftStamp> rows, string key, long day) {
    // True when the key has a receipt dated on or after the given day, so an older receipt does
    // not block a later day.
    GiftStamp stored; return rows.TryGetValue(key, out stored) && stored.Day >= day;
  }
  internal static void Remember(Dictionary<string, GiftStamp> rows, string key, GiftParcel parcel) {
    // At most 4096 distinct keys per table, matching Load's limit; replacing an existing key is
    // always allowed.
    if (!rows.ContainsKey(key) && rows.Count >= 4096) throw new InvalidDataException("The gift history is full.");
    rows[key] = new GiftStamp { Id = parcel.Id, Hash = parcel.Hash, Day = parcel.Day };
  }

  internal string Saved {
    get {
      using (var buffer = new MemoryStream()) using (var output = new BinaryWriter(buffer, Encoding.UTF8)) {
        // Format 3 writes the picker fields, the optional pending parcel, Sent then Seen, the
        // global budget, then the per-world budgets; Load reads in exactly this order.
        output.Write((byte)3);
        output.Write(Picker ?? ""); output.Write(PickerWorld ?? ""); output.Write(PickerName ?? "");
        output.Write(Pending != null);
        // Encode throws for an invalid pending parcel, so saving fails rather than writing it.
        if (Pending != null) { var encoded = Pending.Encode(); output.Write(encoded.Length); output.Write(encoded); }
        foreach (var table in new[] {Sent, Seen}) {
          output.Write(table.Count);
          foreach (var pair in table) { output.Write(pair.Key); output.Write(pair.Value.Id); output.Write(pair.Value.Hash); output.Write(pair.Value.Day); }
        }
        output.Write(ExperienceDay);
        output.Write(ExperienceUsed);
        output.Write(ExperienceWorlds.Count);
        foreach (var pair in ExperienceWorlds) { output.Write(pair.Key); output.Write(pair.Value.Day); output.Write(pair.Value.Used); }
        return Convert.ToBase64String(buffer.ToArray());
      }
    }
  }

  internal static GiftLedger Load(string value) {
    var ledger = new GiftLedger();
    if (string.IsNullOrEmpty(value)) return ledger;
    // The Base64 text is capped at two million characters before decoding.
    if (value.Length > 2000000) throw new InvalidDataException("Gift history is too large.");
    byte[] bytes = Convert.FromBase64String(value);
    using (var buffer = new MemoryStream(bytes)) using (var input = new BinaryReader(buffer, Encoding.UTF8)) {
      byte version = input.ReadByte();
      // Versions 1 and 2 are still read. Version 1 ends after the receipts, and version 2 adds
      // only the global budget, leaving later fields at their defaults.
      if (version < 1 || version > 3) throw new InvalidDataException("Unknown gift history.");
      ledger.Picker = input.ReadString(); ledger.PickerWorld = input.ReadString(); ledger.PickerName = input.ReadString();
      if ((ledger.Picker != "" && (!GiftParcel.GuidValue(ledger.Picker) || !GiftParcel.GuidValue(ledger.PickerWorld))) || ledger.PickerName.Length > 64)
        throw new InvalidDataException("Invalid gift selection.");
      if (input.ReadBoolean()) {
        // The pending parcel is length-prefixed and validated again through Decode.
        int length = input.ReadInt32(); if (length < 1 || length > 6144) throw new InvalidDataException("Invalid pending gift."); var encoded = input.ReadBytes(length);
        if (encoded.Length != length) throw new EndOfStreamException(); ledger.Pending = GiftParcel.Decode(encoded);
      }
      foreach (var table in new[] {ledger.Sent, ledger.Seen}) {
        int count = input.ReadInt32(); if (count < 0 || count > 4096) throw new InvalidDataException("Invalid gift history count.");
        while (count-- > 0) {
          string key = input.ReadString(); var stamp = new GiftStamp { Id = input.ReadString(), Hash = input.ReadString(), Day = input.ReadInt64() };
          // Each receipt key must be two 32-digit ids, the hash 44 characters, and the day a whole
          // day in ticks; keys must be unique within the table.
          if (key.Length != 64 || !GiftParcel.GuidValue(key.Substring(0, 32)) || !GiftParcel.GuidValue(key.Substring(32)) || !GiftParcel.GuidValue(stamp.Id) ||
            stamp.Hash.Length != 44 || stamp.Day < 0 || stamp.Day > DateTime.MaxValue.Ticks || stamp.Day % TimeSpan.TicksPerDay != 0 || table.ContainsKey(key))
            throw new InvalidDataException("Invalid gift receipt.");
          table.Add(key, stamp);
        }
      }
      if (version >= 2) {
        ledger.ExperienceDay = input.ReadInt64(); ledger.ExperienceUsed = input.ReadInt32();
        if (!GiftExperienceBudget.Valid(ledger.ExperienceDay, ledger.ExperienceUsed)) throw new InvalidDataException("Invalid gift experience history.");
      }
      if (version >= 3) {
        // The limit of 256 worlds matches the cap Claim applies when adding worlds.
        int count = input.ReadInt32(); if (count < 0 || count > 256) throw new InvalidDataException("Too many gift XP worlds.");
        while (count-- > 0) {
          string world = input.ReadString(); var budget = new GiftExperienceBudget { Day = input.ReadInt64(), Used = input.ReadInt32() };
          if (!GiftParcel.GuidValue(world) || !GiftExperienceBudget.Valid(budget.Day, budget.Used) || ledger.ExperienceWorlds.ContainsKey(world)) throw new InvalidDataException("Invalid world gift XP budget.");
          ledger.ExperienceWorlds.Add(world, budget);
        }
      }
      // Bytes left over mark the history as corrupt.
      if (buffer.Position != buffer.Length) throw new InvalidDataException("Unexpected gift history.");
      return ledger;
    }
  }
}

/// <summary>
/// Valid when the day is a whole day in ticks and the used amount lies between 0 and DailyLimit.
/// </summary>
sealed class GiftExperienceBudget { internal long Day; internal int Used; internal static bool Valid(long day, int used) { return day >= 0 && day <= DateTime.MaxValue.Ticks && day % TimeSpan.TicksPerDay == 0 && used >= 0 && used <= GiftExperience.DailyLimit; } }

sealed class GiftExperienceInfo { internal GiftSkill Skill; internal int Base; internal int Rarity; }

static class GiftExperience {
  /// <summary>
  /// Most experience one budget can grant on one day.
  /// </summary>
  internal const int DailyLimit = 25;

  internal static int Amount(GiftExperienceInfo info, int quantity) {
    if (info == null || info.Skill == default(GiftSkill) || quantity < 1) return 0;
    int bonus = 0;
    // Each halving of the quantity adds one bonus point, up to three: quantity 5 becomes 2 then 1
    // for a bonus of 2, and 8 or more gives 3.
    while (quantity >= 2 && bonus < 3) { quantity /= 2; bonus++; }
    // Rarity counts from 0 to 2 and the total is capped at 9; for example base 3, rarity 1 and
    // bonus 2 give 6.
    return Math.Min(9, Math.Max(0, info.Base) + Math.Max(0, Math.Min(2, info.Rarity)) + bonus);
  }

  internal static int Claim(GiftLedger ledger, GiftExperienceInfo info, int quantity, long day, string world = null) {
    GiftExperienceBudget budget = null;
    // A world without a budget gets a new one unless 256 worlds are already tracked, in which case
    // nothing is awarded.
    if (world != null && !ledger.ExperienceWorlds.TryGetValue(world, out budget)) {
      if (ledger.ExperienceWorlds.Count >= 256) return 0;
      budget = new GiftExperienceBudget();
      ledger.ExperienceWorlds.Add(world, budget);
    }
    long last = budget == null ? ledger.ExperienceDay : budget.Day;
    int used = budget == null ? ledger.ExperienceUsed : budget.Used;
    // Claims dated before the last recorded day earn nothing.
    if (day < last) return 0;
    int amount = Amount(info, quantity);
    if (amount == 0) return 0;
    // A later day resets the used total before the cap is applied.
    if (day > last) used = 0;
    // With 20 already used today and an award of 6, only 5 is granted and the total reaches 25;
    // later claims that day grant 0.
    amount = Math.Min(amount, Math.Max(0, DailyLimit - used));
    ledger.ExperienceDay = day; ledger.ExperienceUsed = used + amount;
    if (budget != null) { budget.Day = day; budget.Used = used + amount; }
    return amount;
  }
}

static class GiftExperienceNative {
  // Resolve identity from the player's installed database. Failure fails
  // closed to zero XP.
  internal static bool TryInfo(byte[] bytes, out GiftExperienceInfo info) {
    // The item's id keys every cache. Answers can arrive asynchronously, so a first call may
    // return false until the database callback fills the entry.
    var item = GiftNative.Read(bytes).item;
    int id = item.ID();
    if (Cache.TryGetValue(id, out info)) return true;
    float deadline;
    // After 10 seconds of unscaled time with no cached answer, the item is cached with empty info,
    // which earns no experience.
    if (Deadlines.TryGetValue(id, out deadline) && Time.unscaledTime >= deadline) { Cache[id] = new GiftExperienceInfo(); Requested.Remove(id); return Cache.TryGetValue(id, out info); }
    // Only one database request per id is pending at a time; calls while it waits just read the
    // cache.
    if (Requested.Add(id)) {
      Deadlines[id] = Time.unscaledTime + 10f;
      // The cache is emptied whole once it grows past 2048 entries.
      if (Cache.Count > 2048) Cache.Clear();
      // Unknown ids, and any lookup while the database is missing, are cached as empty info right
      // away.
      if (Database.Instance == null || !Database.ValidID(id)) Cache[id] = new GiftExperienceInfo();
      else {
        // The failure callback and an exception from the request both store empty info and clear
        // the pending flag.
        try { Database.GetData<ItemData>(id, data => { Cache[id] = data == null ? new GiftExperienceInfo() : Describe(data, item.Type); Requested.Remove(id); }, () => { Cache[id] = new GiftExperienceInfo(); Requested.Remove(id); }); }
        catch { Cache[id] = new GiftExperienceInfo(); Requested.Remove(id); }
      }
    }
    return Cache.TryGetValue(id, out info);
  }
  static readonly Dictionary<int, GiftExperienceInfo> Cache = new Dictionary<int, GiftExperienceInfo>();
  static readonly HashSet<int> Requested = new HashSet<int>();
  static readonly Dictionary<int, float> Deadlines = new Dictionary<int, float>();
  /// <summary>
  /// Constant names of ItemID by value, filled once by the static constructor; Describe tests these
  /// names rather than ids for ores, bars, stones, logs and planks.
  /// </summary>
  static readonly Dictionary<int, string> Symbols = new Dictionary<int, string>();
  /// <summary>
  /// When two constants share a value, the first field returned by reflection keeps the name.
  /// </summary>
  static GiftExperienceNative() { foreach (var field in typeof(ItemID).GetFields(BindingFlags.Public | BindingFlags.Static)) if (field.IsLiteral && field.FieldType == typeof(int)) { int value = (int)field.GetRawConstantValue(); if (!Symbols.ContainsKey(value)) Symbols[value] = field.Name; } }

  internal static GiftExperienceInfo Describe(ItemData data, ItemType kind) {
    // Rarity is always recorded. Skill stays at its default unless a branch below matches, and
    // Amount treats that default as no experience.
    var result = new GiftExperienceInfo { Rarity = (int)data.rarity };
    string symbol; Symbols.TryGetValue(data.id, out symbol); symbol = symbol ?? "";
    // Rare-category items and two specific ids are excluded before any classification.
    if (data.category == ItemCategory.Rare || data.id == 6107 || data.id == 6116) return result;
    // Branches are tested in order: fish come first, and hoes count as mining before the general
    // tool rule reads the tool's profession.
    if (kind == ItemType.Fish) {
      result.Skill = GiftSkill.Fishing; result.Base = 3;
    } else if (kind == ItemType.Recipe || kind == ItemType.Map || data is SeedData || data.isAnimalProduct || kind == ItemType.FarmableTile) {
      result.Skill = GiftSkill.Farming; result.Base = 3;
    } else if (kind == ItemType.Hoe) {
      result.Skill = GiftSkill.Mining; result.Base = 4;
    } else if (data is ToolData) {
      result.Skill = FromNative(((ToolData)data).profession); result.Base = 4;
    } else if (data.isGem || symbol.EndsWith("Ore", StringComparison.Ordinal) || symbol.EndsWith("Bar", StringComparison.Ordinal) || symbol == "Stone" || symbol == "Heavystone" || symbol == "DeadStone" || symbol == "DeadHeavystone" || symbol == "ElvenStone" || symbol == "ElvenHeavystone" || symbol == "Coal" || symbol == "CrystalCluster" || symbol == "RefinedMetal" || symbol == "UnrefinedMetal") {
      // Bars give base 4; ores, stones, coal, gems and the other listed materials give 2.
      result.Skill = GiftSkill.Mining; result.Base = symbol.EndsWith("Bar", StringComparison.Ordinal) ? 4 : 2;
    } else if (data.category == ItemCategory.Weapons) {
      result.Skill = GiftSkill.Combat; result.Base = 3;
    } else if (data.isForageable || symbol == "Log" || symbol.EndsWith("Log", StringComparison.Ordinal) || symbol == "Hardwood" || symbol == "DeadHardwood" || symbol == "ElvenHardwood" || symbol.EndsWith("Plank", StringComparison.Ordinal) || symbol.EndsWith("Beam", StringComparison.Ordinal)) {
      result.Skill = GiftSkill.Exploration; result.Base = 2;
    }
    return result;
  }
  static GiftSkill FromNative(ProfessionType p) {
    // Any profession not listed maps to combat; Native maps the other way with the same fallback.
    switch (p) { case ProfessionType.Fishing: return GiftSkill.Fishing; case ProfessionType.Farming: return GiftSkill.Farming; case ProfessionType.Mining: return GiftSkill.Mining; case ProfessionType.Exploration: return GiftSkill.Exploration; default: return GiftSkill.Combat; }
  }
  static ProfessionType Native(GiftSkill p) {
    switch (p) { case GiftSkill.Fishing: return ProfessionType.Fishing; case GiftSkill.Farming: return ProfessionType.Farming; case GiftSkill.Mining: return ProfessionType.Mining; case GiftSkill.Exploration: return ProfessionType.Exploration; default: return ProfessionType.Combat; }
  }
  // The save is authoritative. Level and player displays are cosmetic refreshes.
  internal static void Apply(GiftSkill skill, int amount, Action persist) {
    // With nothing to award, the persist callback still runs.
    if (amount <= 0) { persist(); return; }
    var character = GameSave.CurrentCharacter;
    var type = Native(skill);
    var profession = character.Professions[type];
    float old = profession.experience;
    // Experience is raised before persist; if persist throws, the old value is restored and the
    // exception passes on.
    try { profession.experience = old + amount; persist(); }
    catch { profession.experience = old; throw; }
    try {
      int oldLevel = profession.level;
      // Level, level-up, display and end-of-day updates each run in their own try, so a failure
      // only logs a warning.
      profession.level = Profession.GetLevelFromExp(profession.experience);
      var levelUp = CharacterData.onLevelUp;
      // The level-up event fires only when the recomputed level is higher than before.
      if (profession.level > oldLevel && levelUp != null) levelUp(type, profession.level);
    } catch (Exception e) { UnityEngine.Debug.LogWarning("Gift XP saved; level refresh failed: " + e.Message); }
    try { var add = CharacterData.onAddEXP; if (add != null) add(type, amount); } catch (Exception e) { UnityEngine.Debug.LogWarning("Gift XP saved; display refresh failed: " + e.Message); }
    try { UIHandler.Instance.endOfDayScreen.RegisterXP(type, amount); } catch (Exception e) { UnityEngine.Debug.LogWarning("Gift XP saved; summary refresh failed: " + e.Message); }
  }
}

}
