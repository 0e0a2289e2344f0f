// Stand-in for the game's shared basics (singleton base, directions, utilities, lobby flags); not the game's code.
using System;
using UnityEngine;

// The four facings, with the several names the game uses for each.
public enum Direction
{
    Down = 0, South = 0,
    Up = 1, North = 1,
    Left = 2, West = 2, W = 2, LEFT = 2,
    Right = 3, East = 3, E = 3, RIGHT = 3,
}

namespace Wish
{
    // The facing as the game also names it inside its own namespace (Wish.Direction): a value that
    // converts to and from the global Direction, with the same names.
    public readonly struct Direction : IEquatable<Direction>
    {
        private readonly global::Direction _value;
        public Direction(global::Direction value) { _value = value; }
        public static readonly Direction Down = global::Direction.Down, South = global::Direction.South;
        public static readonly Direction Up = global::Direction.Up, North = global::Direction.North;
        public static readonly Direction Left = global::Direction.Left, West = global::Direction.West, W = global::Direction.W, LEFT = global::Direction.LEFT;
        public static readonly Direction Right = global::Direction.Right, East = global::Direction.East, E = global::Direction.E, RIGHT = global::Direction.RIGHT;
        public static implicit operator global::Direction(Direction d) => d._value;
        public static implicit operator Direction(global::Direction d) => new Direction(d);
        public static explicit operator Direction(byte b) => new Direction((global::Direction)b);
        public static explicit operator Direction(int i) => new Direction((global::Direction)i);
        public static explicit operator byte(Direction d) => (byte)d._value;
        public static explicit operator int(Direction d) => (int)d._value;
        public static bool operator ==(Direction a, Direction b) => a._value == b._value;
        public static bool operator !=(Direction a, Direction b) => a._value != b._value;
        public bool Equals(Direction other) => _value == other._value;
        public override bool Equals(object obj) => obj is Direction d && d._value == _value || obj is global::Direction g && g == _value;
        public override int GetHashCode() => (int)_value;
        public override string ToString() => _value.ToString();
    }

    // One instance per type: set when the object wakes, cleared when it is destroyed.
    public class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T>
    {
        private static T _singleton;
        public static T Instance => _singleton;

        protected virtual void Awake() { _singleton = (T)this; }
        protected virtual void OnDestroy() { if (ReferenceEquals(_singleton, this)) _singleton = null; }
    }

    public enum MoneySource { None, Shop, Sell, House, Quest, Mail, Player }

    // Lobby-wide flags of the running session.
    public static class LobbySettings
    {
        public static ulong MyID;
        public static bool SharedMoney;
    }

    // Game-wide events.
    public static class GlobalEvents
    {
        public static Action OnCoinsChanged;
    }

    public static class Utilities
    {
        public static Item DeepCloneItem(Item item) => item?.DeepCloneItem();

        // A string hash that is the same on every run and machine.
        public static int GetStableHashCode(string text)
        {
            unchecked
            {
                int hash1 = 5381, hash2 = hash1;
                if (text == null) return 0;
                for (int i = 0; i < text.Length; i += 2)
                {
                    hash1 = ((hash1 << 5) + hash1) ^ text[i];
                    if (i == text.Length - 1) break;
                    hash2 = ((hash2 << 5) + hash2) ^ text[i + 1];
                }
                return hash1 + hash2 * 1566083941;
            }
        }

        // The pointer in world units; the offset lowers it toward the feet of what it points at.
        public static Vector2 MousePositionExact(float offset)
        {
            Vector3 screen = Input.mousePosition;
            Camera cam = Camera.main;
            Vector3 world = cam != null ? cam.ScreenToWorldPoint(screen) : screen;
            return new Vector2(world.x, world.y - offset);
        }

        // The pointer in tiles (a tile row is √2 world units tall), on the 1/6-tile grid that placement snaps to.
        public static Vector2 MousePositionFloat(float offset)
        {
            Vector2 p = MousePositionExact(offset);
            return new Vector2(Mathf.Round(p.x * 6f) / 6f, Mathf.Round(p.y / 1.41421354f * 6f) / 6f);
        }
    }
}
