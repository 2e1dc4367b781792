/*
 * Converts between English Metric Units (EMU), the integer length unit of Office Open XML, and
 * inches, points or pixels. Fractional inputs are rounded to the nearest whole EMU, and the To
 * methods return unrounded doubles.
 */
using System;

namespace BRIVIREN.PowerPoint
{
    public static class EmuConverter
    {
        internal const int PerInch = 914400;
        /// <summary>
        /// 12700 is 914400 / 72, so one point is exactly 1/72 inch.
        /// </summary>
        internal const int PerPoint = 12700;
        /// <summary>
        /// 9525 is 914400 / 96, the EMU size of one pixel at 96 pixels per inch.
        /// </summary>
        internal const int PerPixel = 9525;

        public static int FromInches(double inches)
        {
            // Math.Round rounds halves to even. For example, 0.5 inch gives exactly 457200.
            return (int)Math.Round(inches * PerInch);
        }

        public static int FromInches(decimal inches)
        {
            return (int)Math.Round(inches * PerInch);
        }

        public static int FromInches(int inches)
        {
            // The product is an int, so it fits only up to 2348 inches.
            return inches * PerInch;
        }

        public static double ToInches(int emu)
        {
            // Returns the value without rounding, so 457200 gives 0.5.
            return (double)emu / PerInch;
        }

        public static int FromPoints(int points)
        {
            return points * PerPoint;
        }

        public static int FromPoints(double points)
        {
            return (int)Math.Round(points * PerPoint);
        }

        public static int FromPoints(decimal points)
        {
            // Casting a decimal result that is out of int range throws OverflowException.
            return (int)Math.Round(points * PerPoint);
        }

        public static double ToPoints(int emu)
        {
            return (double)emu / PerPoint;
        }

        public static int FromPixels(int pixels)
        {
            return pixels * PerPixel;
        }

        public static double ToPixels(int emu)
        {
            return (double)emu / PerPixel;
        }
    }
}
