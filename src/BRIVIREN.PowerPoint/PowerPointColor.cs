/*
 * Value type for a DrawingML colour. It is either a 24-bit sRGB value with an alpha, or a theme
 * scheme colour name. ToColorElement renders a:schemeClr when a scheme name is set, ignoring sRGB
 * and alpha. Otherwise it renders a:srgbClr, with an a:alpha child only for partial opacity.
 * Equality compares all three fields exactly.
 */
using System;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint
{
    public struct PowerPointColor : IEquatable<PowerPointColor>
    {
        /// <summary>
        /// Renders as srgbClr 000000 with alpha val 0.
        /// </summary>
        public static PowerPointColor Transparent => new PowerPointColor(0, 0);

        public int? SrgbColor;
        public string? SchemeColor;
        public double Alpha;

        /// <summary>
        /// Alpha runs from 0 (transparent) to 1 (opaque), with opaque as the default.
        /// </summary>
        public PowerPointColor(int srgb, double alpha = 1)
        {
            SrgbColor = srgb;
            Alpha = alpha;
            SchemeColor = null;
        }

        /// <summary>
        /// Alpha is fixed at 1 and never written for scheme colours.
        /// </summary>
        public PowerPointColor(string scheme)
        {
            SchemeColor = scheme;
            SrgbColor = null;
            Alpha = 1;
        }

        /// <summary>
        /// Lets an int such as 0x336699 stand for an opaque sRGB colour.
        /// </summary>
        public static implicit operator PowerPointColor(int srgbColor)
        {
            return new PowerPointColor { SrgbColor = srgbColor, Alpha = 1 };
        }

        private static XElement? CreateAlphaElement(double alpha)
        {
            // Values of 1 or more, and negative values, emit no alpha element, which leaves the
            // colour opaque.
            if (alpha >= 1 || alpha < 0)
            {
                return null;
            }
            // DrawingML alpha is in thousandths of a percent, so 0.5 becomes "50000".
            return XNames.Element("a:alpha"
                , XNames.Attribute("val", (alpha * 100000).ToString("0"))
                );
        }

        internal XElement ToColorElement()
        {
            if (SchemeColor != null)
            {
                return XNames.Element("a:schemeClr"
                    , XNames.Attribute("val", SchemeColor)
                    );
            }

            // A default struct has no scheme, a null sRGB and Alpha 0, so it renders as black with
            // alpha 0.
            var sc = SrgbColor ?? 0;
            var xAlphaElement = CreateAlphaElement(Alpha);
            // The mask drops the top byte, and X6 pads to six uppercase hex digits, so 0x12AB
            // becomes "0012AB".
            return XNames.Element("a:srgbClr"
                , XNames.Attribute("val", (sc & 0x00ffffff).ToString("X6"))
                , xAlphaElement
                );
        }

        /// <summary>
        /// Alpha is compared as an exact double.
        /// </summary>
        public bool Equals(PowerPointColor other)
        {
            return other.SrgbColor == SrgbColor
                && other.Alpha == Alpha
                && other.SchemeColor == SchemeColor;
        }

        /// <summary>
        /// A boxed value of any other type is never equal.
        /// </summary>
        public override bool Equals(object? obj)
        {
            if (obj is PowerPointColor)
            {
                var other = (PowerPointColor)obj;
                return Equals(other);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Combines the sRGB value with the alpha hash, and then with the scheme hash; with no
            // scheme name the hash is 0.
            var hash = (SrgbColor ?? 0) ^ Alpha.GetHashCode();
            var schemeHash = SchemeColor?.GetHashCode();
            if (!schemeHash.HasValue)
            {
                return 0;
            }

            return hash ^ schemeHash.GetValueOrDefault();
        }

        public static bool operator ==(PowerPointColor c1, PowerPointColor c2)
        {
            return c1.Equals(c2);
        }

        public static bool operator !=(PowerPointColor c1, PowerPointColor c2)
        {
            return !c1.Equals(c2);
        }
    }
}
