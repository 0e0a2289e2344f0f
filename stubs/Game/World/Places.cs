// Stand-in for the game's scenes and places (scene portals and settings, tiles, beds, houses, overnight updates, mesh generator); not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MemoryPack;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Wish
{
    public enum SceneFadeType { Default, Fade, DarkFade, None }

    [Serializable]
    public class SceneSettings
    {
        public string sceneName = "";
        public bool interior;
    }

    // The settings of each scene by index, filled by the host or a test.
    public class SceneSettingsManager : MonoBehaviour
    {
        private static SceneSettingsManager _instance;
        public static SceneSettingsManager Instance => _instance;
        public Dictionary<int, SceneSettings> sceneDictionary = new Dictionary<int, SceneSettings>();

        public SceneSettings GetCurrentSceneSettings
            => sceneDictionary.TryGetValue(ScenePortalManager.ActiveSceneIndex, out SceneSettings s) ? s : null;

        private void Awake() { _instance = this; }
        private void OnDestroy() { if (_instance == this) _instance = null; }

        // The index of a scene by name, from the settings (or -1).
        public int IndexOf(string sceneName)
        {
            foreach (KeyValuePair<int, SceneSettings> pair in sceneDictionary)
                if (pair.Value != null && string.Equals(pair.Value.sceneName, sceneName, StringComparison.OrdinalIgnoreCase)) return pair.Key;
            return -1;
        }
    }

    // Moves the player between scenes with a fade; the change takes place over frames.
    public class ScenePortalManager : SingletonBehaviour<ScenePortalManager>
    {
        public static short ActiveSceneIndex;
        public static string ActiveSceneName = "";
        public static bool LoadingScenes;
        public Image screenFade;
        public float fadeSeconds = 0.25f;
        private static readonly Dictionary<string, int> knownScenes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Host/test helper: names the active scene without a transition.
        public static void SetActiveScene(short index, string name) { ActiveSceneIndex = index; ActiveSceneName = name ?? ""; knownScenes[ActiveSceneName] = index; }

        private static short IndexOf(string scene)
        {
            int index = SceneSettingsManager.Instance != null ? SceneSettingsManager.Instance.IndexOf(scene) : -1;
            if (index < 0) index = SceneManager.GetSceneByName(scene).buildIndex;
            if (index >= 0) return (short)index;
            if (!knownScenes.TryGetValue(scene, out index)) knownScenes[scene] = index = 1000 + knownScenes.Count;
            return (short)index;
        }

        // onStart runs once the screen is dark, onSceneChanged right after the switch (player placed), onLoad last.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeScene(Vector2 position, string sceneToLoad, UnityAction onLoad, UnityAction onStart, UnityAction onSceneChanged, SceneFadeType fadeType = SceneFadeType.Default, float fadeSpeed = 1f)
        {
            if (LoadingScenes || string.IsNullOrEmpty(sceneToLoad)) return;
            StartCoroutine(ChangeRoutine(position, sceneToLoad, onLoad, onStart, onSceneChanged, fadeType, fadeSpeed));
        }

        public void ChangeScene(Vector2 position, string sceneToLoad, UnityAction onLoad, UnityAction onStart, SceneFadeType fadeType, float fadeSpeed)
            => ChangeScene(position, sceneToLoad, onLoad, onStart, null, fadeType, fadeSpeed);

        private IEnumerator ChangeRoutine(Vector2 position, string scene, UnityAction onLoad, UnityAction onStart, UnityAction onSceneChanged, SceneFadeType fadeType, float fadeSpeed)
        {
            LoadingScenes = true;
            GameManager.SceneTransitioning = true;
            float seconds = fadeType == SceneFadeType.None ? 0f : fadeSeconds / Math.Max(0.01f, fadeSpeed);
            for (float t = 0f; t < seconds; t += Time.deltaTime) { SetFade(t / seconds); yield return null; }
            SetFade(1f);
            onStart?.Invoke();
            UnloadScene();
            // The engine's active scene follows (loaded beside the others on the first visit).
            Scene target = SceneManager.GetSceneByName(scene);
            if (!target.IsValid()) { SceneManager.LoadScene(scene, LoadSceneMode.Additive); target = SceneManager.GetSceneByName(scene); }
            if (target.IsValid()) SceneManager.SetActiveScene(target);
            ActiveSceneName = scene;
            ActiveSceneIndex = IndexOf(scene);
            if (Player.Instance != null) Player.Instance.transform.position = new Vector3(position.x, position.y, 0f);
            if (GameManager.Instance != null) GameManager.Instance.LoadSceneDecorations(ActiveSceneIndex);
            onSceneChanged?.Invoke();
            yield return null;
            LoadingScenes = false;
            GameManager.SceneTransitioning = false;
            onLoad?.Invoke();
            for (float t = 0f; t < seconds; t += Time.deltaTime) { SetFade(1f - t / seconds); yield return null; }
            SetFade(0f);
        }

        private void SetFade(float alpha)
        {
            if (screenFade == null) return;
            Color c = screenFade.color; c.a = Mathf.Clamp01(alpha); screenFade.color = c;
        }

        // Lets go of the scene being left.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnloadScene() { }
    }

    // A doorway: using it (or walking into it) travels to its target scene.
    public class ScenePortalSpot : MonoBehaviour, IInteractable
    {
        public string targetScene = "";
        public Vector2 targetPosition;
        public bool requireInteract = true;
        public string interactText = "Enter";

        public InteractionInfo InteractionPoint => new InteractionInfo
        {
            transform = transform, interactionPoint = transform.position, canInteract = true, interactionText = new List<string> { interactText },
        };

        public void Interact(int interactType) => InteractWithPortal(null);
        public void EndInteract(int interactType) { }
        public void Target() { }
        public void UnTarget() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InteractWithPortal(Collider2D other)
        {
            if (ScenePortalManager.Instance != null && !string.IsNullOrEmpty(targetScene))
                ScenePortalManager.Instance.ChangeScene(targetPosition, targetScene, null, null, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnTriggerEnter2D(Collider2D collider)
        {
            if (requireInteract || collider == null || Player.Instance == null || collider.gameObject != Player.Instance.gameObject) return;
            InteractWithPortal(collider);
        }
    }

    // Tilled and watered ground of the active scene.
    public class TileManager : SingletonBehaviour<TileManager>
    {
        private readonly Dictionary<Vector2Int, byte> _tiles = new Dictionary<Vector2Int, byte>();
        public const byte Farmable = 1, Hoed = 2, Watered = 3;

        // Host/test helper: sets a tile's state (0 plain, or Farmable, Hoed, Watered).
        public void SetTile(Vector2Int tile, byte state) { if (state == 0) _tiles.Remove(tile); else _tiles[tile] = state; }
        public byte GetTile(Vector2Int tile) => _tiles.TryGetValue(tile, out byte s) ? s : (byte)0;
        public bool IsFarmOrHoedOrWatered(Vector2Int tile) => GetTile(tile) != 0;
    }

    // A bed: the player sleeps in it to end the day.
    public class Bed : Decoration, IInteractable
    {
        public bool isDoubleBed;
        public bool isMarriageBed;
        public bool hasMarriageRequirement;
        public Vector3 sleepOffset = new Vector3(0f, 0.5f, 0f);
        [SerializeField] private MarriageOvernightCutscene marriageOvernightCutscene;
        // The name of the NPC sleeping in this bed, if any.
        public string NPC = "";
        private bool _inRange;

        public Vector3 SleepingSpot => transform.position + sleepOffset;

        public InteractionInfo InteractionPoint
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => new InteractionInfo { transform = transform, interactionPoint = SleepingSpot, canInteract = Placed || IsPrePlaced, interactionText = new List<string> { "Sleep" } };
        }

        // 0 puts the player to sleep in this bed (which ends the day).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interact(int interactType)
        {
            if (interactType != 0 || Player.Instance == null) return;
            Player.Instance.RequestSleep(this);
        }

        public void EndInteract(int interactType) { }
        public void Target() { }
        public void UnTarget() { }

        // A married player's night in this bed: its bedtime scene (made the first time) with the spouse.
        internal void StartMarriageOvernight(string spouse)
        {
            if (marriageOvernightCutscene == null) marriageOvernightCutscene = gameObject.AddComponent<MarriageOvernightCutscene>();
            marriageOvernightCutscene.SetSpouse(spouse);
            marriageOvernightCutscene.Begin();
        }

        private void OnTriggerEnter2D(Collider2D col) { _inRange = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnTriggerExit2D(Collider2D col) { _inRange = false; }
    }

    // The player's house; it shows the spouse who lives there.
    public class PlayerHouse : Building
    {
        public string spouse = "";

        // Reads the spouse from the character's progress and shows them at home.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetSpouse()
        {
            spouse = GameSave.Instance != null ? GameSave.Instance.GetProgressStringCharacter(HouseRomanceRooms.MarriedProgressKey) : "";
            HouseRomanceRooms.MarriedNPC = spouse;
        }

        private void Start() => SetSpouse();
    }

    // The rooms of the house set up for the NPC the player married.
    public class HouseRomanceRooms : MonoBehaviour
    {
        public const string MarriedProgressKey = "MarriedWith";
        internal static string MarriedNPC = "";
        public GameObject[] roomObjects = new GameObject[0];
        public string shownFor = "";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetMarriedNPCFromHouse()
        {
            if (!string.IsNullOrEmpty(MarriedNPC)) return MarriedNPC;
            return GameSave.Instance != null ? GameSave.Instance.GetProgressStringCharacter(MarriedProgressKey) : "";
        }

        public void Initialize()
        {
            shownFor = GetMarriedNPCFromHouse();
            foreach (GameObject room in roomObjects) if (room != null) room.SetActive(room.name == shownFor);
        }

        private void OnEnable() => Initialize();
        private void OnDisable() { shownFor = ""; foreach (GameObject room in roomObjects) if (room != null) room.SetActive(false); }
    }

    // A barn's inside: one of three tiers of objects is shown, by the barn's upgrade level.
    public class BarnInterior : MonoBehaviour
    {
        [SerializeField] private GameObject[] barnObjects = new GameObject[3];
        public int tier;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            for (int i = 0; i < barnObjects.Length; i++) if (barnObjects[i] != null) barnObjects[i].SetActive(i == tier);
        }

        private void Start() => Initialize();
    }

    public enum DecorationUpdateType { Decoration, Crop, Animal }
    public enum DecorationType { Decoration, AutoCollector, CraftingTable, Chest, Crop, Tree }

    // Runs the overnight updates of the saved decorations of every scene.
    public class DecorationUpdater : SingletonBehaviour<DecorationUpdater>
    {
        public static int OvernightSceneIndex;
        public const int CollectorSlots = 30;
        private ChestData autoCollectorData;
        // What collectors gather overnight, per scene (set by the host or a test: animal produce and the like).
        private static readonly Dictionary<int, List<ItemAmount>> produce = new Dictionary<int, List<ItemAmount>>();

        // Host/test helper: items a collector in `scene` gathers on the next overnight update.
        public static void AddProduce(int scene, Item item, int amount)
        {
            if (!produce.TryGetValue(scene, out var list)) produce[scene] = list = new List<ItemAmount>();
            list.Add(new ItemAmount(item, amount));
        }

        protected override void Awake() { base.Awake(); DayCycle.onDayEnd += RunOvernight; }
        protected override void OnDestroy() { DayCycle.onDayEnd -= RunOvernight; base.OnDestroy(); }

        // Updates each saved decoration in each scene of the world.
        public void RunOvernight()
        {
            GameSave save = GameSave.Instance;
            if (save == null) return;
            foreach (KeyValuePair<short, Dictionary<DecorationKey, DecorationPositionData>> scene in save.CurrentWorld.Decorations)
            {
                OvernightSceneIndex = scene.Key;
                foreach (DecorationKey key in new List<DecorationKey>(scene.Value.Keys))
                {
                    DecorationPositionData data = scene.Value[key];
                    RunUpdateFunction(DecorationUpdateType.Decoration, TypeOf(data.id), ref data);
                    scene.Value[key] = data;
                }
                produce.Remove(scene.Key);
            }
        }

        private static DecorationType TypeOf(int id)
        {
            Decoration prefab = GameManager.PrefabFor(id);
            if (prefab is AutoCollector) return DecorationType.AutoCollector;
            if (prefab is Chest) return DecorationType.Chest;
            if (prefab is CraftingTable) return DecorationType.CraftingTable;
            if (prefab is Crop) return DecorationType.Crop;
            if (prefab is Tree) return DecorationType.Tree;
            return DecorationType.Decoration;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool RunUpdateFunction(DecorationUpdateType updateType, DecorationType decorationType, ref DecorationPositionData data)
        {
            if (data == null || updateType != DecorationUpdateType.Decoration) return false;
            if (decorationType != DecorationType.AutoCollector) return false;
            autoCollectorData = data.meta == null || data.meta.Length == 0 ? new ChestData() : MemoryPackSerializer.Deserialize<ChestData>(data.meta) ?? new ChestData();
            if (autoCollectorData.items == null) autoCollectorData.items = new Dictionary<short, InventoryItemData>();
            for (short i = 0; i < CollectorSlots; i++)
                if (!autoCollectorData.items.ContainsKey(i)) autoCollectorData.items[i] = new InventoryItemData { Item = new NormalItem(0), Amount = 0 };
            if (produce.TryGetValue(OvernightSceneIndex, out var items))
                foreach (ItemAmount stack in items)
                {
                    ItemSellInfo info = ItemInfoDatabase.InfoFor(stack.item.ID()) ?? new ItemSellInfo();
                    AddItem(stack.item, info, stack.amount);
                }
            data.meta = MemoryPackSerializer.Serialize(autoCollectorData);
            autoCollectorData = null;
            return true;
        }

        // Adds to the collector's stacks (up to the stack size), then to its empty slots; what does not fit is lost.
        // The amount asked for stays as given (what is left is counted apart), as hooks on this method read it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddItem(Item item, ItemSellInfo info, int amount)
        {
            if (autoCollectorData == null || item == null || amount <= 0) return;
            int stack = info != null && info.stackSize > 0 ? info.stackSize : 999, left = amount;
            foreach (InventoryItemData slot in autoCollectorData.items.Values)
            {
                if (left <= 0) return;
                if (slot.Amount <= 0 || slot.Item == null || !slot.Item.EquivalentItem(item)) continue;
                int add = Math.Min(stack - slot.Amount, left);
                if (add > 0) { slot.Amount += add; left -= add; }
            }
            var keys = new List<short>(autoCollectorData.items.Keys); keys.Sort();
            foreach (short key in keys)
            {
                if (left <= 0) return;
                InventoryItemData slot = autoCollectorData.items[key];
                if (slot.Amount > 0 && slot.Item != null && slot.Item.ID() != 0) continue;
                int add = Math.Min(stack, left);
                autoCollectorData.items[key] = new InventoryItemData { Item = item.DeepCloneItem(), Amount = add };
                left -= add;
            }
        }
    }

    // One quad of a generated sprite mesh: the corners in pixels, z the depth along the sprite's height.
    [Serializable]
    public class Square
    {
        public Vector3 BotLeft, BotRight, TopLeft, TopRight;
    }

    // Builds a mesh from a sprite cut into squares (for sprites drawn with depth).
    public class MeshGenerator : MonoBehaviour
    {
        public Sprite sprite;
        public Material shader;
        public bool flip;
        public List<Square> Squares = new List<Square>();
        public float pixelsPerUnit = 24f;
        public event Action OnMeshGenerated;
        public Mesh GeneratedMesh { get; private set; }

        public void SetSpriteAndRegenerate(Sprite newSprite) { sprite = newSprite; GenerateMesh(); }

        public void GenerateMesh()
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            if (Squares != null)
                foreach (Square s in Squares)
                {
                    int b = vertices.Count;
                    foreach (Vector3 corner in new[] { s.BotLeft, s.BotRight, s.TopLeft, s.TopRight })
                        vertices.Add(new Vector3((flip ? -corner.x : corner.x) / pixelsPerUnit, corner.y / pixelsPerUnit, corner.z / pixelsPerUnit));
                    triangles.AddRange(flip ? new[] { b, b + 1, b + 2, b + 2, b + 1, b + 3 } : new[] { b, b + 2, b + 1, b + 1, b + 2, b + 3 });
                }
            var mesh = new Mesh();
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            GeneratedMesh = mesh;
            MeshFilter filter = GetComponent<MeshFilter>();
            if (filter != null) filter.mesh = mesh;
            OnMeshGenerated?.Invoke();
        }
    }
}
