using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MelveLin;

/// <summary>
/// The plug-in's own binding to cimgui, the C API of Dear ImGui 1.89 (docking branch, as the
/// native library in the ImGui.NET 1.89.1 package is built). It holds only the entry points and
/// structs that the settings window uses. C bools cross as bytes, 0 or 1; strings cross as
/// NUL-terminated UTF-8 from Utf8. Functions that return an ImVec2 in C++ take it as an out
/// parameter in cimgui.
/// </summary>
internal static unsafe class DearGui
{
    private const string Library = "cimgui";

    [StructLayout(LayoutKind.Sequential)]
    internal struct Vec2
    {
        internal float X, Y;
        internal Vec2(float x, float y) { X = x; Y = y; }
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Vec4
    {
        internal float X, Y, Z, W;
        internal Vec4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    }

    /// <summary>
    /// ImVector&lt;T&gt;: element count, capacity, then the elements.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Vector
    {
        internal int Size, Capacity;
        internal IntPtr Data;
    }

    /// <summary>
    /// ImGuiIO, laid out field by field up to WantTextInput; the rest of the struct (input state
    /// kept by ImGui) is never touched, so it is left out. Only reached through the pointer from
    /// igGetIO. Pointer fields are IntPtr, so the layout holds on 32- and 64-bit builds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Io
    {
        internal int ConfigFlags, BackendFlags;
        internal Vec2 DisplaySize;
        internal float DeltaTime, IniSavingRate;
        internal IntPtr IniFilename, LogFilename;
        internal float MouseDoubleClickTime, MouseDoubleClickMaxDist, MouseDragThreshold, KeyRepeatDelay, KeyRepeatRate;
        internal float HoverDelayNormal, HoverDelayShort;
        internal IntPtr UserData, Fonts;
        internal float FontGlobalScale;
        internal byte FontAllowUserScaling;
        internal IntPtr FontDefault;
        internal Vec2 DisplayFramebufferScale;
        internal byte ConfigDockingNoSplit, ConfigDockingWithShift, ConfigDockingAlwaysTabBar, ConfigDockingTransparentPayload;
        internal byte ConfigViewportsNoAutoMerge, ConfigViewportsNoTaskBarIcon, ConfigViewportsNoDecoration, ConfigViewportsNoDefaultParent;
        internal byte MouseDrawCursor, ConfigMacOSXBehaviors, ConfigInputTrickleEventQueue, ConfigInputTextCursorBlink;
        internal byte ConfigInputTextEnterKeepActive, ConfigDragClickToInputText, ConfigWindowsResizeFromEdges, ConfigWindowsMoveFromTitleBarOnly;
        internal float ConfigMemoryCompactTimer;
        internal IntPtr BackendPlatformName, BackendRendererName;
        internal IntPtr BackendPlatformUserData, BackendRendererUserData, BackendLanguageUserData;
        internal IntPtr GetClipboardTextFn, SetClipboardTextFn, ClipboardUserData, SetPlatformImeDataFn, UnusedPadding;
        internal byte WantCaptureMouse, WantCaptureKeyboard, WantTextInput;
    }

    /// <summary>
    /// ImDrawData. Lists points at ListCount ImDrawList pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DrawData
    {
        internal byte Valid;
        internal int ListCount, TotalIndexCount, TotalVertexCount;
        internal IntPtr Lists;
        internal Vec2 DisplayPos, DisplaySize, FramebufferScale;
        internal IntPtr OwnerViewport;
    }

    /// <summary>
    /// The first three fields of ImDrawList: its commands, its 16-bit indices and its vertices.
    /// Only reached through pointers, so the fields after them are left out.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DrawList
    {
        internal Vector Commands, Indices, Vertices;
    }

    /// <summary>
    /// ImDrawCmd, complete, since commands are read as an array. Clip is (left, top, right,
    /// bottom) in display coordinates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DrawCommand
    {
        internal Vec4 Clip;
        internal IntPtr Texture;
        internal uint VertexOffset, IndexOffset, Count;
        internal IntPtr Callback, CallbackData;
    }

    /// <summary>
    /// ImDrawVert. Color is packed with red in the low byte and alpha in the high byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Vertex
    {
        internal Vec2 Position, UV;
        internal uint Color;
    }

    /// <summary>
    /// NUL-terminated UTF-8, the form every label and format string takes. Null gives "".
    /// </summary>
    internal static byte[] Utf8(string text)
    {
        text = text ?? string.Empty;
        byte[] bytes = new byte[Encoding.UTF8.GetByteCount(text) + 1];
        Encoding.UTF8.GetBytes(text, 0, text.Length, bytes, 0);
        return bytes;
    }

    // Context, frame and font atlas.
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr igCreateContext(IntPtr sharedFontAtlas);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igDestroyContext(IntPtr context);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igSetCurrentContext(IntPtr context);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igNewFrame();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igEndFrame();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igRender();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern DrawData* igGetDrawData();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igErrorCheckEndFrameRecover(IntPtr logCallback, IntPtr userData);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igSetWindowFocus_Nil();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igClearActiveID();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void ImFontAtlas_GetTexDataAsRGBA32(IntPtr atlas, out IntPtr pixels, out int width, out int height, out int bytesPerPixel);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void ImFontAtlas_SetTexID(IntPtr atlas, IntPtr id);

    // Input.
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern Io* igGetIO();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void ImGuiIO_AddFocusEvent(Io* io, byte focused);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void ImGuiIO_AddMousePosEvent(Io* io, float x, float y);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void ImGuiIO_AddMouseButtonEvent(Io* io, int button, byte down);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void ImGuiIO_AddMouseWheelEvent(Io* io, float x, float y);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void ImGuiIO_AddKeyEvent(Io* io, int key, byte down);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void ImGuiIO_AddInputCharactersUTF8(Io* io, byte[] text);

    // Windows.
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern byte igBegin(byte[] name, ref byte open, int flags);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igEnd();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern byte igBeginChild_Str(byte[] id, Vec2 size, byte border, int flags);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igEndChild();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igSetNextWindowPos(Vec2 pos, int cond, Vec2 pivot);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igSetNextWindowSize(Vec2 size, int cond);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igSetNextWindowSizeConstraints(Vec2 min, Vec2 max, IntPtr callback, IntPtr userData);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igSetNextWindowBgAlpha(float alpha);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igGetWindowPos(out Vec2 pos);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igGetWindowSize(out Vec2 size);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern byte igIsWindowCollapsed();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igGetItemRectMin(out Vec2 min);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igGetItemRectMax(out Vec2 max);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern byte igIsAnyItemActive();

    // Widgets.
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern byte igCollapsingHeader_TreeNodeFlags(byte[] label, int flags);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igSetNextItemOpen(byte open, int cond);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern byte igCheckbox(byte[] label, ref byte value);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern byte igButton(byte[] label, Vec2 size);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern byte igRadioButton_Bool(byte[] label, byte active);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern byte igSliderFloat(byte[] label, ref float value, float min, float max, byte[] format, int flags);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern byte igSliderInt(byte[] label, ref int value, int min, int max, byte[] format, int flags);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern byte igInputInt(byte[] label, ref int value, int step, int stepFast, int flags);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern byte igInputText(byte[] label, [In, Out] byte[] buffer, UIntPtr size, int flags, IntPtr callback, IntPtr userData);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igTextUnformatted(byte[] text, IntPtr textEnd);
    /// <summary>
    /// A colour square; with ImGuiColorEditFlags_NoInputs, clicking it opens the colour picker.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern byte igColorEdit4(byte[] label, ref Vec4 color, int flags);

    // Layout and style.
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igIndent(float width);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igUnindent(float width);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igSameLine(float offsetFromStart, float spacing);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igSeparator();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igPushTextWrapPos(float wrapPos);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igPopTextWrapPos();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igSetNextItemWidth(float width);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igBeginDisabled(byte disabled);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igEndDisabled();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igPushStyleColor_Vec4(int index, Vec4 color);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igPopStyleColor(int count);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igStyleColorsDark(IntPtr style);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void igStyleColorsLight(IntPtr style);
}
