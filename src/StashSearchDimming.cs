/*
 * Dims the icons of a visible inventory whose items fail a search predicate, and puts their
 * colours back when they match again or the search ends. Two private Image fields of each icon are
 * read through reflection and have their alpha scaled down. The original colours are stored per
 * icon so each icon is dimmed at most once and can be restored later. Each Refresh dims newly
 * failing icons and restores any icon it did not mark on that pass. Restore undoes a single icon
 * and Clear undoes every icon.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Wish;

namespace MelveLin
{
    internal sealed class StashSearchDimming
    {
        /// <summary>
        /// Both field lookups run once per type load; if either comes back null, Refresh does
        /// nothing at all.
        /// </summary>
        private static readonly FieldInfo Sprite = typeof(ItemIcon).GetField("_image", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo Rarity = typeof(ItemIcon).GetField("_rarityBackground", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// An icon's presence here means it is currently dimmed, which stops a second Refresh from
        /// dimming it again.
        /// </summary>
        private readonly Dictionary<ItemIcon, IconColors> _dimmed = new Dictionary<ItemIcon, IconColors>();
        private readonly HashSet<ItemIcon> _keep = new HashSet<ItemIcon>();
        private readonly List<ItemIcon> _restore = new List<ItemIcon>();
        internal const float DimOpacity = .4f;

        internal void Refresh(Inventory visible, System.Func<Item, bool> matches)
        {
            if (visible == null || Sprite == null || Rarity == null) return;
            foreach (var item in visible.Items)
            {
                // Empty or invalid slots are skipped before the predicate runs, so matches is only
                // called with a real item that has a positive ID.
                if (item == null || item.slot == null || item.amount <= 0 || item.item == null || item.item.ID() <= 0 || matches(item.item)) continue;
                var icon = item.slot.GetComponentInChildren<ItemIcon>();
                // The icon found under the slot is skipped if it is being dragged or is not
                // showing this slot's item, so a moving icon is never dimmed.
                if (icon == null || icon.Dragging || icon.slot != item.slot || icon.item == null || icon.item.ID() != item.item.ID()) continue;
                _keep.Add(icon);
                // Creating IconColors dims at once, so alpha 1 becomes 0.4; because already stored
                // icons are skipped, a later pass never takes it to 0.16.
                if (!_dimmed.ContainsKey(icon)) _dimmed.Add(icon, new IconColors(icon));
            }
            // Icons are gathered first and restored afterwards because Restore removes entries
            // from _dimmed, which cannot change while it is being enumerated.
            foreach (var icon in _dimmed) if (!_keep.Contains(icon.Key)) _restore.Add(icon.Key);
            foreach (var icon in _restore) Restore(icon);
            _keep.Clear();
            _restore.Clear();
        }

        internal void Restore(ItemIcon icon)
        {
            // ReferenceEquals rejects only a true null, so an icon Unity has destroyed can still
            // be looked up and removed from the dictionary.
            if (ReferenceEquals(icon, null) || !_dimmed.TryGetValue(icon, out var colors)) return;
            colors.Restore();
            _dimmed.Remove(icon);
        }

        internal void Clear()
        {
            foreach (var colors in _dimmed.Values) colors.Restore();
            _dimmed.Clear();
        }

        private struct IconColors
        {
            private readonly Image _sprite;
            private readonly Image _rarity;
            private readonly Color _spriteColor;
            private readonly Color _rarityColor;

            internal IconColors(ItemIcon icon)
            {
                _sprite = Sprite.GetValue(icon) as Image;
                _rarity = Rarity.GetValue(icon) as Image;
                _spriteColor = Dim(_sprite);
                _rarityColor = Dim(_rarity);
            }

            /// <summary>
            /// Writes the dimmed colour and returns the original one; a null image yields default,
            /// which Restore never writes because it skips null images.
            /// </summary>
            private static Color Dim(Image image)
            {
                if (image == null) return default;
                var color = image.color;
                var dim = color;
                dim.a *= DimOpacity;
                image.color = dim;
                return color;
            }

            internal void Restore()
            {
                if (_sprite != null) _sprite.color = _spriteColor;
                if (_rarity != null) _rarity.color = _rarityColor;
            }
        }
    }
}
