/*
 * Builds the DrawingML XML for a single text-box shape from a flat TextBoxProperties bag.
 * CreateShapeElement assembles the p:sp element in one nested expression. Its helpers map the
 * justification enums to attribute values, produce solid or empty fills, and build a full set of
 * shape locks. Optional parts are passed as null, which LINQ to XML ignores as content, so they
 * simply drop out of the tree.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace BRIVIREN.PowerPoint
{
    /// <summary>
    /// Plain data for one text box, with positions and sizes in EMU; TypeFace and PointSize default
    /// to Arial at 12 points when not set.
    /// </summary>
    class TextBoxProperties
    {
        public string Text;
        public string Name;
        public bool Locked;
        public int X;
        public int Y;
        public int W;
        public int H;
        public HorizontalJustification HorizontalJustification;
        public VerticalJustification VerticalJustification;
        public bool Bold;
        public bool Italic;
        public PowerPointColor Color;
        public PowerPointColor? FillColor;
        public PowerPointColor? OutlineColor;
        public PowerPointColor? ShapeOutlineColor;
        public int CornerRadius { get; set; }
        public string TypeFace = "Arial";
        public int PointSize = 12;
    }

    static class TextBoxShape
    {
        /// <summary>
        /// Sets every lock flag to 1, forbidding moving, resizing, rotating, selecting, grouping
        /// and editing the text or points of the shape.
        /// </summary>
        internal static XElement CreateShapeLockElement()
        {
            return XNames.Element("a:spLocks",
                    new XAttribute("noAdjustHandles", 1),
                    new XAttribute("noChangeArrowHandles", 1),
                    new XAttribute("noChangeAspect", 1),
                    new XAttribute("noChangeShapeType", 1),
                    new XAttribute("noEditPoints", 1),
                    new XAttribute("noGrp", 1),
                    new XAttribute("noMove", 1),
                    new XAttribute("noResize", 1),
                    new XAttribute("noRot", 1),
                    new XAttribute("noSelect", 1),
                    new XAttribute("noTextEdit", 1));
        }

        /// <summary>
        /// Returns null for full opacity (1 or more) and for negative values; otherwise scales to
        /// the 0 to 100000 range, so 0.5 gives val "50000" and 0.25 gives "25000".
        /// </summary>
        private static XElement CreateAlphaElement(double alpha)
        {
            if (alpha >= 1 || alpha  < 0)
                return null;

            // With the "0" format, 0 prints as "0", not as an empty string.
            return XNames.Element("a:alpha",
                        new XAttribute("val", (alpha * 100000).ToString("0")));
        }

        static string GetVerticalJustificationAttribute(VerticalJustification justification)
        {
            switch (justification)
            {
                case VerticalJustification.Top:
                    return "t";
                case VerticalJustification.Bottom:
                    return "b";
                case VerticalJustification.Center:
                    return "ctr";
                default:
                    // Any enum value outside the three handled cases throws rather than emitting
                    // an unknown anchor value.
                    throw new ArgumentOutOfRangeException("justification", justification, null);
            }
        }

        static string GetHorizontalJustificationAttribute(HorizontalJustification justification)
        {
            switch (justification)
            {
                case HorizontalJustification.Left:
                    return "l";
                case HorizontalJustification.Right:
                    return "r";
                case HorizontalJustification.Center:
                    return "ctr";
                default:
                    throw new ArgumentOutOfRangeException("justification", justification, null);
            }
        }

        static XElement SolidFill(PowerPointColor color) { return XNames.Element("a:solidFill", color.ToColorElement()); }
        static XElement SolidFill(PowerPointColor? color)
        {
            // A missing color, or one with no scheme color and zero alpha, becomes a:noFill
            // instead of a solid fill.
            if (!color.HasValue || (color.Value.SchemeColor == null && color.Value.Alpha == 0))
                return XNames.Element("a:noFill");

            return XNames.Element("a:solidFill", color.Value.ToColorElement());
        }

        /// <summary>
        /// With empty Text, the link from linkRid goes on the shape's cNvPr; otherwise it goes on
        /// the run's rPr. The two conditions are opposite, so at most one hlinkClick is written,
        /// and none when linkRid is null. A nonzero CornerRadius switches the geometry to roundRect
        /// and uses that value as the adj guide, so 16667 gives fmla "val 16667"; a radius of 0
        /// keeps a plain rect with an empty avLst.
        /// </summary>
        public static XElement CreateShapeElement(int id, TextBoxProperties props, LinkRid linkRid)
        {
            // Font size sz is in hundredths of a point, so PointSize 30 becomes 3000. The nullable
            // SolidFill overload turns a missing FillColor into a:noFill, while the shape and text
            // outlines are left out entirely when their colors are null. bodyPr combines wrap none
            // with spAutoFit, so the box is sized to its text rather than wrapping at W. Child
            // elements follow the order DrawingML requires: xfrm, geometry, fill and line in spPr,
            // and ln, fill, latin and hlinkClick in rPr. Attributes such as b, i and sz attach to
            // rPr wherever they appear in the list.
            return XNames.Element("p:sp",
                XNames.Element("p:nvSpPr",
                    XNames.Element("p:cNvPr",
                        new XAttribute("id", id),
                        new XAttribute("name", props.Name),
                        (string.IsNullOrEmpty(props.Text) ? linkRid?.ToHLinkClick() : null)),
                    XNames.Element("p:cNvSpPr",
                        new XAttribute("txBox", 1),
                        props.Locked ?  CreateShapeLockElement() : null),
                    XNames.Element("p:nvPr")
                ),
                XNames.Element("p:spPr",
                    XNames.Element("a:xfrm",
                        XNames.Element("a:off",
                            new XAttribute("x", props.X),
                            new XAttribute("y", props.Y)
                        ),
                        XNames.Element("a:ext",
                            new XAttribute("cx", props.W),
                            new XAttribute("cy", props.H)
                        )
                    ),
                    XNames.Element("a:prstGeom",
                        new XAttribute("prst", props.CornerRadius == 0 ? "rect" : "roundRect"),
                        XNames.Element("a:avLst",
                            props.CornerRadius == 0 ? null : XNames.Element("a:gd",
                                new XAttribute("name", "adj"),
                                new XAttribute("fmla", $"val {props.CornerRadius}")
                            )
                        )
                    ),
                    SolidFill(props.FillColor),
                    !props.ShapeOutlineColor.HasValue ? null : XNames.Element("a:ln", SolidFill(props.ShapeOutlineColor.Value))
                ),
                XNames.Element("p:txBody",
                    XNames.Element("a:bodyPr",
                        new XAttribute("wrap", "none"),
                        new XAttribute("rtlCol", 0),
                        new XAttribute("anchor", GetVerticalJustificationAttribute(props.VerticalJustification)),
                        XNames.Element("a:spAutoFit")
                    ),
                    XNames.Element("a:p",
                        XNames.Element("a:pPr",
                            new XAttribute("algn", GetHorizontalJustificationAttribute(props.HorizontalJustification))),
                        XNames.Element("a:r",
                            XNames.Element("a:rPr",
                                new XAttribute("lang", "en-US"),
                                new XAttribute("dirty", 0),
                                props.Bold ? new XAttribute("b", 1) : null,
                                props.Italic ? new XAttribute("i", 1) : null,
                                !props.OutlineColor.HasValue ? null : XNames.Element("a:ln", SolidFill(props.OutlineColor.Value)),
                                new XAttribute("sz", props.PointSize * 100),
                                SolidFill(props.Color),
                                XNames.Element("a:latin",
                                    new XAttribute("typeface", props.TypeFace)),
                                (string.IsNullOrEmpty(props.Text) ? null : linkRid?.ToHLinkClick())
                            ),
                            XNames.Element("a:t", props.Text)
                        )
                    )
                )
            );
        }

    }
}
