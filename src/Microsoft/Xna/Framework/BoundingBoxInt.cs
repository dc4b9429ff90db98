using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework
{
    /// <remarks>
    /// Define an axis-aligned bounding box in integer XYZ space.
    /// Min and Max are both inclusive.
    /// </remarks>
    public struct BoundingBoxInt
    {
        /// <summary>
        /// Both corners are inclusive, so a box whose Min equals Max holds exactly one cell.
        /// </summary>
        public Point3 Min, Max;

        /// <summary>
        /// Adds one per axis because both ends count, so Min (2,0,0) and Max (4,0,0) give an X size
        /// of 3.
        /// </summary>
        public Point3 Size
        { get { return new Point3(Max.X - Min.X + 1, Max.Y - Min.Y + 1, Max.Z - Min.Z + 1); } }

        public BoundingBoxInt(Point3 min, Point3 max)
        {
            Min = min;
            Max = max;
        }

        public BoundingBoxInt(int minX, int minY, int minZ, int maxX, int maxY, int maxZ)
        {
            Min = new Point3(minX, minY, minZ);
            Max = new Point3(maxX, maxY, maxZ);
        }



        /// <summary>
        /// Returns true if this bounding box contains the given point.
        /// </summary>
        /// <param name="pnt">The given point.</param>
        public bool Contains(Point3 pnt)
        {
            return  pnt.X >= Min.X && pnt.Y >= Min.Y && pnt.Z >= Min.Z   &&
                    pnt.X <= Max.X && pnt.Y <= Max.Y && pnt.Z <= Max.Z;
        }

        /// <summary>
        /// Min sits above Max on every axis, so Contains and Intersects are false for this box, and
        /// the first point or box added through an expand method replaces both corners.
        /// </summary>
        public static BoundingBoxInt Invalid
        { get { return new BoundingBoxInt(new Point3(1000000000, 1000000000, 1000000000), new Point3(-1000000000, -1000000000, -1000000000)); } }

        /// <summary>
        /// Expands this box.
        /// </summary>
        /// <param name="pnt">The point to be included in the resulting box.</param>
        public void ExpandThisToInclude(Point3 pnt)
        {
            // Each axis is checked on its own, so a point can raise Max on one axis and lower Min
            // on another in the same call.
            if (Max.X < pnt.X) Max.X = pnt.X;
            if (Max.Y < pnt.Y) Max.Y = pnt.Y;
            if (Max.Z < pnt.Z) Max.Z = pnt.Z;

            if (Min.X > pnt.X) Min.X = pnt.X;
            if (Min.Y > pnt.Y) Min.Y = pnt.Y;
            if (Min.Z > pnt.Z) Min.Z = pnt.Z;
        }

        /// <summary>
        /// Expands the box.
        /// </summary>
        /// <param name="pnt">The point to be included in the resulting box.</param>
        /// <returns>A copy of this box expanded to include the point</returns>
        public BoundingBoxInt ExpandToInclude(Point3 pnt)
        {
            // The struct is copied here, so this box keeps its bounds and only the returned copy
            // grows.
            BoundingBoxInt ret = this;

            if (ret.Max.X < pnt.X) ret.Max.X = pnt.X;
            if (ret.Max.Y < pnt.Y) ret.Max.Y = pnt.Y;
            if (ret.Max.Z < pnt.Z) ret.Max.Z = pnt.Z;

            if (ret.Min.X > pnt.X) ret.Min.X = pnt.X;
            if (ret.Min.Y > pnt.Y) ret.Min.Y = pnt.Y;
            if (ret.Min.Z > pnt.Z) ret.Min.Z = pnt.Z;

            return ret;
        }


        /// <summary>
        /// Expands the box.
        /// </summary>
        /// <param name="bnd">The box to be included in the resulting box.</param>
        /// <returns>A copy of this box expanded to include the other box</returns>
        public BoundingBoxInt ExpandToInclude(BoundingBoxInt bnd)
        {
            // Growing the Invalid box by a box returns that box, because every Max and Min
            // comparison on it succeeds.
            BoundingBoxInt ret = this;

            if (ret.Max.X < bnd.Max.X) ret.Max.X = bnd.Max.X;
            if (ret.Max.Y < bnd.Max.Y) ret.Max.Y = bnd.Max.Y;
            if (ret.Max.Z < bnd.Max.Z) ret.Max.Z = bnd.Max.Z;

            if (ret.Min.X > bnd.Min.X) ret.Min.X = bnd.Min.X;
            if (ret.Min.Y > bnd.Min.Y) ret.Min.Y = bnd.Min.Y;
            if (ret.Min.Z > bnd.Min.Z) ret.Min.Z = bnd.Min.Z;

            return ret;
        }

        /// <summary>
        /// Expands this box.
        /// </summary>
        /// <param name="bnd">The box to be included in the resulting box.</param>
        public void ExpandThisToInclude(BoundingBoxInt bnd)
        {
            // Unlike ExpandToInclude, this changes the box it is called on.
            if (Max.X < bnd.Max.X) Max.X = bnd.Max.X;
            if (Max.Y < bnd.Max.Y) Max.Y = bnd.Max.Y;
            if (Max.Z < bnd.Max.Z) Max.Z = bnd.Max.Z;

            if (Min.X > bnd.Min.X) Min.X = bnd.Min.X;
            if (Min.Y > bnd.Min.Y) Min.Y = bnd.Min.Y;
            if (Min.Z > bnd.Min.Z) Min.Z = bnd.Min.Z;
        }


        /// <summary>
        /// Restricts this box to be within the other box.
        /// </summary>
        /// <param name="bnd">The box to restrict to.</param>
        /// <returns>A copy of this box clipped to the other box</returns>
        public BoundingBoxInt RestrictToWithin(BoundingBoxInt bnd)
        {
            // When the two boxes do not overlap, the result has Min above Max on some axis and is
            // as empty as Invalid.
            BoundingBoxInt ret = this;

            if (ret.Max.X > bnd.Max.X) ret.Max.X = bnd.Max.X;
            if (ret.Max.Y > bnd.Max.Y) ret.Max.Y = bnd.Max.Y;
            if (ret.Max.Z > bnd.Max.Z) ret.Max.Z = bnd.Max.Z;

            if (ret.Min.X < bnd.Min.X) ret.Min.X = bnd.Min.X;
            if (ret.Min.Y < bnd.Min.Y) ret.Min.Y = bnd.Min.Y;
            if (ret.Min.Z < bnd.Min.Z) ret.Min.Z = bnd.Min.Z;

            return ret;
        }

        public static bool operator ==(BoundingBoxInt bb1, BoundingBoxInt bb2)
        {
            return (bb1.Min == bb2.Min) && (bb1.Max == bb2.Max);
        }
        public static bool operator !=(BoundingBoxInt bb1, BoundingBoxInt bb2)
        {
            // Written as the exact negation of the == test, so the two operators always give
            // opposite results.
            return (bb1.Min != bb2.Min) || (bb1.Max != bb2.Max);
        }


        /// <summary>
        /// Returns true if this bounding box intersects the given bounding box.
        /// </summary>
        /// <param name="box">Bounding box to test intersection with.</param>
        /// <remarks>See Christer Ericson real-time collision detection primer pg.37</remarks>
        public bool Intersects(BoundingBoxInt box)
        {
            // Two boxes overlap only if their ranges overlap on all three axes, and with inclusive
            // bounds, boxes that share just one face already count as overlapping.
            return Min.X <= box.Max.X && Min.Y <= box.Max.Y && Min.Z <= box.Max.Z && Max.X >= box.Min.X && Max.Y >= box.Min.Y && Max.Z >= box.Min.Z; 
        }
    }
}
