/*
 * Builds a search bar overlay under a given parent. It has a framed single-line text field with a
 * placeholder, a Clear button to its right and a result label below, all styled from an existing
 * button's frame and colours and an existing text's font. Everything is assembled while Root is
 * inactive, and Root is switched on only after the last step succeeds. If any step throws, such as
 * a missing frame sprite, Root and every child made so far are destroyed and the exception is
 * rethrown. Callers wire behaviour through Input, Clear and Count, and call Dispose to tear the
 * overlay down.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelveLin
{
    internal sealed class HardwareStoreSearchUi
    {
        internal readonly GameObject Root;
        internal readonly TMP_InputField Input;
        internal readonly Button Clear;
        internal readonly TMP_Text Count;

        internal HardwareStoreSearchUi(Transform parent, TMP_Text style, Button button)
        {
            Root = new GameObject("BrivariaHardwareSearch", typeof(RectTransform));
            Root.layer = parent.gameObject.layer;
            // Root stays inactive during setup, so the input field and button added below are not
            // enabled until they are fully configured.
            Root.SetActive(false);
            try
            {
                RectTransform root = (RectTransform)Root.transform;
                root.SetParent(parent, false);
                // Stretches Root over the whole parent with zero offsets, so every child position
                // below is relative to the parent's full rect.
                Place(root, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

                GameObject search = Box("Search", root);
                RectTransform searchRect = (RectTransform)search.transform;
                // This anchors to the top edge across the full width. The field runs from 16 in
                // from the left to 76 in from the right, and from 52 to 28 below the top, which
                // makes it 24 units tall.
                Place(searchRect, new Vector2(0f, 1f), Vector2.one,
                    new Vector2(16f, -52f), new Vector2(-76f, -28f));
                Image searchFrame = Frame(search,
                    button.GetComponent<Image>());

                GameObject viewport = Box("Text Area", searchRect);
                RectTransform viewportRect = (RectTransform)viewport.transform;
                Place(viewportRect, Vector2.zero, Vector2.one,
                    new Vector2(7f, 0f), new Vector2(-7f, 0f));
                // RectMask2D clips entered text that scrolls past the 7-unit side insets of the
                // viewport.
                viewport.AddComponent<RectMask2D>();
                TMP_Text entered = Label("Text", viewportRect, style, 14f);
                entered.color = new Color(1f, 0.96f, 0.86f, 1f);
                entered.overflowMode = TextOverflowModes.Overflow;
                TMP_Text placeholder = Label("Placeholder", viewportRect, style, 14f);
                placeholder.text = "Search items...";
                placeholder.color = new Color(1f, 0.96f, 0.86f, 0.85f);
                Input = search.AddComponent<PropertyNameField>();
                Input.textViewport = viewportRect;
                Input.textComponent = entered;
                Input.placeholder = placeholder;
                Input.targetGraphic = searchFrame;
                Input.characterLimit = 96;
                Input.lineType = TMP_InputField.LineType.SingleLine;
                Input.richText = false;
                Input.colors = button.colors;
                // Starts the field empty without raising its change event, so no listener runs
                // during construction.
                Input.SetTextWithoutNotify("");

                GameObject clear = Box("Clear", root);
                // The Clear button shares the field's 24-unit vertical band and spans 70 to 16 in
                // from the right edge. That makes it 54 wide, with a 6-unit gap after the field's
                // right end at 76.
                Place((RectTransform)clear.transform, new Vector2(1f, 1f), Vector2.one,
                    new Vector2(-70f, -52f), new Vector2(-16f, -28f));
                Image clearFrame = Frame(clear, button.GetComponent<Image>());
                Clear = clear.AddComponent<Button>();
                Clear.targetGraphic = clearFrame;
                Clear.colors = button.colors;
                TMP_Text caption = Label("Caption", clear.transform, style, 13f);
                caption.text = "Clear";
                caption.color = entered.color;
                caption.alignment = TextAlignmentOptions.Center;

                Count = Label("Results", root, style, 11f);
                // A 15-unit strip from 69 to 54 below the top, sitting just under the search row,
                // which ends at 52.
                Place(Count.rectTransform, new Vector2(0f, 1f), Vector2.one,
                    new Vector2(18f, -69f), new Vector2(-18f, -54f));
                Count.text = "All items";
                Count.color = new Color(0.96f, 0.87f, 0.71f, 1f);
                Root.SetActive(true);
            }
            catch
            {
                // Destroying Root also removes every child already parented to it, so a failed
                // build leaves nothing behind.
                UnityEngine.Object.Destroy(Root);
                throw;
            }
        }

        /// <summary>
        /// Reads Root.layer, so it only works once Root has been assigned. Passing false to
        /// SetParent keeps the new object's local values instead of preserving its world position.
        /// </summary>
        private GameObject Box(string name, Transform parent)
        {
            GameObject box = new GameObject(name, typeof(RectTransform));
            box.layer = Root.layer;
            box.transform.SetParent(parent, false);
            return box;
        }

        /// <summary>
        /// Throws if the source button has no Image or no sprite. Otherwise it copies the sprite,
        /// colour, material and pixel density onto a sliced Image, so the borders keep their size
        /// when stretched.
        /// </summary>
        private static Image Frame(GameObject box, Image native)
        {
            if (native == null || native.sprite == null)
                throw new InvalidOperationException("The Hardware Store button frame is unavailable.");
            Image image = box.AddComponent<Image>();
            image.sprite = native.sprite;
            image.type = Image.Type.Sliced;
            image.color = native.color;
            image.material = native.material;
            image.pixelsPerUnitMultiplier = native.pixelsPerUnitMultiplier;
        // The frame must accept raycasts because it serves as the targetGraphic that receives
        // clicks for the field and the button.
        image.raycastTarget = true;
            return image;
        }
        private TMP_Text Label(string name, Transform parent, TMP_Text style, float size)
        {
            TextMeshProUGUI label = Box(name, parent).AddComponent<TextMeshProUGUI>();
            label.font = style.font;
            label.fontSharedMaterial = style.fontSharedMaterial;
            label.fontStyle = style.fontStyle;
            label.fontSize = size;
            label.enableAutoSizing = false;
            label.richText = false;
            label.enableWordWrapping = false;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.overflowMode = TextOverflowModes.Overflow;
            // Labels ignore raycasts so they do not block clicks meant for the field or button
            // underneath.
            label.raycastTarget = false;
            Place(label.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            return label;
        }

        /// <summary>
        /// Anchors are fractions of the parent rect, and the two offsets are distances from the
        /// anchored lower-left and upper-right corners.
        /// </summary>
        private static void Place(RectTransform rect, Vector2 min, Vector2 max,
            Vector2 lower, Vector2 upper)
        {
            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.offsetMin = lower;
            rect.offsetMax = upper;
        }

        internal void Dispose()
        {
            // Deactivating the field first releases its keyboard focus before the objects are
            // destroyed.
            if (Input != null)
                Input.DeactivateInputField();
            if (Root != null)
            {
                Root.SetActive(false);
                UnityEngine.Object.Destroy(Root);
            }
        }
    }

}
