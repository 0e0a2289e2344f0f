// Stand-in for the game's player character (Player and its parts); not the game's code.
using System.Collections.Generic;
using PSS;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

namespace Wish
{
    public class ControllerOffset { public bool PlacementMode; }
    public class CostumeHandler { public bool InCostume; }

    public class Player : MonoBehaviour
    {
        public static Player Instance { get; private set; }

        private HashSet<string> _pauseObjects = new HashSet<string>();
        private PlayerInteractions _interactions;
        private PlayerMount mount;
        private PlayerInventory _playerInventory;
        private Inventory _inventory;
        private QuestList _questList;
        private PlayerAnimationLayers _animationLayers;
        private bool _petGraphicsHidden;

        public bool IsOwner = true;
        public bool IsMainMenuPlayer;
        public int ID;
        public Camera Camera;
        public Transform Graphics;
        public Transform UseItemTransform;
        public ControllerOffset controllerOffset = new ControllerOffset();
        public CostumeHandler costumeHandler = new CostumeHandler();
        public Direction facingDirection = Direction.Down;
        public int emote;
        public bool EyesClosed;
        public bool LeftBed;
        public bool CompleteOvernight;
        public bool Sleeping;
        public bool ReadyToSleep = true;
        public bool PassedOut { get; private set; }
        public bool Dying;
        public bool Grounded = true;
        public bool InMineCart;
        public bool IsFishing;
        public bool Pathing;
        public bool Petting;
        public bool Teleporting;
        public float moveSpeed = 5f;
        public UseItem UseItem { get; private set; }
        public UnityAction<ushort> onSetUseItem;

        public int Item { get; private set; }
        public int ItemIndex { get; private set; }
        public ItemData ItemData { get; private set; }

        public bool pause => _pauseObjects.Count > 0;
        public bool Mounted => mount != null;
        public bool CanUseUseItem => !Sleeping && !Dying && !PassedOut;
        public Vector2 ExactPosition => transform.position;
        public Vector3 GraphicsPosition => Graphics != null ? Graphics.position : transform.position;
        public bool PetGraphicsHidden => _petGraphicsHidden;
        public PlayerInteractions Interactions => _interactions != null ? _interactions : (_interactions = GetComponentInChildren<PlayerInteractions>());
        public PlayerInventory PlayerInventory => _playerInventory != null ? _playerInventory : (_playerInventory = GetComponentInChildren<PlayerInventory>());
        public Inventory Inventory => _inventory != null ? _inventory : (_inventory = GetComponentInChildren<Inventory>());
        public QuestList QuestList => _questList != null ? _questList : (_questList = GetComponentInChildren<QuestList>());
        public PlayerAnimationLayers AnimationLayers => _animationLayers != null ? _animationLayers : (_animationLayers = GetComponentInChildren<PlayerAnimationLayers>());

        void Awake()
        {
            if (Instance == null) Instance = this;
            if (Graphics == null) Graphics = transform;
            if (Camera == null) Camera = Camera.main;
            // Every player comes with its parts: interactions, body layers, the hotbar and backpack in one inventory,
            // its quest log, and a physics body.
            new GameObject("Interactions").AddComponent<PlayerInteractions>().transform.SetParent(transform, false);
            new GameObject("Body").AddComponent<PlayerAnimationLayers>().transform.SetParent(transform, false);
            Inventory.CreateWithGrid<PlayerInventory>(transform, "Inventory", 65);
            new GameObject("Quests").AddComponent<QuestList>().transform.SetParent(transform, false);
            gameObject.AddComponent<Rigidbody2D>();
            gameObject.AddComponent<BoxCollider2D>();
        }

        // A remote player made before the local one gives Instance back once its flags are set.
        void Start()
        {
            if (Instance != this || IsOwner) return;
            Instance = null;
            foreach (Player p in FindObjectsOfType<Player>()) if (p.IsOwner) { Instance = p; break; }
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        void OnEnable() { DayCycle.onDayEnd += OnDayEnd; }
        void OnDisable() { DayCycle.onDayEnd -= OnDayEnd; }

        // A day that ends while the player is still up makes them pass out.
        void OnDayEnd() { if (IsOwner && !IsMainMenuPlayer && !Sleeping) PassOut(); }

        void Update()
        {
            if (!IsOwner) return;
            HandleInput();
            UseHeldItem();
        }

        // The held item gets the use buttons: UseTool1 is its primary use, Tool2 its secondary.
        void UseHeldItem()
        {
            if (UseItem == null || pause || !CanUseUseItem || !PlayerInput.AllowInput) return;
            if (PlayerInput.GetButtonDown(Button.UseTool1, false)) UseItem.UseDown1();
            if (PlayerInput.GetButton(Button.UseTool1, false)) UseItem.Use1();
            if (PlayerInput.GetButtonUp(Button.UseTool1, false)) UseItem.UseUp1();
            if (PlayerInput.GetButtonDown(Button.Tool2, false)) UseItem.UseDown2();
            if (PlayerInput.GetButton(Button.Tool2, false)) UseItem.Use2();
            if (PlayerInput.GetButtonUp(Button.Tool2, false)) UseItem.UseUp2();
        }

        public void AddPauseObject(string pauseObject) { if (pauseObject != null) _pauseObjects.Add(pauseObject); }
        public void RemovePauseObject(string pauseObject) { if (pauseObject != null) _pauseObjects.Remove(pauseObject); }

        // Reads the movement axes and moves the player, turning to face the way it walks.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleInput()
        {
            if (pause || Sleeping || PassedOut || Dying || !PlayerInput.AllowMovement) return;
            Vector2 input = new Vector2(PlayerInput.GetAxis("Horizontal", false), PlayerInput.GetAxis("Vertical", false));
            if (input.sqrMagnitude <= 0f) return;
            if (input.sqrMagnitude > 1f) input = input.normalized;
            facingDirection = Mathf.Abs(input.x) > Mathf.Abs(input.y) ? (input.x > 0 ? Direction.Right : Direction.Left) : (input.y > 0 ? Direction.Up : Direction.Down);
            transform.position = transform.position + (Vector3)(input * moveSpeed * Time.deltaTime);
        }

        public void SetPosition(Vector2 position, bool snapCamera = false)
        {
            transform.position = new Vector3(position.x, position.y, transform.position.z);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetUseItem(ushort id, int slot, bool force)
        {
            if (!force && Item == id && ItemIndex == slot) return;
            Item = id;
            ItemIndex = slot;
            ItemData data = null;
            if (id != 0) Database.GetData<ItemData>(id, d => data = d);
            ItemData = data;
            if (UseItem != null) Destroy(UseItem.gameObject);
            UseItem = null;
            // The definition's use item is copied into the player's hand.
            if (data != null && data.useItem != null)
            {
                UseItem = Instantiate(data.useItem, UseItemTransform != null ? UseItemTransform : transform, false);
                UseItem.itemData = data;
                UseItem.SetPlayer(this);
            }
            onSetUseItem?.Invoke(id);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Emote(byte emoteId) { emote = emoteId; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetGraphicsActive(bool active)
        {
            if (Graphics != null && Graphics != transform) Graphics.gameObject.SetActive(active);
        }

        public void Mount(PlayerMount playerMount) { mount = playerMount; }
        public void UnMount() { mount = null; }
        public void HidePetGraphics() { _petGraphicsHidden = true; }
        public void ShowPetGraphics() { _petGraphicsHidden = false; }

        // Asks to sleep in a bed: ready, then the sleep starts.
        public void RequestSleep(Bed bed, bool passOut = false, UnityAction onSleep = null, bool skipDialogue = false)
        {
            if (Sleeping || bed == null) return;
            ReadyToSleep = true;
            // A married player going to bed gets the couple's bedtime scene.
            GameSave save = GameSave.Instance;
            if (save != null && save.GetProgressBoolCharacter("Married")) bed.StartMarriageOvernight(save.GetProgressStringCharacter("MarriedWith"));
            StartSleep(bed);
            onSleep?.Invoke();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartSleep(Bed bed)
        {
            Sleeping = true;
            EyesClosed = true;
            LeftBed = false;
            if (bed != null) transform.position = bed.SleepingSpot;
            Sleep();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Sleep()
        {
            Sleeping = true;
            CompleteOvernight = false;
            // In co-op the night falls once every player sleeps.
            if (GameManager.Multiplayer && System.Array.Exists(FindObjectsOfType<Player>(), p => !p.Sleeping)) return;
            DayCycle day = DayCycle.Instance;
            if (day != null && !day.TransitioningDays) day.EndDay();
            if (UIHandler.Instance != null) UIHandler.Instance.ShowOvernightUI();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PassOut()
        {
            PassedOut = true;
            Sleep();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinishSleeping()
        {
            Sleeping = false;
            PassedOut = false;
            EyesClosed = false;
            CompleteOvernight = true;
        }
    }

    public class PlayerMount : MonoBehaviour
    {
        public int id;
    }

    public class PlayerAnimationLayers : MonoBehaviour
    {
        public int race;
        private MeshGenerator _head, _hair, _hairGlow, _hat, _hatGlow, _ears, _face, _eye, _eyeGlow, _mouth, _wingGlow, _leg, _pants;

        void Awake()
        {
            _head = Layer("Head"); _hair = Layer("Hair"); _hairGlow = Layer("HairGlow"); _hat = Layer("Hat"); _hatGlow = Layer("HatGlow");
            _ears = Layer("Ears"); _face = Layer("Face"); _eye = Layer("Eye"); _eyeGlow = Layer("EyeGlow"); _mouth = Layer("Mouth");
            _wingGlow = Layer("WingGlow"); _leg = Layer("Leg"); _pants = Layer("Pants");
        }

        // Each body part is a child generator; a missing child is created.
        MeshGenerator Layer(string name)
        {
            Transform child = transform.Find(name);
            if (child == null) { child = new GameObject(name).transform; child.SetParent(transform, false); }
            MeshGenerator g = child.GetComponent<MeshGenerator>();
            return g != null ? g : child.gameObject.AddComponent<MeshGenerator>();
        }

        // Keeps the face layers in line with the head each frame.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            if (_head == null) return;
            foreach (MeshGenerator part in new[] { _eye, _eyeGlow, _mouth })
                if (part != null) part.transform.localPosition = _head.transform.localPosition;
        }
    }

    public class InteractableEntry
    {
        public IInteractable interactable;
        public InteractableEntry(IInteractable interactable) { this.interactable = interactable; }
    }

    public class PlayerInteractions : MonoBehaviour
    {
        private Material shader;
        private MeshGenerator outline;
        private MeshGenerator _cachedOutlineMesh;

        public List<InteractableEntry> Interactables = new List<InteractableEntry>();
        public Dictionary<IInteractable, int> interactionCount = new Dictionary<IInteractable, int>();

        public IInteractable FirstInteractable => Interactables.Count > 0 ? Interactables[0].interactable : null;

        void Awake()
        {
            // The outline material, as the game's prefab holds it.
            shader = new Material(Shader.Find("Outline"));
            GameObject o = new GameObject("Outline");
            o.transform.SetParent(transform, false);
            outline = o.AddComponent<MeshGenerator>();
        }

        public void AddInteractable(IInteractable interactable)
        {
            if (interactable == null) return;
            interactionCount.TryGetValue(interactable, out int count);
            interactionCount[interactable] = count + 1;
            if (count == 0) Interactables.Add(new InteractableEntry(interactable));
        }

        public void RemoveInteractable(IInteractable interactable)
        {
            if (interactable == null || !interactionCount.TryGetValue(interactable, out int count)) return;
            if (count > 1) { interactionCount[interactable] = count - 1; return; }
            interactionCount.Remove(interactable);
            Interactables.RemoveAll(e => ReferenceEquals(e.interactable, interactable));
        }

        // Drops destroyed interactables, and reacts to Interact / SecondaryInteract on the first one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void LateUpdate()
        {
            Interactables.RemoveAll(e => e.interactable == null || e.interactable is Object o && o == null);
            IInteractable first = FirstInteractable;
            if (first == null) return;
            InteractionInfo info = first.InteractionPoint;
            // The outline copies the first interactable's mesh.
            MeshGenerator source = info != null && info.transform != null ? info.transform.GetComponentInChildren<MeshGenerator>() : null;
            if (source != _cachedOutlineMesh) { _cachedOutlineMesh = source; if (outline != null && source != null) { outline.Squares = source.Squares; outline.flip = source.flip; } }
            if (info != null && !info.canInteract) return;
            // A key that a window took this frame (the summary, the inventory, a dialogue) is not the player's too.
            if (UIHandler.UIWasOpenThisFrame || DialogueController.Instance != null && DialogueController.Instance.ShownThisFrame) return;
            if (PlayerInput.GetButtonDown(Button.Interact, false)) first.Interact(0);
            else if (PlayerInput.GetButtonDown(Button.SecondaryInteract, false)) first.Interact(1);
        }
    }
}
