using System;
using System.Runtime.InteropServices;

namespace MelveLin;

/// <summary>
/// One Dear ImGui context for the settings window, with its font atlas built at creation. Every
/// call makes this context current first, so another ImGui user in the process cannot receive
/// its input. A frame runs BeginInput, the input events, NewFrame, the menu, then Render; Abort
/// closes a frame that threw part-way.
/// </summary>
internal sealed unsafe class DearGuiContext : IDisposable
{
    /// <summary>
    /// The font atlas's texture id. SettingsRenderer draws only commands with this texture.
    /// </summary>
    internal static readonly IntPtr FontTexture = new IntPtr(1);
    const int NavEnableKeyboard = 1, RendererHasVtxOffset = 8;
    /// <summary>
    /// ImGui requires a positive delta time after the first frame; a paused or first frame
    /// reporting 0 gets this instead.
    /// </summary>
    const float MinimumDeltaTime = 1f / 10000f;

    private IntPtr _context;
    private bool _inFrame;

    internal int FontWidth { get; }
    internal int FontHeight { get; }
    /// <summary>
    /// The atlas as RGBA32, FontWidth × FontHeight × 4 bytes, rows from the top.
    /// </summary>
    internal byte[] FontPixels { get; }
    /// <summary>
    /// ImDrawData* of the last rendered frame; zero before the first Render and after Abort. It
    /// stays valid until the next NewFrame.
    /// </summary>
    internal IntPtr DrawData { get; private set; }

    internal DearGuiContext()
    {
        try { _context = DearGui.igCreateContext(IntPtr.Zero); }
        catch (Exception exception) when (exception is DllNotFoundException || exception is BadImageFormatException ||
            exception is EntryPointNotFoundException)
        {
            throw new DllNotFoundException("The native UI library (cimgui) is not available for " +
                RuntimeInformation.RuntimeIdentifier + ".", exception);
        }
        if (_context == IntPtr.Zero) throw new InvalidOperationException("ImGui could not create a context.");
        try
        {
            DearGui.igSetCurrentContext(_context);
            DearGui.Io* io = DearGui.igGetIO();
            // No imgui.ini or log file: the window's place is kept in the plug-in's own config.
            io->IniFilename = IntPtr.Zero;
            io->LogFilename = IntPtr.Zero;
            io->ConfigFlags |= NavEnableKeyboard;
            io->BackendFlags |= RendererHasVtxOffset;
            DearGui.ImFontAtlas_GetTexDataAsRGBA32(io->Fonts, out IntPtr pixels, out int width, out int height, out int bytesPerPixel);
            if (pixels == IntPtr.Zero || width < 1 || height < 1 || bytesPerPixel != 4)
                throw new InvalidOperationException("ImGui could not build its font atlas.");
            FontWidth = width;
            FontHeight = height;
            FontPixels = new byte[width * height * 4];
            Marshal.Copy(pixels, FontPixels, 0, FontPixels.Length);
            DearGui.ImFontAtlas_SetTexID(io->Fonts, FontTexture);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Display size in pixels, the time since the last frame and the menu's font scale. Comes
    /// before the input events of the frame, which go to igGetIO of this context.
    /// </summary>
    internal void BeginInput(int width, int height, float unscaledDeltaTime, float fontScale)
    {
        DearGui.Io* io = Current();
        io->DisplaySize = new DearGui.Vec2(Math.Max(0, width), Math.Max(0, height));
        io->DeltaTime = float.IsNaN(unscaledDeltaTime) || unscaledDeltaTime < MinimumDeltaTime ? MinimumDeltaTime : unscaledDeltaTime;
        io->FontGlobalScale = float.IsNaN(fontScale) || fontScale <= 0f ? 1f : fontScale;
    }

    internal void NewFrame()
    {
        Current();
        if (_inFrame) Abort();
        DrawData = IntPtr.Zero;
        DearGui.igNewFrame();
        _inFrame = true;
    }

    internal void Render()
    {
        Current();
        DearGui.igRender();
        _inFrame = false;
        DrawData = (IntPtr)DearGui.igGetDrawData();
    }

    /// <summary>
    /// Ends a frame that threw between NewFrame and Render: every window, child, style colour and
    /// disabled block still open is closed, then the frame ends without drawing. Nothing happens
    /// outside a frame.
    /// </summary>
    internal void Abort()
    {
        DrawData = IntPtr.Zero;
        if (!_inFrame || _context == IntPtr.Zero) return;
        _inFrame = false;
        DearGui.igSetCurrentContext(_context);
        DearGui.igErrorCheckEndFrameRecover(IntPtr.Zero, IntPtr.Zero);
        DearGui.igEndFrame();
    }

    /// <summary>
    /// Drops the active item and window focus and releases every key and button ImGui holds as
    /// down, so nothing keeps the keyboard once the window closes or the game loses focus.
    /// </summary>
    internal void Unfocus()
    {
        if (_context == IntPtr.Zero) return;
        DearGui.Io* io = Current();
        DearGui.igClearActiveID();
        DearGui.igSetWindowFocus_Nil();
        DearGui.ImGuiIO_AddFocusEvent(io, 0);
    }

    public void Dispose()
    {
        if (_context == IntPtr.Zero) return;
        Abort();
        DrawData = IntPtr.Zero;
        DearGui.igDestroyContext(_context);
        _context = IntPtr.Zero;
    }

    private DearGui.Io* Current()
    {
        if (_context == IntPtr.Zero) throw new ObjectDisposedException(nameof(DearGuiContext));
        DearGui.igSetCurrentContext(_context);
        return DearGui.igGetIO();
    }
}
