/*
 * Fixed pixel layout and colour constants for a 380×248 gold-gift panel, plus a placement helper.
 * Place puts the panel's bottom above the hotbar and picks a scale no larger than 1 that fits
 * within 44% of the width and 35% of the height.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;
namespace MelveLin
{
    internal static class GoldGiftLayout
    {
        internal const int Width = 380, Height = 248, Inset = 18;
        internal const float HeightLimit = .35f;
        internal const int OuterCorner = 3, RimCorner = 2, ShadowTint = 3282456, RimTint = 13472078,
            BevelTint = 10181688, PanelTint = 5185067, DividerTint = 9920590, FieldTint = 3282463,
            PaperTint = 16772559, MutedTint = 15449757, GoldTint = 16305783, ErrorTint = 16760219;
        internal const int TitleSize = 36, RecipientSize = 25, AvailableSize = 20, BalanceSize = 26;
        internal const int AmountSize = 23, ValueSize = 30, UnitSize = 22, MessageSize = 25, ButtonSize = 24, ErrorSize = 21;
        internal const string ConfirmCaption = "Yes";
        internal struct Box
        {
            internal readonly int X, Y, Width, Height;
            internal Box(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
        }
        /// <summary>
        /// For 800×600 with hotbarTop 50: bottom = 132 + 15 = 147, vertical = 423, width ratio
        /// 352/380 ≈ 0.926, height ratio 210/248 ≈ 0.847, so scale ≈ 0.847.
        /// </summary>
        internal static void Place(float width, float height, float hotbarTop, out float bottom, out float scale)
        {
            bottom = Math.Max(height * .22f, hotbarTop) + height * .025f;
            float vertical = height * .95f - bottom;
            scale = Math.Max(0f, Math.Min(1f, Math.Min(width * .44f / Width, Math.Min(height * HeightLimit, vertical) / Height)));
        }
        internal static readonly Box Rim = new Box(2, 2, 376, 244), Bevel = new Box(4, 4, 372, 240),
            Interior = new Box(5, 5, 370, 238), Divider = new Box(18, 77, 344, 1);
        internal static readonly Box Title = new Box(18, 19, 206, 31), Recipient = new Box(18, 47, 200, 23),
            Available = new Box(235, 22, 127, 22), Balance = new Box(225, 47, 137, 23);
        /// <summary>
        /// FieldInterior, Viewport and Unit take their sizes from Field, so Viewport is 231 wide
        /// and Value fills it. ButtonCaption is 80×26, taken from Primary.
        /// </summary>
        internal static readonly Box Amount = new Box(18, 86, 120, 24), Field = new Box(18, 111, 344, 38),
            FieldInterior = new Box(2, 2, Field.Width - 4, Field.Height - 4),
            Coin = new Box(8, 3, 32, 32), Viewport = new Box(48, 3, Field.Width - 113, 32),
            Value = new Box(0, 0, Viewport.Width, Viewport.Height), Unit = new Box(Field.Width - 59, 6, 48, 31),
            Error = new Box(18, 158, 344, 22), Message = new Box(18, 93, 344, 62),
            Secondary = new Box(176, 190, 88, 34), Primary = new Box(274, 190, 88, 34),
            ButtonCaption = new Box(4, 7, Primary.Width - 8, Primary.Height - 8);
    }
}
