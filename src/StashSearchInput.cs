/*
 * Extends the property name field so the caret and selection mesh stays inside the text viewport.
 * After the base rebuild, it finds the caret renderer once and caches it. It converts the
 * viewport's top and bottom, each inset by one unit, into the caret's local space. It clamps every
 * vertex's y into that range and re-uploads the mesh only when a vertex moved.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Wish;

namespace MelveLin
{
    internal sealed class StashSearchInput : PropertyNameField
    {
        private readonly List<Vector3> _vertices = new List<Vector3>(4);
        private CanvasRenderer _caret;

        public override void Rebuild(CanvasUpdate update)
        {
            base.Rebuild(update);
            // Only the LatePreRender pass is adjusted, and only when a mesh with vertices and a
            // viewport exist.
            if (update != CanvasUpdate.LatePreRender || m_Mesh == null || m_Mesh.vertexCount == 0 || textViewport == null) return;
            if (_caret == null)
            {
                var caret = textViewport.GetComponentInChildren<TMP_SelectionCaret>(true);
                if (caret == null) return;
                _caret = caret.canvasRenderer;
            }
            var rect = textViewport.rect;
            var caretTransform = _caret.transform;
            // The bounds are moved from viewport space into caret space because the mesh vertices
            // are in the caret's local coordinates.
            var caretMin = caretTransform.InverseTransformPoint(textViewport.TransformPoint(new Vector3(0f, rect.yMin + 1f, 0f))).y;
            var caretMax = caretTransform.InverseTransformPoint(textViewport.TransformPoint(new Vector3(0f, rect.yMax - 1f, 0f))).y;
            // A viewport two units tall or less in caret space leaves no range to clamp into, so
            // the mesh is left as built.
            if (caretMin >= caretMax) return;
            m_Mesh.GetVertices(_vertices);
            var changed = false;
            for (var i = 0; i < _vertices.Count; i++)
            {
                var vertex = _vertices[i];
                var y = Mathf.Clamp(vertex.y, caretMin, caretMax);
                if (y == vertex.y) continue;
                vertex.y = y;
                _vertices[i] = vertex;
                changed = true;
            }
            if (!changed) return;
            // The edited vertices are written back, the bounds recomputed and the mesh handed to
            // the caret renderer again so the clamped shape is drawn.
            m_Mesh.SetVertices(_vertices);
            m_Mesh.RecalculateBounds();
            _caret.SetMesh(m_Mesh);
        }
    }
}
