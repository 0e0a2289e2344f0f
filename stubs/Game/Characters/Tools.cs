// Stand-in for the game's held items and tools (UseItem and its subclasses); not the game's code.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Wish
{
    // Something the player holds and uses: Use*1 is the primary button, Use*2 the secondary.
    public class UseItem : MonoBehaviour
    {
        public Player Player;
        public ItemData itemData;
        public bool Using { get; protected set; }
        public int Uses { get; protected set; }

        public virtual void SetPlayer(Player player) { Player = player; }

        public virtual void UseDown1() { Using = true; }
        public virtual void Use1() { if (Using) Uses++; }
        public virtual void UseUp1() { Using = false; }
        public virtual void UseDown2() { }
        public virtual void Use2() { }
        public virtual void UseUp2() { }
    }

    public class Weapon : UseItem
    {
        public float attackSpeed = 1f;
        public float attackLockout = 0.3f;
        private bool _canAttack = true;
        private float _lockedUntil;

        private float AttackLockout => attackLockout;

        public float AttackSpeed() => attackSpeed;

        void Update() { if (!_canAttack && Time.time >= _lockedUntil) _canAttack = true; }

        // One swing: blocked until the lockout (scaled by attack speed) has passed.
        public override void Use1()
        {
            if (!_canAttack) return;
            Using = true;
            Uses++;
            _canAttack = false;
            _lockedUntil = Time.time + AttackLockout / Math.Max(0.01f, AttackSpeed());
            Using = false;
        }
    }

    public class Tool : Weapon
    {
        public float actionDelay = 0.5f;
        private GameObject _selection;
        private float ActionDelay => actionDelay;

        void Awake()
        {
            _selection = new GameObject("Selection");
            _selection.transform.SetParent(transform, false);
            _selection.AddComponent<SpriteRenderer>();
        }
    }

    public class Axe : Tool { }
    public class Pickaxe : Tool { }
    public class Hoe : Tool { }
    public class WateringCan : Tool { }
    public class Sword : Weapon { }
    public class CrossBow : Weapon { }

    // Cast on release, reel on the next press.
    public class FishingRod : Tool
    {
        public bool Reeling;
        public float power;
        private bool _canUseFishingRod = true;
        private bool _startCastingLine;
        private bool _fishing;
        private bool _collectingReward;
        private GameObject _powerSlider;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UseDown1()
        {
            if (!_canUseFishingRod || Player == null) return;
            if (_fishing) { Reeling = true; Using = true; return; }
            Using = true;
            _startCastingLine = true;
            power = 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Use1()
        {
            if (_startCastingLine) power = Mathf.Min(1f, power + Time.deltaTime);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UseUp1()
        {
            if (_startCastingLine)
            {
                _startCastingLine = false;
                DisableFishingPowerSlider();
                Vector2 at = Player != null ? Player.ExactPosition : (Vector2)transform.position;
                Action(new Vector2Int(Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.y)));
            }
            else if (Reeling)
            {
                Reeling = false;
                _collectingReward = true;
                CancelFishingAnimation();
            }
            Using = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Action(Vector2Int position)
        {
            _fishing = true;
            if (Player != null) Player.IsFishing = true;
        }

        private void CancelFishingAnimation()
        {
            _fishing = false;
            _collectingReward = false;
            Reeling = false;
            if (Player != null) Player.IsFishing = false;
        }

        private void DisableFishingPowerSlider() { if (_powerSlider != null) _powerSlider.SetActive(false); }
    }

    public class MountWhistle : UseItem
    {
        public PlayerMount mount;

        public override void UseDown1()
        {
            Using = true;
            if (Player != null)
            {
                if (Player.Mounted) Player.UnMount();
                else if (mount != null) Player.Mount(mount);
            }
            Uses++;
            Using = false;
        }
    }

    public class Food : UseItem
    {
        public bool Eating { get; private set; }
        public override void UseDown1() { Using = true; Eating = true; }
        public override void UseUp1() { Using = false; Eating = false; Uses++; }
    }

    public class KickstarterFood : UseItem
    {
        public bool Eating { get; private set; }
        public override void UseDown1() { Using = true; Eating = true; }
        public override void UseUp1() { Using = false; Eating = false; Uses++; }
    }

    public class PlaceableSpriteLoader : MonoBehaviour
    {
        public event Action<Sprite> OnLoadedAsset;
        // Host/test helper: reports the loaded artwork.
        public void Loaded(Sprite sprite) { OnLoadedAsset?.Invoke(sprite); }
    }

    // Places its Decoration at the sub-tile under the mouse.
    public class Placeable : UseItem
    {
        public Decoration Decoration;
        public ItemData _itemData;
        public Sprite _secondaryPreviewSprite;
        public Vector2 previewOffset;
        public float range = 4f;
        public bool snapToTile = true, snapToX, snapToY;
        public bool _canDestroyDecorations;
        private Vector2Int roundedMousePos;
        private byte variation;
        private bool canBePlaced;
        [SerializeField] private Sprite _previewSprite;
        private GameObject _preview;

        private Sprite PreviewSprite => _previewSprite;

        // Host/test helper: sets the preview artwork.
        public void SetPreviewSprite(Sprite sprite) { _previewSprite = sprite; }

        public override void UseDown1() { Using = true; PlaceDecoration(); }
        public override void UseUp1() { Using = false; }
        public override void Use2() { variation = (byte)((variation + 1) % 4); }

        private void MakeDecorationPreview(byte newVariation)
        {
            variation = newVariation;
            if (_preview == null)
            {
                _preview = new GameObject("Preview");
                _preview.transform.SetParent(transform, false);
                _preview.AddComponent<SpriteRenderer>().sprite = PreviewSprite;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            Camera cam = Player != null && Player.Camera != null ? Player.Camera : Camera.main;
            Vector2 mouse = (Vector2)(cam != null ? cam.ScreenToWorldPoint(Input.mousePosition) : Input.mousePosition) + previewOffset;
            // The sub-tile under the mouse: six to a tile, a tile row √2 world units tall.
            roundedMousePos = new Vector2Int(Mathf.FloorToInt(mouse.x * 6f), Mathf.FloorToInt(mouse.y / 1.41421354f * 6f));
            Vector2 at = new Vector2(roundedMousePos.x / 6f, roundedMousePos.y / 6f * 1.41421354f);
            Vector2 from = Player != null ? Player.ExactPosition : (Vector2)transform.position;
            canBePlaced = Decoration != null && (at - from).magnitude <= range;
            if (_preview != null) _preview.transform.position = at;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PlaceDecoration()
        {
            if (!canBePlaced || Decoration == null) return;
            Vector3Int position = new Vector3Int(roundedMousePos.x, roundedMousePos.y, 0);
            GameManager manager = GameManager.Instance;
            if (manager == null) return;
            bool valid = true;
            manager.InvalidDecorationPlacement(ref position, Decoration, variation, false, false, ref valid, true);
            if (!valid) return;
            manager.SetDecorationSubTile(position, Decoration, variation, out int height);
            Uses++;
            // One of the held stack is used up.
            if (Player != null && Player.Inventory != null && Player.ItemIndex >= 0) Player.Inventory.RemoveItemAt(Player.ItemIndex, 1);
        }
    }

    public class TilePlaceable : Placeable { }

    public class Seeds : UseItem
    {
        public GameObject _selection;
        void Awake()
        {
            _selection = new GameObject("Selection");
            _selection.transform.SetParent(transform, false);
            _selection.AddComponent<SpriteRenderer>();
        }
    }

    // The fishing line drawn between the rod tip and the bobber.
    public class CatenaryLineRenderer : MonoBehaviour
    {
        public Transform point1;
        public Transform point2;
        public int segments = 10;
        public Vector3[] Points { get; private set; } = new Vector3[0];

        void LateUpdate() { UpdateLine(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateLine()
        {
            if (point1 == null || point2 == null) return;
            Vector3 a = point1.position, b = point2.position;
            if (Points.Length != segments + 1) Points = new Vector3[segments + 1];
            for (int i = 0; i <= segments; i++)
            {
                float t = (float)i / segments;
                Vector3 p = a + (b - a) * t;
                p.y -= 0.5f * t * (1f - t) * (b - a).magnitude * 0.25f;
                Points[i] = p;
            }
        }
    }
}
