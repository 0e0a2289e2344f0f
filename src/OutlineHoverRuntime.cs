/*
 * Draws a hover outline for the object or character under the mouse, using the player's native
 * interaction outline material read through reflection. Callers choose a target with ShowTarget or
 * Show. LateUpdate runs after scripts with a lower execution order and, each frame, checks
 * gameplay gates and then clears, hides or redraws. Characters are drawn by a CharacterOutline
 * helper. Decorations get a child MeshGenerator copied from the target's own MeshGenerator, whose
 * mesh event marks the copy dirty. Any exception disables the component for good and is passed to
 * the reporter given to Initialize.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using Wish;

namespace MelveLin
{
    [DefaultExecutionOrder(12010)]
    public sealed class OutlineHoverRuntime : MonoBehaviour
    {
        /// <summary>
        /// Private native fields for the outline material, the outline mesh and the mesh it
        /// currently outlines. Each is null if the field is absent, which the decoration path turns
        /// into a MissingFieldException.
        /// </summary>
        private static readonly FieldInfo MaterialField = typeof(PlayerInteractions).GetField("shader", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo OutlineField = typeof(PlayerInteractions).GetField("outline", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo SourceField = typeof(PlayerInteractions).GetField("_cachedOutlineMesh", BindingFlags.Instance | BindingFlags.NonPublic);

        private SettingsState _settings;
        private Func<bool> _blocked;
        private Action<Exception> _report;
        private Decoration _target;
        private MeshGenerator _source;
        private MeshGenerator _visual;
        private Transform _sourceTransform;
        private GameObject _root;
        /// <summary>
        /// _dirty forces a mesh rebuild, _refreshInfo asks LateUpdate to re-read the interaction
        /// point, _failed stops all work after an exception, and _disposed stops it after Shutdown.
        /// </summary>
        private bool _dirty, _refreshInfo, _failed, _disposed;
        private Component _characterTarget;
        private CharacterOutline _character;

        /// <summary>
        /// Characters and decorations exclude each other: switching kind clears the other, and
        /// showing the same character again keeps its state. A target that is neither becomes
        /// Show(null).
        /// </summary>
        internal void ShowTarget(Component target)
        {
            if (CharacterOutline.IsCharacter(target))
            {
                if (_characterTarget != target) { Clear(); _characterTarget = target; }
                return;
            }
            if (_characterTarget != null) Clear();
            Show(target as Decoration);
        }
        /// <summary>
        /// Must run before LateUpdate does anything, because a null settings reference makes
        /// LateUpdate skip every frame.
        /// </summary>
        internal void Initialize(SettingsState settings, Func<bool> blocked, Action<Exception> report)
        { _settings = settings; _blocked = blocked; _report = report; }

        /// <summary>
        /// A new target resets everything, while the same target is kept and only its interaction
        /// info is re-read on the next LateUpdate. Null is accepted and leads to a cleared outline.
        /// </summary>
        internal void Show(Decoration target)
        {
            if (_disposed || _failed) return;
            if (_target != target) { Clear(); _target = target; }
            _refreshInfo = true;
        }

        /// <summary>
        /// Hooked to the source mesh's generated event so the copy is rebuilt after the source
        /// regenerates.
        /// </summary>
        private void SourceChanged() { _dirty = true; }

        private void LateUpdate()
        {
            if (_disposed || _failed || _settings == null) return;
            try
            {
                Player player = Player.Instance;
                if (OverlaySceneGate.Hidden) { Clear(); return; }
                // Character path: cleared for a player target while the player gift UI is open,
                // and under the same gameplay gates as decorations.
                if (_characterTarget != null)
                {
                    BedRuntime runtime = BedRuntime.Instance;
                    if (_characterTarget is Player && runtime != null && runtime.PlayerGiftUiOpen) { Clear(); return; }
                    if (!_settings.OutlineHoverEnabled || _blocked() || player == null || player.IsMainMenuPlayer ||
                        !player.IsOwner || player.Dying || player.Sleeping || Cutscene.Active || Cutscene.WithinMultipartCutscene ||
                        GameManager.SceneTransitioning || MouseVisualManager.UsingController) { Clear(); return; }
                    // When the native interaction outline already covers this character, the
                    // custom outline is removed so the character is not outlined twice.
                    if (CharacterInteractionOutline.Current == _characterTarget || NativeCharacterOutline(player.Interactions))
                    { if (_character != null) _character.Clear(); return; }
                    if (_character == null) _character = new CharacterOutline(transform);
                    _character.Draw(_characterTarget, MaterialField.GetValue(player.Interactions) as Material); return;
                }
                // A failed gate clears the target itself, so outlining resumes only after a new
                // Show.
                if (!_settings.OutlineHoverEnabled || _blocked() || _target == null || !ObjectPicker.IsUsable(_target) ||
                    player == null || !player.IsOwner || player.IsMainMenuPlayer || player.Camera == null ||
                    !player.gameObject.activeInHierarchy || player.Dying || player.Sleeping ||
                    GameManager.SceneTransitioning || Cutscene.Active || Cutscene.WithinMultipartCutscene ||
                    MouseVisualManager.UsingController)
                { Clear(); return; }
                // Checked only on the decoration path; throwing here reaches the catch below,
                // which disables the component permanently.
                if (MaterialField == null || OutlineField == null || SourceField == null)
                    throw new MissingFieldException("Native interaction outline bindings changed.");

                // Re-read only after Show. The target is dropped unless its interaction point can
                // interact, is active and has at least one non-blank text line.
                if (_refreshInfo)
                {
                    _refreshInfo = false;
                    IInteractable interactable = _target as IInteractable;
                    if (interactable == null) { Clear(); return; }
                    InteractionInfo info = interactable.InteractionPoint;
                    bool text = false;
                    if (info.interactionText != null)
                        foreach (string line in info.interactionText) if (!string.IsNullOrWhiteSpace(line)) { text = true; break; }
                    if (!info.canInteract || info.transform == null || !info.transform.gameObject.activeInHierarchy || !text) { Clear(); return; }
                    // The event hook moves to a new source only when the interaction transform
                    // changed or the cached mesh went missing or inactive.
                    if (_sourceTransform != info.transform || _source == null || !_source.gameObject.activeInHierarchy)
                    {
                        Unsubscribe();
                        _sourceTransform = info.transform;
                        _source = info.transform.GetComponentInChildren<MeshGenerator>();
                        if (_source != null)
                        {
                            _source.OnMeshGenerated += SourceChanged;
                            _dirty = true;
                        }
                    }
                }
                if (_sourceTransform == null || !_sourceTransform.gameObject.activeInHierarchy) { Clear(); return; }

                PlayerInteractions interactions = player.Interactions;
                // Hide, unlike Clear, keeps the target and the subscription, so the outline can
                // return once the source has a sprite and squares again.
                if (_source == null || !_source.gameObject.activeInHierarchy || _source.sprite == null ||
                    _source.Squares == null || _source.Squares.Count == 0 || interactions == null)
                { Hide(); return; }
                Material nativeMaterial = MaterialField.GetValue(interactions) as Material;
                MeshGenerator nativeOutline = OutlineField.GetValue(interactions) as MeshGenerator;
                // Hidden when there is no native material, or when the native outline is already
                // active on this same source mesh, so the two outlines never stack.
                if (nativeMaterial == null || (nativeOutline != null && nativeOutline.gameObject.activeInHierarchy && object.ReferenceEquals(SourceField.GetValue(interactions), _source)))
                { Hide(); return; }

                // The child outline object is created once, starts inactive, and is reused across
                // targets until Shutdown destroys it.
                if (_root == null)
                {
                    _root = new GameObject("Brivaria QoL Outline Hover");
                    _root.SetActive(false);
                    _root.transform.SetParent(transform, false);
                    _visual = _root.AddComponent<MeshGenerator>();
                    _dirty = true;
                }
                bool inactive = !_root.activeSelf;
                // A rebuild is needed when dirty or when any copied input differs. Squares is
                // compared by reference, so a list edited in place depends on the source's mesh
                // event to set _dirty.
                bool changed = _dirty || _visual.shader != nativeMaterial || _visual.sprite != _source.sprite ||
                               _visual.flip != _source.flip || !object.ReferenceEquals(_visual.Squares, _source.Squares);
                _visual.shader = nativeMaterial; _visual.sprite = _source.sprite;
                _visual.flip = _source.flip; _visual.Squares = _source.Squares;
                // Follows the source every frame at a small fixed y and z offset from it.
                _root.transform.position = _source.transform.position + new Vector3(0f, -0.005f, -0.005f);
                if (inactive) { _visual.enabled = true; _root.SetActive(true); }
                else if (changed) _visual.GenerateMesh();
                _visual.enabled = false;
                _dirty = false;
            }
            catch (Exception ex)
            {
                // After this, _failed blocks Show and LateUpdate, and the exception goes to the
                // reporter if one was given.
                _failed = true;
                Clear();
                if (_report != null) _report(ex);
            }
        }

        /// <summary>
        /// True when the native outline is active and its source mesh lies under the character's
        /// graphics transform, found by walking up the source's parents.
        /// </summary>
        private bool NativeCharacterOutline(PlayerInteractions interactions)
        {
            if (interactions == null || OutlineField == null || SourceField == null) return false;
            MeshGenerator outline = OutlineField.GetValue(interactions) as MeshGenerator;
            MeshGenerator source = SourceField.GetValue(interactions) as MeshGenerator;
            if (outline == null || !outline.gameObject.activeInHierarchy || source == null) return false;
            Transform graphics = CharacterOutline.Graphics(_characterTarget);
            for (Transform t = source.transform; t != null; t = t.parent) if (t == graphics) return true;
            return false;
        }
        private void Hide() { if (_root != null && _root.activeSelf) _root.SetActive(false); }

        /// <summary>
        /// ReferenceEquals bypasses Unity's overloaded null check, so the handler is also removed
        /// from a destroyed source that compares equal to null.
        /// </summary>
        private void Unsubscribe()
        { if (!object.ReferenceEquals(_source, null)) _source.OnMeshGenerated -= SourceChanged; _source = null; _sourceTransform = null; }

        /// <summary>
        /// Resets target state but keeps the outline object and character helper for reuse; only
        /// Shutdown destroys them.
        /// </summary>
        internal void Clear()
        { Unsubscribe(); _target = null; _characterTarget = null; if (_character != null) _character.Clear(); _refreshInfo = false; Hide(); }

        /// <summary>
        /// Runs only once; afterwards Show and LateUpdate do nothing.
        /// </summary>
        internal void Shutdown()
        {
            if (_disposed) return;
            _disposed = true; Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null; _visual = null;
            if (_character != null) { _character.Dispose(); _character = null; }
        }

        /// <summary>
        /// Disabling drops the target, so a re-enabled component waits for a new Show.
        /// </summary>
        private void OnDisable() { Clear(); }
        private void OnDestroy() { Shutdown(); }
    }
}
