/*
 * Replaces a dropdown with a single-line text field styled from its caption and a given frame
 * image. Create builds the field in the dropdown's place and destroys the dropdown, so callers
 * keep only the returned input. BeginRename then clears the field and focuses it for typing.
 */
namespace MelveLin;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

static class NativeNameInput
{
	internal static void BeginRename(TMP_InputField input)
	{
		input.interactable = true;
		// Clear the template's selected value.
		input.SetTextWithoutNotify("");
		input.Select();
		// Select followed by ActivateInputField gives the field keyboard focus with the caret
		// ready.
		input.ActivateInputField();
	}
	// Rebuild the dropdown's caption as a text input with its native frame/text look.
	internal static TMP_InputField Create(TMP_Dropdown source, Image frame)
	{
		// Throws before creating anything when the caption or frame needed for styling is absent.
		if (source == null || source.captionText == null || frame == null)
			throw new InvalidOperationException("Native name-field style is unavailable.");
		GameObject go = new GameObject("PropertyNameInput", typeof(RectTransform));
		go.layer = source.gameObject.layer;
		go.SetActive(false); // Build first, then activate.
		// Any failure while building destroys the partial object and its children and rethrows.
		try
		{
		// Parenting without keeping world position and then copying anchors, pivot, size, position
		// and scale puts the field in the dropdown's exact spot.
		RectTransform sourceRect = (RectTransform)source.transform, rect = (RectTransform)go.transform;
		rect.SetParent(sourceRect.parent, false);
		rect.anchorMin = sourceRect.anchorMin;
		rect.anchorMax = sourceRect.anchorMax;
		rect.pivot = sourceRect.pivot;
		rect.sizeDelta = sourceRect.sizeDelta;
		rect.anchoredPosition = sourceRect.anchoredPosition;
		rect.localScale = sourceRect.localScale;
		rect.SetSiblingIndex(sourceRect.GetSiblingIndex()); // Preserve the property-list layout order.
		Image border = go.AddComponent<Image>();
		border.sprite = frame.sprite;
		border.type = Image.Type.Sliced;
		border.color = frame.color;
		border.material = frame.material;
		border.preserveAspect = frame.preserveAspect;
		border.pixelsPerUnitMultiplier = frame.pixelsPerUnitMultiplier;
		border.raycastTarget = true;
		// The text area spans the field with an 8 unit inset left and right, and RectMask2D clips
		// any text that overflows it.
		GameObject areaGo = new GameObject("Text Area", typeof(RectTransform));
		areaGo.layer = go.layer;
		areaGo.transform.SetParent(rect, false);
		RectTransform area = (RectTransform)areaGo.transform;
		area.anchorMin = Vector2.zero;
		area.anchorMax = Vector2.one;
		area.offsetMin = new Vector2(8f, 0f);
		area.offsetMax = new Vector2(-8f, 0f);
		areaGo.AddComponent<RectMask2D>();
		GameObject textGo = new GameObject("Text", typeof(RectTransform));
		textGo.layer = go.layer;
		textGo.transform.SetParent(area, false);
		TextMeshProUGUI text = textGo.AddComponent<TextMeshProUGUI>();
		TMP_Text template = source.captionText;
		text.font = template.font;
		text.fontSharedMaterial = template.fontSharedMaterial;
		text.fontStyle = template.fontStyle;
		text.color = template.color;
		// The caption's maximum font size is used as a fixed size, with auto-sizing, rich text and
		// wrapping off, so typed text stays on one line at one size.
		text.fontSize = template.fontSizeMax;
		text.enableAutoSizing = false;
		text.richText = false;
		text.enableWordWrapping = false;
		text.alignment = TextAlignmentOptions.MidlineLeft;
		text.overflowMode = TextOverflowModes.Overflow;
		text.raycastTarget = false;
		text.rectTransform.anchorMin = Vector2.zero;
		text.rectTransform.anchorMax = Vector2.one;
		text.rectTransform.offsetMin = text.rectTransform.offsetMax = Vector2.zero;
		GameObject placeholderGo = new GameObject("Placeholder", typeof(RectTransform));
		placeholderGo.layer = go.layer;
		placeholderGo.transform.SetParent(area, false);
		TextMeshProUGUI placeholder = placeholderGo.AddComponent<TextMeshProUGUI>();
		placeholder.font = template.font;
		placeholder.fontSharedMaterial = template.fontSharedMaterial;
		placeholder.fontSize = template.fontSizeMax;
		placeholder.color = new Color(template.color.r, template.color.g, template.color.b, 0.55f);
		placeholder.text = "Type a property name...";
		placeholder.richText = false;
		placeholder.enableWordWrapping = false;
		placeholder.alignment = TextAlignmentOptions.MidlineLeft;
		placeholder.raycastTarget = false;
		placeholder.rectTransform.anchorMin = Vector2.zero;
		placeholder.rectTransform.anchorMax = Vector2.one;
		placeholder.rectTransform.offsetMin = placeholder.rectTransform.offsetMax = Vector2.zero;
		// Wired while the object is inactive, so the field's enable logic runs only after its
		// viewport, text, placeholder and graphic are set.
		PropertyNameField input = go.AddComponent<PropertyNameField>();
		input.textViewport = area;
		input.textComponent = text;
		input.placeholder = placeholder;
		input.targetGraphic = border;
		input.characterLimit = 40;
		input.lineType = TMP_InputField.LineType.SingleLine;
		input.colors = source.colors; // Keep the native tint states.
		input.richText = false;
		input.SetTextWithoutNotify("");
		go.SetActive(true);
		// Hidden at once because Destroy is deferred to frame end, so the new field takes the
		// layout slot immediately.
		source.gameObject.SetActive(false);
		UnityEngine.Object.Destroy(source.gameObject);
		return input;
		}
		catch { UnityEngine.Object.Destroy(go); throw; }
	}
}
