// Stand-in for the game's dropped items lying in the world (Pickup); not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Wish
{
    // An item stack lying in the world; the player picks it up on coming near.
    public class Pickup : MonoBehaviour
    {
        public enum BounceAnimation { None, Normal, Small, Large }

        public static readonly List<Pickup> All = new List<Pickup>();

        public Item item;
        public int amount;
        public bool canPickup = true;
        public float pickupRange = 1f;
        private float _delay;

        // Drops `amount` of `item` at (x, y, z); it can be picked up after `pickupDelay` seconds.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Pickup Spawn(float x, float y, float z, Item item, int amount, bool canPickup = true, float pickupDelay = 0.5f,
            BounceAnimation bounce = BounceAnimation.Normal, float bounceHeight = 1f, float bounceTime = 0.25f, bool sendToNetwork = true)
        {
            if (item == null || amount <= 0) return null;
            var go = new GameObject("Pickup " + item.ID());
            go.transform.position = new Vector3(x, y, z);
            Pickup pickup = go.AddComponent<Pickup>();
            pickup.item = item; pickup.amount = amount; pickup.canPickup = canPickup; pickup._delay = pickupDelay;
            return pickup;
        }

        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        private void Update()
        {
            if (_delay > 0f) { _delay -= Time.deltaTime; return; }
            Player player = Player.Instance;
            if (!canPickup || player == null || player.Inventory == null) return;
            if ((player.transform.position - transform.position).magnitude > pickupRange) return;
            Collect(player.Inventory);
        }

        // Puts what fits into the inventory; the pickup disappears when nothing is left.
        public void Collect(Inventory inventory)
        {
            amount = inventory.AddItem(item, amount);
            if (amount <= 0) Destroy(gameObject);
        }
    }
}
