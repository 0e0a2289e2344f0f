// Stand-in for the game's save data and save keeping (GameSave, GameSaveData, WorldData, CharacterData, SaveLoadingSystem); not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using MemoryPack;
using UnityEngine;

namespace Wish
{
    // Where a decoration sits in a scene's save: tile x, y and height z.
    [MemoryPackable]
    public readonly partial struct DecorationKey : IEquatable<DecorationKey>
    {
        public readonly ushort X;
        public readonly ushort Y;
        public readonly sbyte Z;
        public DecorationKey(ushort x, ushort y, sbyte z) { X = x; Y = y; Z = z; }
        public bool Equals(DecorationKey other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is DecorationKey k && Equals(k);
        public override int GetHashCode() => (X << 16) ^ Y ^ (Z << 8);
        public override string ToString() => "(" + X + ", " + Y + ", " + Z + ")";
    }

    // A saved decoration: its item id, variation, position and state bytes.
    [MemoryPackable]
    public partial class DecorationPositionData
    {
        public int id;
        public byte variation;
        public int x, y, z;
        public byte[] meta;
    }

    [MemoryPackable]
    public partial class ChestData
    {
        public string name = "";
        public int color;
        public int x, y;
        public bool inUse;
        public Dictionary<short, InventoryItemData> items = new Dictionary<short, InventoryItemData>();
    }

    [MemoryPackable]
    public partial class ItemCraftInfo
    {
        public Item item;
        public int amount;
        public float craftTime;
        public List<ItemAmount> input = new List<ItemAmount>();
    }

    [MemoryPackable]
    public partial class CraftingTableData
    {
        public List<ItemCraftInfo> items = new List<ItemCraftInfo>();
        public List<ItemAmount> completeItems = new List<ItemAmount>();
        public float timeStart;
    }

    // A named progress flag that paths and quests check.
    [Serializable]
    public class Progress
    {
        public string progressID = "";
    }

    // A skill: experience, the level it gives, and the skill-tree nodes taken (node name -> points).
    [MemoryPackable]
    public partial class Profession
    {
        public float experience;
        public int level = 1;
        public Dictionary<string, int> nodes = new Dictionary<string, int>();

        // Level from total experience: each level needs 100 more than the last (100, 300, 600, ...).
        public static int GetLevelFromExp(float experience)
        {
            int level = 1;
            float need = 100f;
            while (experience >= need && level < 70) { experience -= need; level++; need += 100f; }
            return level;
        }

        public bool GetNode(string node, bool includeBonus = true) => nodes != null && nodes.TryGetValue(node, out int points) && points > 0;
        public int GetNodeAmount(string node, int max = 3, bool includeBonus = true)
            => nodes != null && nodes.TryGetValue(node, out int points) ? Math.Min(points, max) : 0;
    }

    [MemoryPackable]
    public partial class CharacterData
    {
        public static Action<ProfessionType, int> onLevelUp;
        public static Action<ProfessionType, float> onAddEXP;

        public string characterName = "";
        public byte characterIndex;
        public Dictionary<short, InventoryItemData> Items = new Dictionary<short, InventoryItemData>();
        public Dictionary<int, byte[]> Progress = new Dictionary<int, byte[]>();
        public Dictionary<ProfessionType, Profession> Professions = new Dictionary<ProfessionType, Profession>
        {
            { ProfessionType.Farming, new Profession() }, { ProfessionType.Exploration, new Profession() },
            { ProfessionType.Combat, new Profession() }, { ProfessionType.Fishing, new Profession() },
            { ProfessionType.Mining, new Profession() },
        };
        public Dictionary<string, MailData> Mail = new Dictionary<string, MailData>();
    }

    [MemoryPackable]
    public partial class WorldData
    {
        public int seed;
        public int coins;
        public Dictionary<int, byte[]> Progress = new Dictionary<int, byte[]>();
        // Scene index -> (position -> saved decoration).
        public Dictionary<short, Dictionary<DecorationKey, DecorationPositionData>> Decorations = new Dictionary<short, Dictionary<DecorationKey, DecorationPositionData>>();
    }

    [MemoryPackable]
    public partial class GameSaveData
    {
        public string fileName = "";
        public bool isFullSave = true;
        public CharacterData characterData = new CharacterData();
        public WorldData worldData = new WorldData();
    }

    // Reads and writes save files: MemoryPack bytes in persistentDataPath/CHARACTER_FOLDER.
    public static class SaveLoadingSystem
    {
        private const string CHARACTER_FOLDER = "Characters";

        // Host/test helper: the folder the save folder sits in (Application.persistentDataPath when not set).
        public static string SaveRoot;
        public static string Folder => Path.Combine(SaveRoot ?? Application.persistentDataPath, CHARACTER_FOLDER);

        public static string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Character";
            char[] bad = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (char c in name) sb.Append(Array.IndexOf(bad, c) >= 0 ? '_' : c);
            return sb.ToString();
        }

        internal static string FileNameFor(CharacterData character)
            => SanitizeFileName(character.characterName) + (character.characterIndex == 0 ? "" : character.characterIndex.ToString()) + ".save";

        // Writes the save; a character-only write keeps the world part already on disk.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WriteCharacterToFile(GameSaveData data, bool characterOnly)
        {
            if (data == null) return;
            if (string.IsNullOrEmpty(data.fileName)) data.fileName = FileNameFor(data.characterData);
            string path = Path.Combine(Folder, data.fileName);
            Directory.CreateDirectory(Folder);
            GameSaveData toWrite = data;
            if (characterOnly && File.Exists(path))
            {
                GameSaveData onDisk = Read(path);
                if (onDisk != null)
                    toWrite = new GameSaveData { fileName = data.fileName, isFullSave = onDisk.isFullSave, characterData = data.characterData, worldData = onDisk.worldData };
            }
            SanitizeProfessionNodesPreserveExperience(toWrite);
            byte[] bytes = MemoryPackSerializer.Serialize(toWrite);
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, true);
        }

        public static GameSaveData Read(string path)
        {
            if (!File.Exists(path)) return null;
            return MemoryPackSerializer.Deserialize<GameSaveData>(File.ReadAllBytes(path));
        }

        public static IEnumerable<GameSaveData> ReadAll()
        {
            if (!Directory.Exists(Folder)) yield break;
            foreach (string file in Directory.GetFiles(Folder, "*.save").OrderBy(f => f, StringComparer.Ordinal))
            {
                GameSaveData data = null;
                try { data = Read(file); } catch (Exception) { }
                if (data != null) yield return data;
            }
        }

        // Drops empty skill-tree nodes and keeps each profession's experience with its level recomputed.
        private static void SanitizeProfessionNodesPreserveExperience(GameSaveData data)
        {
            if (data?.characterData?.Professions == null) return;
            foreach (Profession p in data.characterData.Professions.Values)
            {
                if (p == null) continue;
                if (p.nodes == null) p.nodes = new Dictionary<string, int>();
                foreach (string key in p.nodes.Where(n => n.Value <= 0).Select(n => n.Key).ToList()) p.nodes.Remove(key);
                p.level = Profession.GetLevelFromExp(p.experience);
            }
        }
    }

    // Turns a saved item into a live item of the same kind (a deep copy).
    public static class GameSaveConverter
    {
        public static Item ConvertItem(Item item) => item?.DeepCloneItem();
    }

    // The running save: the current character and world, their progress flags, and writing them to disk.
    public class GameSave : SingletonBehaviour<GameSave>
    {
        public static event Action<string, int> onSetProgressIntWorld;

        private GameSaveData _currentSave;
        public GameSaveData CurrentSave { get => _currentSave ?? (_currentSave = new GameSaveData()); set => _currentSave = value; }
        public WorldData CurrentWorld => CurrentSave.worldData;
        public static CharacterData CurrentCharacter => Instance != null ? Instance.CurrentSave.characterData : null;

        public static Profession Farming => Skill(ProfessionType.Farming);
        public static Profession Exploration => Skill(ProfessionType.Exploration);
        private static Profession Skill(ProfessionType type)
        {
            CharacterData c = CurrentCharacter;
            if (c == null) return new Profession();
            if (!c.Professions.TryGetValue(type, out Profession p)) c.Professions[type] = p = new Profession();
            return p;
        }

        // Money: the running save's world purse, shared or not (in a split-money game each player's save holds their own).
        public static int Coins => Instance != null ? Instance.CurrentWorld.coins : 0;

        public Dictionary<int, ItemSellInfo> allItemSellInfos
            => ItemInfoDatabase.Instance != null ? ItemInfoDatabase.Instance.allItemSellInfos : _sellInfos;
        private readonly Dictionary<int, ItemSellInfo> _sellInfos = new Dictionary<int, ItemSellInfo>();

        public void AddCoins(int playerID, int amount, int currencyItem, int count, MoneySource source)
        {
            CurrentWorld.coins += amount;
            GlobalEvents.OnCoinsChanged?.Invoke();
        }

        private static byte[] Read(Dictionary<int, byte[]> progress, string key)
            => progress != null && progress.TryGetValue(Utilities.GetStableHashCode(key), out byte[] value) ? value : null;
        private static void Write(Dictionary<int, byte[]> progress, string key, byte[] value)
        {
            if (progress == null) return;
            int hash = Utilities.GetStableHashCode(key);
            if (value == null) progress.Remove(hash); else progress[hash] = value;
        }

        // World progress.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetProgressBoolWorld(string progressID) { byte[] v = Read(CurrentWorld.Progress, progressID); return v != null && v.Length > 0 && v[0] != 0; }
        public void SetProgressBoolWorld(string key, bool value, bool send = true) => Write(CurrentWorld.Progress, key, new[] { value ? (byte)1 : (byte)0 });
        public int GetProgressIntWorld(string key) { byte[] v = Read(CurrentWorld.Progress, key); return v != null && v.Length >= 4 ? BitConverter.ToInt32(v, 0) : 0; }
        public void SetProgressIntWorld(string key, int value, bool send = true)
        {
            Write(CurrentWorld.Progress, key, BitConverter.GetBytes(value));
            onSetProgressIntWorld?.Invoke(key, value);
        }
        public string GetProgressStringWorld(string key) { byte[] v = Read(CurrentWorld.Progress, key); return v == null ? "" : Encoding.UTF8.GetString(v); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetProgressStringWorld(string key, string value, bool send = true) => Write(CurrentWorld.Progress, key, Encoding.UTF8.GetBytes(value ?? ""));

        // Character progress.
        public bool GetProgressBoolCharacter(string key) { byte[] v = Read(CurrentSave.characterData.Progress, key); return v != null && v.Length > 0 && v[0] != 0; }
        public void SetProgressBoolCharacter(string key, bool value) => Write(CurrentSave.characterData.Progress, key, new[] { value ? (byte)1 : (byte)0 });
        public string GetProgressStringCharacter(string key) { byte[] v = Read(CurrentSave.characterData.Progress, key); return v == null ? "" : Encoding.UTF8.GetString(v); }
        public void SetProgressStringCharacter(string key, string value) => Write(CurrentSave.characterData.Progress, key, Encoding.UTF8.GetBytes(value ?? ""));

        // Decorations in the save.
        internal Dictionary<DecorationKey, DecorationPositionData> SceneDecorations(int scene, bool create)
        {
            if (!CurrentWorld.Decorations.TryGetValue((short)scene, out var map) && create)
                CurrentWorld.Decorations[(short)scene] = map = new Dictionary<DecorationKey, DecorationPositionData>();
            return map;
        }
        internal static DecorationKey Key(Vector3Int p) => new DecorationKey((ushort)p.x, (ushort)p.y, (sbyte)p.z);

        internal void AddDecorationToSave(Vector3Int position, int scene, int id, byte variation, byte[] meta)
            => SceneDecorations(scene, true)[Key(position)] = new DecorationPositionData { id = id, variation = variation, x = position.x, y = position.y, z = position.z, meta = meta };

        internal DecorationPositionData SavedDecoration(Vector3Int position, int scene)
        {
            var map = SceneDecorations(scene, false);
            return map != null && map.TryGetValue(Key(position), out var data) ? data : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveDecorationFromSave(Vector3Int position, int scene) => SceneDecorations(scene, false)?.Remove(Key(position));

        // The player's inventory in the save.
        public void SavePlayerInventory(IList<SlotItemData> items)
        {
            var saved = new Dictionary<short, InventoryItemData>();
            if (items != null)
                foreach (SlotItemData s in items)
                    if (s != null && !s.Empty) saved[(short)s.slotNumber] = new InventoryItemData { Item = s.item, Amount = s.amount };
            CurrentSave.characterData.Items = saved;
        }

        public void LoadPlayerInventory()
        {
            PlayerInventory inventory = Player.Instance != null ? Player.Instance.PlayerInventory : null;
            if (inventory == null) return;
            var content = new Dictionary<short, InventoryItemData>();
            for (short i = 0; i < inventory.Items.Count; i++)
                content[i] = CurrentSave.characterData.Items.TryGetValue(i, out var data) ? data : new InventoryItemData { Item = new NormalItem(0), Amount = 0 };
            inventory.LoadInventory(content);
            inventory.UpdateInventory();
        }

        // Writing and reading the save files; a save keeps the player's inventory.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveGame()
        {
            CurrentSave.isFullSave = true;
            if (Player.Instance != null && Player.Instance.PlayerInventory != null) SavePlayerInventory(Player.Instance.PlayerInventory.Items);
            SaveLoadingSystem.WriteCharacterToFile(CurrentSave, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteCharacterToFile(bool characterOnly) => SaveLoadingSystem.WriteCharacterToFile(CurrentSave, characterOnly);

        // Starts the game from the loaded save (LoadCharacter): the active scene's decorations and the backpack.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadGame()
        {
            if (GameManager.Instance != null) GameManager.Instance.LoadSceneDecorations(ScenePortalManager.ActiveSceneIndex);
            LoadPlayerInventory();
        }

        // Makes the saved character with this index the current one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadCharacter(int characterIndex)
        {
            GameSaveData found = SaveLoadingSystem.ReadAll().FirstOrDefault(d => d.characterData != null && d.characterData.characterIndex == characterIndex);
            if (found != null) CurrentSave = found;
        }
    }
}
