using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// Reads player houses and sheds from the game and builds the PropertyDoor that the property
    /// hooks work with. A property is a placed PlayerHouse (kind 1) or Shed (kind 2); its door is
    /// the ScenePortalSpot under it.
    /// </summary>
    internal static class PropertyNative
    {
        /// <summary>
        /// Tier by item id, filled on first use. Tier is asked for every listed home on every
        /// housing tick, so the name is parsed once per item.
        /// </summary>
        private static readonly Dictionary<int, int> Tiers = new Dictionary<int, int>();
        private static PlayerHouse[] _houses;
        private static Shed[] _sheds;
        private static int _listedFrame = -1;

        /// <summary>
        /// The house tier of a record's item, read from the digits after "Tier" in the item's name
        /// ("Tier 3 House" and "Tier3House" both give 3). 0 when the item or its name is unknown,
        /// so an unknown house never counts as a tier 3 home. Unknown items are not cached, so a
        /// database that loads later is read then.
        /// </summary>
        internal static int Tier(PropertyRecord record)
        {
            if (record == null || record.Source.Item <= 0) return 0;
            int tier;
            if (Tiers.TryGetValue(record.Source.Item, out tier)) return tier;
            ItemInfoDatabase database = SingletonBehaviour<ItemInfoDatabase>.Instance;
            ItemSellInfo info;
            if (database == null || database.allItemSellInfos == null ||
                !database.allItemSellInfos.TryGetValue(record.Source.Item, out info) || info == null) return 0;
            tier = Math.Max(TierIn(info.name), TierIn(info.keyName));
            Tiers[record.Source.Item] = tier;
            return tier;
        }

        private static int TierIn(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            int at = name.IndexOf("Tier", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return 0;
            at += 4;
            while (at < name.Length && (name[at] == ' ' || name[at] == '_')) at++;
            int tier = 0;
            // At most two digits, so a long run of digits cannot overflow.
            for (int digits = 0; at < name.Length && digits < 2 && char.IsDigit(name[at]); at++, digits++)
                tier = tier * 10 + (name[at] - '0');
            return tier;
        }

        /// <summary>
        /// The property a door belongs to, or null when the portal is not a property door.
        /// </summary>
        internal static Decoration Root(ScenePortalSpot portal)
        {
            if (portal == null) return null;
            Decoration root = portal.GetComponentInParent<PlayerHouse>();
            if (root == null) root = portal.GetComponentInParent<Shed>();
            return root;
        }

        /// <summary>
        /// 1 for a house, 2 for a shed, 0 when the object is not a property (null included).
        /// </summary>
        internal static int Kind(Decoration decoration)
        {
            if (decoration == null) return 0;
            return decoration is PlayerHouse ? 1 : decoration is Shed ? 2 : 0;
        }

        /// <summary>
        /// The door of a property, or null when it is not a property or has no door.
        /// </summary>
        internal static ScenePortalSpot Portal(Decoration decoration)
        {
            return Kind(decoration) == 0 ? null : decoration.transform.GetComponentInChildren<ScenePortalSpot>();
        }

        /// <summary>
        /// A fresh record for the property behind a door, with the door and the spot a player
        /// stands at to use it. Null when the portal is not a property door, or while the scene is
        /// still loading and the property is not yet where its anchor says.
        /// </summary>
        internal static PropertyDoor Door(ScenePortalSpot portal)
        {
            Decoration root = Root(portal);
            int kind = Kind(root);
            if (kind == 0) return null;
            if (GameManager.SceneTransitioning || ScenePortalManager.LoadingScenes ||
                root.sceneID != ScenePortalManager.ActiveSceneIndex) return null;
            AutomationAnchor source = AutomationNative.Anchor(root);
            if (AutomationNative.Live(source) != root) return null;
            return new PropertyDoor
            {
                Record = new PropertyRecord { Id = Guid.NewGuid().ToString("N"), Source = source,
                    Kind = (byte)kind, Number = Number(root, kind) },
                Portal = portal,
                At = portal.transform.position
            };
        }

        /// <summary>
        /// The property's number among the live properties of its kind in its scene, ordered by
        /// anchor (x, then y, then z). Houses hold numbers 0 to 7 and sheds 0 to 11, the range
        /// PropertyRecord.Read accepts, so a ninth house or thirteenth shed throws.
        /// </summary>
        private static int Number(Decoration root, int kind)
        {
            AutomationAnchor own = AutomationNative.Anchor(root);
            int number = 0;
            // The door label asks for a door every frame the prompt shows, so the scene is
            // searched at most once a frame.
            if (_listedFrame != Time.frameCount)
            {
                _houses = UnityEngine.Object.FindObjectsOfType<PlayerHouse>();
                _sheds = UnityEngine.Object.FindObjectsOfType<Shed>();
                _listedFrame = Time.frameCount;
            }
            foreach (Decoration other in kind == 1 ? (IEnumerable)_houses : _sheds)
            {
                if (other == null || other == root || other.sceneID != root.sceneID) continue;
                AutomationAnchor at = AutomationNative.Anchor(other);
                if (at.X < own.X || at.X == own.X && (at.Y < own.Y || at.Y == own.Y && at.Z < own.Z)) number++;
            }
            if (number >= (kind == 1 ? 8 : 12))
                throw new InvalidOperationException("This scene holds more " + (kind == 1 ? "houses" : "sheds") + " than properties allow.");
            return number;
        }

        /// <summary>
        /// Whether the player stands within range of a door spot, in x and y (depth is ignored).
        /// </summary>
        internal static bool Near(Player player, Vector3 at, float range = 3f)
        {
            if (player == null || float.IsNaN(range)) return false;
            Vector3 position = player.transform.position;
            float x = position.x - at.x, y = position.y - at.y;
            return x * x + y * y <= range * range;
        }

        /// <summary>
        /// Reads the door of the property anchored at source and hands it to done, or null when the
        /// anchor holds no property in the loaded scene. A door still loading is retried once a
        /// frame for up to five seconds before null is given.
        /// </summary>
        internal static void Read(AutomationAnchor source, Action<PropertyDoor> done)
        {
            PropertyDoor door;
            bool settled = TryRead(source, out door);
            BedRuntime runtime = BedRuntime.Instance;
            if (settled || runtime == null || !runtime.isActiveAndEnabled) { done(door); return; }
            runtime.StartCoroutine(ReadLater(source, done, Time.unscaledTime + 5f));
        }

        private static IEnumerator ReadLater(AutomationAnchor source, Action<PropertyDoor> done, float until)
        {
            PropertyDoor door;
            do yield return null;
            while (!TryRead(source, out door) && Time.unscaledTime < until);
            done(door);
        }

        /// <summary>
        /// True when the answer is final: a door, or a scene where the anchor holds no property.
        /// False while the scene loads or the door lookup throws.
        /// </summary>
        private static bool TryRead(AutomationAnchor source, out PropertyDoor door)
        {
            door = null;
            if (source.Scene != ScenePortalManager.ActiveSceneIndex) return true;
            if (GameManager.SceneTransitioning || ScenePortalManager.LoadingScenes) return false;
            try
            {
                Decoration root = AutomationNative.Live(source);
                if (root == null) return true;
                door = Door(Portal(root));
                return door != null || Kind(root) == 0 || Portal(root) == null;
            }
            catch (Exception) { door = null; return false; }
        }
    }
}
