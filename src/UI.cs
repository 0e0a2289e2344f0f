/*
 * Runs an in-game settings overlay on top of a Unity game. Each frame, SettingsPanel.Update
 * handles hotkey capture and the open/close toggle, feeds Unity mouse and keyboard state into a
 * DearGui context, builds the menu, and records whether the overlay wants the mouse or keyboard.
 * The game can then check BlocksActions to decide whether to ignore that input. Later, during
 * Unity's immediate-mode GUI pass, SettingsPanel.Draw passes the context's draw data to
 * SettingsRenderer, which replays the triangles with GL calls; the renderer only exists after
 * Update has created it. SettingsStartup.Ready decides when the game is settled enough to show the
 * menu at startup, and BorderTint and MenuPreferences are small value types for a colour and the
 * window layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using Wish;

namespace MelveLin
{
/// <summary>
/// Coordinates the menu, the DearGui context and the input guard through a set of per-frame flags.
/// The game reads IsOpen and BlocksActions from this class and calls Update, Draw, Close,
/// SceneChanged and Dispose.
/// </summary>
sealed class SettingsPanel
{
    private readonly SettingsState _state;
    private readonly SettingsMenu _menu;
    private readonly SettingsConfig _config;
    private DearGuiContext _context;
    private SettingsRenderer _renderer;
    /// <summary>
    /// Frame on which capture began; UpdateControls ignores keys on that frame so the press that
    /// started capture is not itself bound.
    /// </summary>
    private int _captureFrame;
    /// <summary>
    /// A mouse button can only be bound after every button has been released once since capture
    /// began, so the click on the bind button is never taken as the binding.
    /// </summary>
    private bool _captureMouseReleased;
    /// <summary>
    /// Hides mouse buttons and the wheel from the menu during capture and until all buttons are
    /// released afterwards.
    /// </summary>
    private bool _suppressMenuMouse;
    private bool _mouseCapture;
    private bool _keyboardCapture;
    /// <summary>
    /// Set when the panel closes while a captured button is still held; input stays blocked until
    /// that button is released.
    /// </summary>
    private bool _consumeMouseRelease;
    /// <summary>
    /// After a failed save, RememberWindow does nothing until this frame.
    /// </summary>
    private int _windowRetryFrame;
    private static readonly KeyCode[] KeyboardKeys = GetKeyboardKeys();
    /// <summary>
    /// Order matters: Update sends each entry under key id 512 plus its index here.
    /// </summary>
    private static readonly KeyCode[] Navigation = { KeyCode.Tab, KeyCode.LeftArrow, KeyCode.RightArrow, KeyCode.UpArrow,
        KeyCode.DownArrow, KeyCode.PageUp, KeyCode.PageDown, KeyCode.Home, KeyCode.End, KeyCode.Insert, KeyCode.Delete,
        KeyCode.Backspace, KeyCode.Space, KeyCode.Return, KeyCode.Escape };
    private readonly SettingsInputGuard _input = new SettingsInputGuard();
    /// <summary>
    /// BlocksActions stays true for the whole frame whose number matches this value.
    /// </summary>
    private int _blockedFrame = -1;
    internal bool IsOpen { get; private set; }
    internal void SetSplitterUnavailable() =>
        _menu.SplitterUnavailable = "Stack Splitter unavailable this session.\nSee the BepInEx log for details.";
    internal void SetPlannerUnavailable() =>
        _menu.PlannerUnavailable = "Plot Planner unavailable this session.\nSee the BepInEx log for details.";
    internal void SetAutomationUnavailable() =>
        _menu.AutomationUnavailable = "Automation Chest unavailable this session.\nSaved links/output are retained. See the BepInEx log.";
    internal void SetAutomationLinks(Func<AutomationLinkRow[]> links, Action<string> unlink,
        Func<AutomationPermission> permissions = null)
    { _menu.AutomationLinks = links; _menu.UnlinkAutomation = unlink; _menu.AutomationPermissions = permissions; }
    internal void SetNpcSettings(Func<NpcSettingsUi> settings) => _menu.NpcSettingsOptions = settings;
    internal void SetOnlineEvents(Func<OnlineEventsUi> settings) => _menu.OnlineEventsSettings = settings;
    internal string LastError { get; private set; }
    internal bool RequestsCropCatalog => IsOpen && _menu.RequestsCropCatalog;
    /// <summary>
    /// True while the open menu holds the mouse, keyboard or a hotkey capture, while a close is
    /// waiting for a button release, or on a frame marked by _blockedFrame.
    /// </summary>
    internal bool BlocksActions => (IsOpen && (_mouseCapture || _keyboardCapture || _state.Capturing != HotkeyAction.None)) ||
        _consumeMouseRelease || _blockedFrame == Time.frameCount;
    internal void SetActionStatus(string status) => _menu.ActionStatus = status;
    internal void SetActionsUnavailable(string reason) => _menu.ActionsUnavailable = reason;
    internal void SetConfigurationNotice(string notice) => _menu.Message = notice;
    internal void SetFeatureUnavailable(string feature) =>
        _menu.FeatureWarnings[feature] = feature + ": Currently unsupported. Paused for this session; see the BepInEx log for details.";

    internal SettingsPanel(SettingsState state, SettingsConfig config)
    {
        _state = state;
        _config = config;
        _menu = new SettingsMenu(state, config, BeginCapture);
        // The panel reopens at construction only if the startup decision was already made and the
        // menu was left open.
        IsOpen = state.StartupMenuHandled && state.MenuWasOpen;
    }

    internal void BeginCapture(HotkeyAction action)
    {
        _state.BeginCapture(action);
        _captureFrame = Time.frameCount;
        _menu.Message = null;
        _captureMouseReleased = !HotkeyInput.AnyMouseHeld();
        _suppressMenuMouse = true;
    }

    /// <summary>
    /// Runs in this order: settle a pending mouse release, bail out when unfocused, handle hotkeys,
    /// then drive DearGui. SyncInput always runs last, through the early return or the finally
    /// block.
    /// </summary>
    internal void Update(bool canOpen, bool gameUiOpen, bool startupReady = false)
    {
        // Once the button held at close is released, input stays blocked for this one frame before
        // the guard is let go.
        if (_consumeMouseRelease && !HotkeyInput.AnyMouseHeld())
        {
            _consumeMouseRelease = false;
            _blockedFrame = Time.frameCount;
            _input.Release(true);
        }
        if (!Application.isFocused)
        {
            SuspendInput();
            return;
        }
        // When capture ends this frame, the frame is blocked so the key just bound does not also
        // trigger its game action.
        bool wasCapturing = _state.Capturing != HotkeyAction.None;
        if (_state.Capturing != HotkeyAction.None) _suppressMenuMouse = true;
        UpdateControls(canOpen, gameUiOpen, startupReady);
        if (wasCapturing && _state.Capturing == HotkeyAction.None)
            _blockedFrame = Time.frameCount;
        if (_state.Capturing == HotkeyAction.None && !HotkeyInput.AnyMouseHeld())
            _suppressMenuMouse = false;

        // Nothing is drawn while closed or after an error, but hotkey handling above still runs,
        // so the settings key can close the error box.
        if (!IsOpen || LastError != null)
        {
            if (_state.StartupMenuHandled) RememberWindow();
            SyncInput();
            return;
        }
        // A zero-sized screen drops both captures and skips the frame.
        if (Screen.width < 1 || Screen.height < 1) { _mouseCapture = _keyboardCapture = false; _input.Release(false); return; }
        try
        {
            // The context and renderer are created lazily on the first open frame and reused until
            // Dispose.
            if (_context == null) { _context = new DearGuiContext(); _renderer = new SettingsRenderer(_context); }
            _context.BeginInput(Screen.width, Screen.height, Time.unscaledDeltaTime, _state.Menu.FontScale);
            unsafe
            {
                DearGui.Io* io = DearGui.igGetIO();
                DearGui.ImGuiIO_AddFocusEvent(io, 1);
                Vector3 mouse = Input.mousePosition;
                // Unity's mouse origin is bottom-left; DearGui measures y from the top, hence the
                // flip.
                DearGui.ImGuiIO_AddMousePosEvent(io, mouse.x, Screen.height - mouse.y);
                for (int i = 0; i < 3; i++)
                    DearGui.ImGuiIO_AddMouseButtonEvent(io, i, (byte)(!_suppressMenuMouse && Input.GetMouseButton(i) ? 1 : 0));
                Vector2 wheel = Input.mouseScrollDelta;
                if (!_suppressMenuMouse)
                    DearGui.ImGuiIO_AddMouseWheelEvent(io, wheel.x, wheel.y);
                // Navigation and letter keys are sent as released during a hotkey capture, so the
                // key being bound cannot also move focus in the menu.
                for (int i = 0; i < Navigation.Length; i++)
                    DearGui.ImGuiIO_AddKeyEvent(io, 512 + i, (byte)(_state.Capturing == HotkeyAction.None && Input.GetKey(Navigation[i]) ? 1 : 0));
                // Letters go out under 546 onward in alphabetical order, relying on KeyCode.A
                // through KeyCode.Z being consecutive.
                for (int i = 0; i < 26; i++)
                    DearGui.ImGuiIO_AddKeyEvent(io, 546 + i,
                        (byte)(_state.Capturing == HotkeyAction.None && Input.GetKey((KeyCode)((int)KeyCode.A + i)) ? 1 : 0));
                DearGui.ImGuiIO_AddKeyEvent(io, 4096, (byte)(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ? 1 : 0));
                DearGui.ImGuiIO_AddKeyEvent(io, 8192, (byte)(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 1 : 0));
                // The text is passed as null-terminated UTF-8 bytes.
                if (_state.Capturing == HotkeyAction.None && !string.IsNullOrEmpty(Input.inputString))
                    DearGui.ImGuiIO_AddInputCharactersUTF8(io, System.Text.Encoding.UTF8.GetBytes(Input.inputString + "\0"));
                _context.NewFrame();
                // The menu clears open when its window is closed, and Close is then called after
                // rendering.
                byte open = 1; _menu.Draw(ref open, Screen.width, Screen.height);
                _mouseCapture = io->WantCaptureMouse != 0;
                bool navigationActive = false;
                // The settings hotkey does not count as navigation even if it is one of these
                // keys.
                foreach (KeyCode key in Navigation)
                    if (Input.GetKey(key) && (int)key != _state.SettingsKey)
                    { navigationActive = true; break; }
                // The keyboard counts as captured when text is being typed, any widget is active,
                // or DearGui wants the keyboard while a navigation key is actually held.
                _keyboardCapture = io->WantTextInput != 0 || DearGui.igIsAnyItemActive() != 0 ||
                    (io->WantCaptureKeyboard != 0 && navigationActive);
                _context.Render(); if (open == 0) Close();
                // Saving is skipped while a mouse button or navigation key is held, so a drag or
                // resize is not stored part-way through.
                if (IsOpen && !HotkeyInput.AnyMouseHeld() && !navigationActive) RememberWindow();
            }
        }
        catch (Exception exception)
        {
            // On failure the context is aborted and the message is kept in LastError; every later
            // Update then skips drawing and Draw shows the error box instead.
            if (_context != null) _context.Abort();
            LastError = exception.Message; _mouseCapture = _keyboardCapture = false; _state.CancelCapture();
        }
        finally { SyncInput(); }
    }

    /// <summary>
    /// Decides whether the input guard should take input and passes the result of acquire to it.
    /// For example, while open with keyboard capture and a mouse button held, acquire is false but
    /// Acquire(false) is still called. Otherwise the guard is released.
    /// </summary>
    private void SyncInput()
    {
        bool captureCommand = IsOpen && _state.Capturing != HotkeyAction.None;
        bool mouseActive = false;
        // Seven buttons are checked, including any released this very frame.
        for (int i = 0; i < 7; i++)
            if (Input.GetMouseButton(i) || Input.GetMouseButtonUp(i)) { mouseActive = true; break; }
        bool acquire = _consumeMouseRelease || (IsOpen && (_mouseCapture || captureCommand ||
            _blockedFrame == Time.frameCount || (_keyboardCapture && !mouseActive)));
        try { if (acquire || IsOpen && _keyboardCapture) _input.Acquire(acquire); else _input.Release(false); }
        catch (Exception exception)
        {
            _mouseCapture = _keyboardCapture = false; _state.CancelCapture(); _input.Release(false);
            LastError = "Overlay input unavailable: " + exception.Message;
        }
    }

    private void RememberWindow()
    {
        // Saving is throttled after an error: with a failure on frame 1000, the next attempt is on
        // frame 1120.
        if (Time.frameCount < _windowRetryFrame) return;
        try { _config.SaveMenuState(_state); }
        catch (Exception exception)
        {
            _windowRetryFrame = Time.frameCount + 120;
            _menu.Message = "Could not remember window state: " + exception.Message;
        }
    }

    private void UpdateControls(bool canOpen, bool gameUiOpen, bool startupReady)
    {
        // While capturing, each frame binds at most one input: Escape cancels, the first keyboard
        // key pressed wins, and mouse buttons are tried only for shortcut actions.
        if (_state.Capturing != HotkeyAction.None)
        {
            if (Time.frameCount <= _captureFrame) return;
            if (Input.GetKeyDown(KeyCode.Escape)) { _state.CancelCapture(); _menu.Message = "Binding cancelled."; return; }
            foreach (KeyCode key in KeyboardKeys)
            {
                if (!Input.GetKeyDown(key)) continue;
                // Backspace or Delete binds 0, which clears the hotkey.
                int value = key == KeyCode.Backspace || key == KeyCode.Delete ? 0 : (int)key;
                _menu.Message = _state.TryBind(value, out string error) ? "Hotkey updated for this session." : error;
                return;
            }
            // This keeps returning until every button has been released once.
            if (!_captureMouseReleased) { _captureMouseReleased = !HotkeyInput.AnyMouseHeld(); return; }
            if (!ActionCatalog.IsShortcut(_state.Capturing)) return;
            for (int button = 0; button < 7; button++)
            {
                if (!Input.GetMouseButtonDown(button)) continue;
                _menu.Message = _state.TryBind((int)KeyCode.Mouse0 + button, out string error)
                    ? "Hotkey updated for this session." : error;
                return;
            }
            return;
        }
        // The settings key toggles the panel; on closing it may also end a capture.
        if (Input.GetKeyDown((KeyCode)_state.SettingsKey)) { if (IsOpen) Close(); else Open(); return; }
        // The startup choice is made once, only when the caller allows opening, no game UI is open
        // and startup is ready.
        if (!_state.StartupMenuHandled && canOpen && !gameUiOpen && startupReady)
        {
            _state.StartupMenuHandled = true;
            if (_state.OpenOnStartup) Open(); else _state.MenuWasOpen = false;
        }
    }

    private void Open()
    {
        _state.StartupMenuHandled = true;
        IsOpen = true; _state.MenuWasOpen = true;
        RememberWindow();
        // Blocks this frame so the toggle press does not reach the game.
        _blockedFrame = Time.frameCount;
    }

    internal void Close()
    {
        // MenuWasOpen is cleared even if the panel was already closed.
        _state.MenuWasOpen = false;
        if (IsOpen)
        {
            RememberWindow();
            // If the overlay held a pressed button, the game keeps being blocked until it is
            // released, so the release does not land in the game.
            _consumeMouseRelease = (_mouseCapture || _state.Capturing != HotkeyAction.None) && HotkeyInput.AnyMouseHeld();
            _blockedFrame = Time.frameCount;
            // Clears Unity IMGUI keyboard and hot control so no widget keeps focus after closing.
            GUIUtility.keyboardControl = 0; GUIUtility.hotControl = 0;
            if (_context != null) _context.Unfocus();
        }
        IsOpen = false; _mouseCapture = _keyboardCapture = false; _state.CancelCapture(); _input.Release(true);
    }

    /// <summary>
    /// Used when the application loses focus or is disposed; it drops every capture flag without
    /// saving, and the window stays open.
    /// </summary>
    private void SuspendInput()
    {
        _state.CancelCapture();
        _mouseCapture = _keyboardCapture = _consumeMouseRelease = false;
        if (_context != null) _context.Unfocus();
        _input.Release(false);
    }

    /// <summary>
    /// Saves the window if open, drops all captures, and blocks the current frame.
    /// </summary>
    internal void SceneChanged()
    {
        if (IsOpen) RememberWindow();
        _state.CancelCapture(); _mouseCapture = _keyboardCapture = _consumeMouseRelease = false; if (_context != null) _context.Unfocus(); _input.Release(false);
        _blockedFrame = Time.frameCount;
    }

    internal void Draw()
    {
        // Must run during Unity's GUI pass.
        if (!IsOpen || !Application.isFocused || Screen.width < 1 || Screen.height < 1) return;
        // The box width is capped at 640 and leaves an 18-pixel margin each side: 640 on an
        // 800-wide screen, 464 on a 500-wide one.
        if (LastError != null) { GUI.Box(new Rect(18, 20, Math.Min(640, Screen.width - 36), 110), "Brivaria QoL settings could not open.\n" + LastError + "\nPress your settings hotkey to close this message."); return; }
        // A very low GUI.depth draws the overlay above other GUI; the previous depth is restored
        // even if drawing throws.
        if (_renderer != null) { int depth = GUI.depth; try { GUI.depth = -20000; _renderer.Draw(_context.DrawData); } finally { GUI.depth = depth; } }
    }

    /// <summary>
    /// Gathers every KeyCode that HotkeyInput treats as a keyboard key; the set keeps enum names
    /// that share a value from appearing twice.
    /// </summary>
    private static KeyCode[] GetKeyboardKeys()
    {
        HashSet<KeyCode> keys = new HashSet<KeyCode>();
        foreach (KeyCode key in Enum.GetValues(typeof(KeyCode))) if (HotkeyInput.IsKeyboardKey(key)) keys.Add(key);
        KeyCode[] values = new KeyCode[keys.Count]; keys.CopyTo(values); return values;
    }

    internal void Dispose()
    {
        if (_state.StartupMenuHandled) RememberWindow();
        // Window state is saved before input is suspended and native resources are freed.
        IsOpen = false; SuspendInput(); _input.Dispose();
        if (_renderer != null) { _renderer.Dispose(); _renderer = null; }
        if (_context != null) { _context.Dispose(); _context = null; }
    }
}

/// <summary>
/// Uploads the DearGui font atlas once and draws DearGui triangle lists with immediate-mode GL.
/// </summary>
sealed class SettingsRenderer : IDisposable
{
    private readonly Texture2D _font;
    private readonly Material _material;
    internal SettingsRenderer(DearGuiContext context)
    {
        Shader shader = Shader.Find("UI/Default");
        // Without this shader no material can be built, so construction fails and Update's catch
        // turns it into LastError.
        if (shader == null) throw new InvalidOperationException("Unity's UI/Default shader is unavailable.");
        _font = new Texture2D(context.FontWidth, context.FontHeight, TextureFormat.RGBA32, false);
        _font.hideFlags = HideFlags.HideAndDontSave; _font.filterMode = FilterMode.Bilinear; _font.wrapMode = TextureWrapMode.Clamp;
        // Apply with makeNoLongerReadable true uploads the pixels and drops the CPU copy.
        _font.LoadRawTextureData(context.FontPixels); _font.Apply(false, true);
        _material = new Material(shader); _material.hideFlags = HideFlags.HideAndDontSave; _material.mainTexture = _font;
        // Culling and depth writes are off so DearGui's triangles draw regardless of winding or
        // depth.
        _material.SetInt("_Cull", 0); _material.SetInt("_ZWrite", 0); _material.SetInt("_ZTest", 8);
        _material.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);
    }

    internal unsafe void Draw(IntPtr pointer)
    {
        // GL drawing only happens on Repaint events; other GUI events and invalid data are
        // ignored.
        if (pointer == IntPtr.Zero || Event.current == null || Event.current.type != EventType.Repaint) return;
        DearGui.DrawData* data = (DearGui.DrawData*)pointer;
        if (data->Valid == 0) return;
        GL.PushMatrix();
        try
        {
            for (int listIndex = 0; listIndex < data->ListCount; listIndex++)
            {
                DearGui.DrawList* list = ((DearGui.DrawList**)data->Lists)[listIndex];
                DearGui.DrawCommand* commands = (DearGui.DrawCommand*)list->Commands.Data;
                DearGui.Vertex* vertices = (DearGui.Vertex*)list->Vertices.Data;
                ushort* indices = (ushort*)list->Indices.Data;
                for (int commandIndex = 0; commandIndex < list->Commands.Size; commandIndex++)
                {
                    DearGui.DrawCommand command = commands[commandIndex];
                    // Commands with a callback, or with a texture other than the font atlas, are
                    // skipped.
                    if (command.Callback != IntPtr.Zero || command.Texture != DearGuiContext.FontTexture) continue;
                    // Clip rectangles are moved into screen space and clamped to the screen; on a
                    // 1920x1080 screen, clip (-10, 5, 300, 2000) becomes left 0, top 5, right 300,
                    // bottom 1080.
                    float left = Mathf.Max(0f, command.Clip.X - data->DisplayPos.X), top = Mathf.Max(0f, command.Clip.Y - data->DisplayPos.Y);
                    float right = Mathf.Min(Screen.width, command.Clip.Z - data->DisplayPos.X), bottom = Mathf.Min(Screen.height, command.Clip.W - data->DisplayPos.Y);
                    if (right <= left || bottom <= top || !_material.SetPass(0)) continue;
                    // GL viewports count y from the bottom, so the top edge is Screen.height -
                    // bottom.
                    GL.Viewport(new Rect(left, Screen.height - bottom, right - left, bottom - top));
                    // Sizing the viewport and pixel matrix to the clip rectangle maps screen-space
                    // vertices onto it and cuts off anything outside, acting as a scissor; top and
                    // bottom are swapped so y grows downward.
                    GL.LoadPixelMatrix(left, right, bottom, top);
                    GL.Begin(GL.TRIANGLES);
                    for (uint index = 0; index < command.Count; index++)
                    {
                        // Indices are relative to each command's vertex offset.
                        DearGui.Vertex vertex = vertices[indices[command.IndexOffset + index] + command.VertexOffset];
                        uint color = vertex.Color;
                        // Colours are packed with red in the low byte and alpha in the high byte:
                        // 0xFF0000FF gives opaque red.
                        GL.Color(new Color((color & 255) / 255f, ((color >> 8) & 255) / 255f, ((color >> 16) & 255) / 255f, (color >> 24) / 255f));
                        GL.TexCoord2(vertex.UV.X, vertex.UV.Y);
                        GL.Vertex3(vertex.Position.X - data->DisplayPos.X, vertex.Position.Y - data->DisplayPos.Y, 0f);
                    }
                    GL.End();
                }
            }
        }
        finally { GL.PopMatrix(); GL.Viewport(new Rect(0, 0, Screen.width, Screen.height)); }
    }

    public void Dispose()
    {
        if (_material != null) UnityEngine.Object.Destroy(_material);
        if (_font != null) UnityEngine.Object.Destroy(_font);
    }
}

static class SettingsStartup
{
    /// <summary>
    /// Requires focus, no scene transition, and a screen of at least 240x220. On the main menu the
    /// home menu must be showing with no active blackout; otherwise there must be a local owned
    /// player, not teleporting, with an inventory.
    /// </summary>
    internal static bool Ready
    {
        get
        {
            if (!Application.isFocused || GameManager.SceneTransitioning || Screen.width < 240 || Screen.height < 220)
                return false;
            MainMenuController menu = MainMenuController.Instance;
            if (menu != null && menu.isActiveAndEnabled)
                return menu.homeMenu != null && menu.homeMenu.activeInHierarchy &&
                    (menu.BlackOut == null || !menu.BlackOut.gameObject.activeInHierarchy);
            Player player = Player.Instance;
            return player != null && player.IsOwner && !player.IsMainMenuPlayer && !player.Teleporting && player.PlayerInventory != null;
        }
    }
}

/// <summary>
/// An RGBA colour whose channels are always within 0 to 1 and snapped to steps of 1/255.
/// </summary>
struct BorderTint
{
    internal readonly float R, G, B, A;
    internal static BorderTint Native { get { return new BorderTint(1, 1, 1, 1); } }

    internal BorderTint(float r, float g, float b, float a)
    {
        R = Channel(r); G = Channel(g); B = Channel(b); A = Channel(a);
    }

    private static float Channel(float value)
    {
        // NaN or infinite channels become 1.
        if (float.IsNaN(value) || float.IsInfinity(value)) return 1;
        value = Math.Max(0f, Math.Min(1f, value));
        // For example, 0.5 becomes 128/255, and 1.7 clamps to 1.
        return (float)Math.Round(value * 255f) / 255f; // exactly representable in #RRGGBBAA
    }

    /// <summary>
    /// Exact float comparison works because every channel is already quantized the same way.
    /// </summary>
    internal bool Same(BorderTint other) => R == other.R && G == other.G && B == other.B && A == other.A;

    internal string Hex() =>
        "#" + ((int)Math.Round(R * 255f)).ToString("X2") + ((int)Math.Round(G * 255f)).ToString("X2") +
        ((int)Math.Round(B * 255f)).ToString("X2") + ((int)Math.Round(A * 255f)).ToString("X2");

    internal static BorderTint Parse(string text) => Parse(text, Native);

    internal static BorderTint Parse(string text, BorderTint fallback)
    {
        // Null or blank text falls back; a six-digit value gets alpha FF, so "#FF8000" reads as R
        // 1, G 128/255, B 0, A 1.
        text = (text ?? "").Trim().TrimStart('#');
        if (text.Length == 6) text += "FF";
        uint value;
        if (text.Length != 8 || !uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
            return fallback;
        return new BorderTint((value >> 24) / 255f, ((value >> 16) & 255) / 255f, ((value >> 8) & 255) / 255f, (value & 255) / 255f);
    }
}

struct MenuPreferences
{
    internal float X, Y, Width, Height, FontScale, Opacity;
    internal int Theme;
    /// <summary>
    /// Starting layout and look when no saved state applies.
    /// </summary>
    internal static MenuPreferences Default
    {
        get { return new MenuPreferences { X = 18, Y = 20, Width = 360, Height = 560, FontScale = 1, Opacity = 0.96f, Theme = 0 }; }
    }

    /// <summary>
    /// Field-by-field exact comparison, including the theme index.
    /// </summary>
    internal bool Same(MenuPreferences other)
    {
        return X == other.X && Y == other.Y && Width == other.Width && Height == other.Height &&
            FontScale == other.FontScale && Opacity == other.Opacity && Theme == other.Theme;
    }
}
}
