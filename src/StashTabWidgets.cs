/*
 * Two stash-tab UI widgets. One is a button that lowers its face and content by one grid unit
 * while pressed, using a pressed sprite. The other is a spinner graphic that builds a tapered ring
 * mesh and rotates it every frame. The button relayouts on state changes only after SetMapStates
 * has supplied its parts and a non-null pressed sprite.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MelveLin;

internal sealed class StashTabButton : Button
{
    private RectTransform _face;
    private RectTransform _faceEdge;
    private RectTransform _content;
    private Sprite _pressed;

    /// <summary>
    /// Lays out the unpressed pose at once. With a null sprite it returns before enabling sprite
    /// swap, and DoStateTransition then skips relayout.
    /// </summary>
    internal void SetMapStates(RectTransform face, RectTransform faceEdge,
                               RectTransform content, Sprite pressed)
    {
        _face = face;
        _faceEdge = faceEdge;
        _content = content;
        _pressed = pressed;
        LayoutFace(false);
        if (_pressed == null)
            return;
        spriteState = new SpriteState { pressedSprite = pressed };
        transition = Transition.SpriteSwap;
    }

    protected override void DoStateTransition(SelectionState state, bool instant)
    {
        base.DoStateTransition(state, instant);
        if (_face == null || _content == null || _pressed == null)
            return;
        bool pressed = state == SelectionState.Pressed;
        LayoutFace(pressed);
    }

    private void LayoutFace(bool pressed)
    {
        float tuckUp = pressed ? 1f : 0f;

        // Face regions are laid out on a 69x22 grid, lowered by one unit when pressed.
        LayoutFacePart(_face, 5f, 64f, 6f - tuckUp, 18f - tuckUp);
        LayoutFacePart(_faceEdge, 4f, 65f, 7f - tuckUp, 17f - tuckUp);

        // Unpressed, tuckUp 0 gives a shift of 1/22, which raises the content one unit. Pressed
        // gives 0, so the content drops with the face.
        float contentShift = (1f - tuckUp) / 22f;
        _content.anchorMin = new Vector2(0f, contentShift);
        _content.anchorMax = new Vector2(1f, 1f + contentShift);
    }

    private static void LayoutFacePart(RectTransform face, float left, float right, float bottom, float top)
    {
        // Converts grid units to anchor fractions, for example 5/69 ≈ 0.072. Zero offsets then
        // make the rect fill exactly those anchors.
        face.anchorMin = new Vector2(left / 69f, bottom / 22f);
        face.anchorMax = new Vector2(right / 69f, top / 22f);
        face.offsetMin = face.offsetMax = Vector2.zero;
    }
}

// ============================================================================
// STASH SAVING SPINNER - Rotating radial activity indicator
// A cream ring whose opacity rises along its circumference, drawn in code.
// ============================================================================
internal sealed class StashSavingSpinner : MaskableGraphic
{
    private const int Segments = 28;

    private void Update()
    {
        // Unscaled time keeps the spin at 270 degrees per second clockwise even when timeScale is
        // zero.
        rectTransform.Rotate(0, 0, -270f * Time.unscaledDeltaTime);
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        var rect = rectTransform.rect;
        float radius = Mathf.Min(rect.width, rect.height) * 0.5f;
        float innerRadius = radius * 0.68f;

        // Runs Segments+1 times so the last pair closes the ring at -2π. Vertex 2i is outer and
        // 2i+1 is inner.
        for (int i = 0; i <= Segments; i++)
        {
            float progress = i / (float)Segments;
            float angle = -progress * Mathf.PI * 2f;
            var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            // Opaque cream at the leading edge tapering to faint.
            byte alpha = (byte)Mathf.Lerp(35f, 255f, progress);
            var color = new Color32(255, 247, 219, alpha);

            mesh.AddVert(rect.center + direction * radius, color, Vector2.zero);
            mesh.AddVert(rect.center + direction * innerRadius, color, Vector2.zero);
            if (i > 0)
            {
                // Joins the previous outer/inner pair to the current one as a quad made of two
                // triangles.
                int baseIndex = i * 2;
                mesh.AddTriangle(baseIndex - 2, baseIndex - 1, baseIndex);
                mesh.AddTriangle(baseIndex, baseIndex - 1, baseIndex + 1);
            }
        }
    }
}
