/*
 * Holds a width and a height with value equality, and can combine two sizes into the smallest size
 * that covers both.
 */
using System;

namespace BRIVIREN.PowerPoint
{
    struct SlideSize : IEquatable<SlideSize>
    {
        public readonly int Width;
        public readonly int Height;

        public SlideSize(int w, int h)
        {
            Width = w;
            Height = h;
        }

        public bool Equals(SlideSize other) => other.Width == Width && other.Height == Height;

        public override bool Equals(object obj) => obj is SlideSize && Equals((SlideSize)obj);

        /// <summary>
        /// Width times 33, xor Height: 1x2 gives 33^2 = 35.
        /// </summary>
        public override int GetHashCode() => ((Width << 5) + Width) ^ Height;
        public static bool operator ==(SlideSize left, SlideSize right) => left.Equals(right);

        public static bool operator !=(SlideSize left, SlideSize right) => !(left == right);

        /// <summary>
        /// Takes the larger value in each dimension separately: (10,5) and (6,8) give (10,8).
        /// </summary>
        public static SlideSize Max(SlideSize left, SlideSize right) => new SlideSize(Math.Max(left.Width, right.Width), Math.Max(left.Height, right.Height));
    }
}
