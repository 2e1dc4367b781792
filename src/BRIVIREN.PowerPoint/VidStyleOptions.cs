/*
 * Holds the style settings for a text-box VID shape and converts them into the TextBoxProperties
 * used to build the shape XML. The constructor sets the defaults: 30-point Arial, anchored
 * bottom-right, 5-pixel offsets and no fill. Offsets are stored in EMU, and the pixel properties
 * convert on each read and write. Equality and hashing both run over the fixed member list
 * returned by ComparisonMembers.
 */
using System;
using System.Linq;

namespace BRIVIREN.PowerPoint
{
    /// <summary>
    /// Style information for a text box VID shape.
    /// </summary>
    public class VidStyleOptions
    {
        internal const string Ss2VidShapeName = "EvvaRex_VID";
        internal const string Ss1VidShapeName = "VisualId";

        public VidStyleOptions()
        {
            Font = "Arial";
            TextColor = (PowerPointColor)0xFFFFFF;
            TextSize = 30;
            HorizontalOffset = 5;
            VerticalOffset = 5;
            HorizontalJustification = HorizontalJustification.Right;
            VerticalJustification = VerticalJustification.Bottom;
            Bold = false;
            Italic = false;
            FillColor = null;
        }

        public string Font { get; set; }
        public PowerPointColor TextColor { get; set; }
        public PowerPointColor? OutlineColor { get; set; }
        public PowerPointColor? FillColor { get; set; }
        public PowerPointColor? ShapeOutlineColor { get; set; }
        public int TextSize { get; set; }

        /// <summary>When initialized, argument is in pixels which are then stored in an emu so no loss of precision.</summary>
        public int HorizontalOffset { get { return (int)EmuConverter.ToPixels(HorizontalOffsetEmu); } set { HorizontalOffsetEmu = EmuConverter.FromPixels(value); } }

        /// <summary>When initialized, argument is in pixels which are then stored in an emu so no loss of precision.</summary>
        public int VerticalOffset { get { return (int)EmuConverter.ToPixels(VerticalOffsetEmu); } set { VerticalOffsetEmu = EmuConverter.FromPixels(value); } }

        /// <summary>Offset in EMU, MS's measurement used internally.</summary>
        public int HorizontalOffsetEmu { get; set; }

        /// <summary>Offset in EMU, MS's measurement used internally.</summary>
        public int VerticalOffsetEmu { get; set; }
        public HorizontalJustification HorizontalJustification { get; set; }
        public VerticalJustification VerticalJustification { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool LockShape { get; set; }

        /// <summary>Proportion of the slide width taken up by the text box. </summary>
        public double Width { get; set; }

        /// <summary>Proportion of the slide height taken up by the text box.</summary>
        public double Height { get; set; }
        public int? WidthEmu { get; set; }
        /// <summary>EMU height overrides specified height</summary>
        public int? HeightEmu { get; set; }

        public string LinkUrl { get; set; }
        public int? LinkSlide { get; set; }
        public int CornerRadius { get; set; }

        /// <summary>
        /// Order matters, because Equals compares this array position by position with the other
        /// object's array.
        /// </summary>
        object[] ComparisonMembers()
        {
            return new object[]
            {
                Font, TextColor, TextSize, HorizontalOffset, VerticalOffset, HorizontalJustification, VerticalJustification, Bold, Italic,
                FillColor, OutlineColor, ShapeOutlineColor, Width, Height, WidthEmu, HeightEmu, LockShape, LinkUrl, CornerRadius
            };
        }

        public bool Equals(VidStyleOptions v)
        {
            if (v == null)
                return false;

            var m1 = ComparisonMembers();
            var m2 = v.ComparisonMembers();

            // True when no position differs under object.Equals, which also treats two nulls as
            // equal.
            return !m1.Where((t, i) => !object.Equals(t, m2[i])).Any();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as VidStyleOptions);
        }

        public override int GetHashCode()
        {
            // Folds the member hashes left to right as h times 33 XOR next, since h1 << 5 plus h1
            // equals h1 * 33; null members count as 0. In the default unchecked context the
            // multiplication can wrap without error.
            return ComparisonMembers().Select(o => o?.GetHashCode() ?? 0).Aggregate((h1, h2) => ((h1 << 5) + h1) ^ h2);
        }

        /// <summary>
        /// Width falls back from WidthEmu to Width times the slide width less the horizontal offset
        /// on both sides, and is never below 1; height works the same way. For a 12192000-EMU-wide
        /// slide with offset 47625 and Width 0.5, width is (12192000 - 95250) * 0.5 = 6048375.
        /// </summary>
        internal TextBoxProperties ToTextBoxProperties(SlideSize parentSize, string text, string name)
        {
            var x = HorizontalOffsetEmu;
            var y = VerticalOffsetEmu;
            var width = Math.Max(1, WidthEmu ?? (int)(Width * (parentSize.Width - x * 2)));
            // Right places X at the slide width minus the offset, and Bottom places Y at the slide
            // height minus the offset. Any other justification, Center included, uses the offset
            // itself. With the numbers above, Right gives X = 12144375.
            var xOffset = HorizontalJustification == HorizontalJustification.Right ? parentSize.Width - x : x;
            var yOffset = VerticalJustification == VerticalJustification.Bottom ? parentSize.Height - y : y;
            return new TextBoxProperties
            {
                X = xOffset,
                Y = yOffset,
                W = width,
                H = Math.Max(1, HeightEmu ?? (int)(Height * (parentSize.Height - y * 2))),
                Color = TextColor,
                Bold = Bold,
                Italic = Italic,
                HorizontalJustification = HorizontalJustification,
                VerticalJustification = VerticalJustification,
                Locked = LockShape,
                Name = name,
                PointSize = TextSize,
                Text = text,
                TypeFace = Font,
                OutlineColor = OutlineColor,
                FillColor = FillColor,
                CornerRadius = CornerRadius,
                ShapeOutlineColor = ShapeOutlineColor
            };
        }
    }
}
