/*
 * Stores values in a dense 3D array addressed by world coordinates that may be negative, with min
 * holding the array's world position so that local index = world - min. Get and Set convert the
 * coordinates and index directly, so they throw for cells outside the current box. Add first grows
 * the box through ExpandToInclude, which passes the enlarged bounds to ResizeToRange.
 * ResizeToRange copies every surviving cell into a new array and then replaces container and min
 * together.
 */
using System.Linq;

namespace Microsoft.Xna.Framework
{
    public class Expandable3DGrid<T>
    {
        /// <summary>
        /// Starts as a 0x0x0 array, so Size is zero and Max sits one below min on every axis until
        /// the first Add.
        /// </summary>
        T[, ,] container = new T[0, 0, 0];
        Point3 min;

        public T[, ,] Values { get { return container; } }
        public Point3 Min { get { return min; } }
        public Point3 Max { get { return min + Size + new Point3(-1, -1, -1); } }
        public Point3 Size { get { return new Point3(container.GetLength(0), container.GetLength(1), container.GetLength(2)); } }

        public void ToLocal(ref int x, ref int y, ref int z) { x = x - min.X; y = y - min.Y; z = z - min.Z; }
        public void ToWorld(ref int x, ref int y, ref int z) { x = x + min.X; y = y + min.Y; z = z + min.Z; }

        /// <summary>
        /// The lower bound is inclusive and the upper one exclusive: with min.X = -2 and length 5,
        /// x from -2 to 2 passes.
        /// </summary>
        public bool IsInBounds(int x, int y, int z) { return (x >= min.X && y >= min.Y && z >= min.Z) && (x < min.X + container.GetLength(0) && y < min.Y + container.GetLength(1) && z < min.Z + container.GetLength(2)); }
        public bool IsInBounds_Local(int x, int y, int z) { return (x >= 0 && y >= 0 && z >= 0) && (x < container.GetLength(0) && y < container.GetLength(1) && z < container.GetLength(2)); }

        public void Set(int x, int y, int z, T obj) { ToLocal(ref x, ref y, ref z); Set_Local(x, y, z, obj); }
        public void Set_Local(int x, int y, int z, T obj)
        {
            container[x, y, z] = obj;
        }
        public T Get(int x, int y, int z) { ToLocal(ref x, ref y, ref z); return Get_Local(x, y, z); }
        public T Get_Local(int x, int y, int z) { return container[x, y, z]; }

        public void Add(Point3 pnt, T t) { Add(pnt.X, pnt.Y, pnt.Z, t); }
        public void ExpandToInclude(int x, int y, int z)
        {
            Point3 size = Size;
            // Turns the exclusive end min + Size into an inclusive corner, e.g. min 0 and size 4
            // gives 3.
            Point3 oldMax = min + size;
            oldMax.X--; oldMax.Y--; oldMax.Z--;
            BoundingBoxInt oldBox = new BoundingBoxInt(min, oldMax);
            BoundingBoxInt expand = oldBox.ExpandToInclude(new Point3(x, y, z));
            ResizeToRange(expand.Min, expand.Max);
        }
        public void ResizeToRange(Point3 newMin, Point3 newMax)
        {
            BoundingBoxInt newBox = new BoundingBoxInt(newMin, newMax);
            Point3 newDimen = newBox.Size;
            T[, ,] newValues = new T[newDimen.X, newDimen.Y, newDimen.Z];
            Point3 maxPos = Max;
            // Walks the old box in world coordinates; on an empty grid Max is below min, so
            // nothing is copied. Cells outside the new box are dropped, so a smaller range crops
            // the grid.
            for (int x = min.X; x <= maxPos.X; x++)
                for (int y = min.Y; y <= maxPos.Y; y++)
                    for (int z = min.Z; z <= maxPos.Z; z++)
                    {
                        if (x >= newBox.Min.X && y >= newBox.Min.Y && z >= newBox.Min.Z && x <= newBox.Max.X && y <= newBox.Max.Y && z <= newBox.Max.Z)
                            newValues[x - newBox.Min.X, y - newBox.Min.Y, z - newBox.Min.Z] = container[x - min.X, y - min.Y, z - min.Z];
                    }
            // min changes only after the copy, because the loop indexes the old array through the
            // old min.
            container = newValues;
            min = newBox.Min;
        }
        public void Add(int x, int y, int z, T t)
        {
            ToLocal(ref x, ref y, ref z);
            // Out of range locally: convert back to world to grow, then convert again because min
            // may move, e.g. if min.X drops from 0 to -2, world x -2 becomes local 0.
            if (x < 0 || y < 0 || z < 0 || x >= container.GetLength(0) || y >= container.GetLength(1) || z >= container.GetLength(2))
            {
                ToWorld(ref x, ref y, ref z);
                ExpandToInclude(x, y, z);
                ToLocal(ref x, ref y, ref z);
            }
            Set_Local(x, y, z, t);
        }
    }
}
