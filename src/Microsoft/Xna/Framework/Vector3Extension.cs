/*
 * Static helpers for XNA value types: a culture-invariant text form for Vector3 that Parse reads
 * back, a random vector, and extensions for rounding, growing and slicing points, rectangles and
 * vectors. SystemColours holds one shared, writable accent colour.
 */
using System;
using Microsoft.Xna.Framework;
using System.Globalization;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Provides XML serialisation for the Vector3 Struct
    /// </summary>
    public static class Vector3Extension
    {
        /// <summary>
        /// InvariantCulture keeps the decimal point as '.', so the ", " separator stays unambiguous
        /// for Parse in any locale.
        /// </summary>
        public static string ToString(Vector3 vec)
        {
            return vec.X.ToString(CultureInfo.InvariantCulture) + ", " + vec.Y.ToString(CultureInfo.InvariantCulture) + ", " + vec.Z.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// float.Parse skips the space after each comma. Missing components stay 0, so "1, 2" gives
        /// (1, 2, 0). Parts past the third are ignored, and a non-numeric part throws
        /// FormatException.
        /// </summary>
        public static Vector3 Parse(string str)
        {
            string[] nums = str.Split(',');
            Vector3 ret = Vector3.Zero;
            if (nums.Length > 0) ret.X = float.Parse(nums[0], CultureInfo.InvariantCulture);
            if (nums.Length > 1) ret.Y = float.Parse(nums[1], CultureInfo.InvariantCulture);
            if (nums.Length > 2) ret.Z = float.Parse(nums[2], CultureInfo.InvariantCulture);
            return ret;
        }
        static Random rand = new Random();
        /// <summary>
        /// Each component is uniform in [-1, 1), giving a point in a cube rather than a unit
        /// vector.
        /// </summary>
        public static Vector3 Random
        {
            get
            {
                return new Vector3(
                    (float)rand.NextDouble() * 2f - 1f,
                    (float)rand.NextDouble() * 2f - 1f,
                    (float)rand.NextDouble() * 2f - 1f);
            }
        }
        /// <summary>
        /// Math.Round sends halves to even, so (2.5, 3.5) becomes (2, 4).
        /// </summary>
        public static Point ToPoint(this Vector2 vec)
        {
            return new Point(
                (int)Math.Round(vec.X),
                (int)Math.Round(vec.Y));
        }
        /// <summary>
        /// Right and Bottom are exclusive, so a point on or past them moves the edge one beyond it.
        /// For example, (0,0,10,10) with point (10,3) becomes (0,0,11,10).
        /// </summary>
        public static Rectangle ExpandToInclude(this Rectangle rect, Point pnt)
        {
            int min_x = rect.X, max_x = rect.Right;
            int min_y = rect.Y, max_y = rect.Bottom;
            if (pnt.X < min_x) min_x = pnt.X;
            if (pnt.X >= max_x) max_x = pnt.X + 1;
            if (pnt.Y < min_y) min_y = pnt.Y;
            if (pnt.Y >= max_y) max_y = pnt.Y + 1;
            return new Rectangle(min_x, min_y, max_x - min_x, max_y - min_y);
        }
        public static Point Add(this Point a, Point b)
        {
            return new Point(a.X + b.X, a.Y + b.Y);
        }
        /// <summary>
        /// Rectangle is a struct, so Inflate changes the parameter copy, which is returned. The
        /// caller's rectangle is untouched.
        /// </summary>
        public static Rectangle InlineInflate(this Rectangle rect, int horizontal, int vertical)
        {
            rect.Inflate(horizontal, vertical);
            return rect;
        }
        public static Vector2 XY(this Vector3 vec)
        {
            return new Vector2(vec.X, vec.Y);
        }
        public static Vector2 XZ(this Vector3 vec)
        {
            return new Vector2(vec.X, vec.Z);
        }
        public static Vector2 YZ(this Vector3 vec)
        {
            return new Vector2(vec.Y, vec.Z);
        }
        public static Vector3 XYZ(this Vector4 vec)
        {
            return new Vector3(vec.X, vec.Y, vec.Z);
        }
    }
    public static class SystemColours
    {
        public static Color AccentColor = Color.Green;
    }
}
