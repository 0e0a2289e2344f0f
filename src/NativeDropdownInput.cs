/*
 * Adjusts the mouse hit areas of reused game UI. Apply narrows each button to one graphic bounded
 * by its rectangle. Prepare makes a dropdown and its option toggles clickable and drops any such
 * bounds from the dropdown itself.
 */
namespace MelveLin;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class NativeButtonBounds : UIBehaviour, ICanvasRaycastFilter
{
	/// <summary>
	/// As a raycast filter, this accepts a hit only inside this object's own rectangle.
	/// </summary>
	public bool IsRaycastLocationValid(Vector2 point, Camera eventCamera) =>
		RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform, point, eventCamera);
	internal static void Apply(GameObject root)
	{
		// Transparent native text children may not intercept around the button frame.
		foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
			text.raycastTarget = false;
		foreach (Button button in root.GetComponentsInChildren<Button>(true))
		{
			// The button's own graphic, or else its target graphic, stays the only raycast target
			// under it.
			Graphic target = button.GetComponent<Graphic>() ?? button.targetGraphic;
			foreach (Graphic graphic in button.GetComponentsInChildren<Graphic>(true))
			{
				// Preserve the original square raycast area.
				graphic.raycastPadding = Vector4.zero;
				graphic.raycastTarget = graphic == target;
			}
			if (button.GetComponent<NativeButtonBounds>() == null)
				button.gameObject.AddComponent<NativeButtonBounds>();
		}
	}
}

static class NativeDropdownInput
{
	internal static void Prepare(TMP_Dropdown dropdown)
	{
		dropdown.enabled = true;
		Face(dropdown);
		if (dropdown.captionText != null) dropdown.captionText.raycastTarget = false;
		if (dropdown.itemText != null) dropdown.itemText.raycastTarget = false;
		if (dropdown.template != null)
			foreach (Toggle toggle in dropdown.template.GetComponentsInChildren<Toggle>(true)) Face(toggle);
		foreach (CanvasGroup group in dropdown.GetComponentsInChildren<CanvasGroup>(true))
		{
			group.interactable = true;
			group.blocksRaycasts = true;
		}
	}
	/// <summary>
	/// A control with no graphic gets a transparent Image so it still has a hit area.
	/// </summary>
	static void Face(Selectable control)
	{
		Graphic target = control.GetComponent<Graphic>() ?? control.targetGraphic;
		if (target == null)
		{
			Image faceless = control.gameObject.AddComponent<Image>();
			faceless.color = Color.clear;
			target = faceless;
		}
		target.enabled = true;
		target.raycastTarget = true;
		target.raycastPadding = Vector4.zero;
		if (control is TMP_Dropdown)
		{
			NativeButtonBounds original = control.GetComponent<NativeButtonBounds>();
			if (original != null)
			{
				// Disabled first because Destroy only takes effect at the end of the frame.
				original.enabled = false;
				UnityEngine.Object.Destroy(original);
			}
		}
	}
}
