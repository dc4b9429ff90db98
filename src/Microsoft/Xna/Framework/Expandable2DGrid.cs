/*
 * Stores class instances in a 2D grid addressed by world coordinates, with the backing array's
 * cell [0,0] sitting at world point Min. Get and Set convert world coordinates to local ones with
 * ToLocal. Add also grows the array, copying the old cells to their shifted places, whenever the
 * point falls outside it. Get returns null for points outside the grid, while Set does no bounds
 * check, so an outside point throws from the array. Serialize handles the origin and size, then
 * each cell's presence flag and contents, through a public Serialize method on T that it finds by
 * reflection.
 */
using System.Reflection;

namespace Microsoft.Xna.Framework
{
    public class Expandable2DGrid<T> where T : class, new()
    {
        T[,] container = new T[0, 0];
        public T[,] Values
        {
            get{
                return container;
            }
        }
        Point min;
        public Point Min
        {
            get { return min; }
        }

        public Point Max
        {
            // Max is the last cell, inclusive, in world space: origin (2,3) with size 4x5 gives
            // Max (5,7). An empty grid gives Min minus one on each axis.
            get { return min.Add(Size).Add(new Point(-1, -1)); }
        }

        public Point Size
        {
            get { return new Point(container.GetLength(0), container.GetLength(1)); }
        }

        public void ToLocal(ref int x, ref int y)
        {
            x = x - min.X;
            y = y - min.Y;
        }

        public void ToWorld(ref int x, ref int y)
        {
            x = x + min.X;
            y = y + min.Y;
        }

        public bool IsInBounds(int x, int y)
        {
            return x >= 0 && y >= 0 && x < container.GetLength(0) && y < container.GetLength(1);
        }

        public void Set(int x, int y, T obj)
        {
            ToLocal(ref x, ref y);
            Set_Local(x, y, obj);
        }

        public void Set_Local(int x, int y, T obj)
        {
            container[x, y] = obj;
        }

        public T Get(int x, int y)
        {
            ToLocal(ref x, ref y);
            return Get_Local(x, y);
        }

        public T Get_Local(int x, int y)
        {
            if (IsInBounds(x, y) == false)
                return null;
            return container[x, y];
        }

        public void Add(Point pnt, T t)
        {
            Add(pnt.X, pnt.Y, t);
        }

        public void Add(int x, int y, T t)
        {
            ToLocal(ref x, ref y);
            if (x < 0 || y < 0 || x >= container.GetLength(0) || y >= container.GetLength(1))
            {
                // The point goes back to world coordinates because the new bounds and the new
                // origin are worked out in world space.
                ToWorld(ref x, ref y);

                Point oldSize = Size;
                Rectangle rect = new Rectangle(min.X, min.Y, oldSize.X, oldSize.Y);
                rect = rect.ExpandToInclude(new Point(x, y));
                Point newSize = new Point(rect.Width, rect.Height);
                T[,] newContainer = new T[newSize.X, newSize.Y];

                for (int i = 0; i < oldSize.X; i++)
                {
                    for (int j = 0; j < oldSize.Y; j++)
                    {
                        // Each old cell moves by the amount the origin shifted: if min goes from
                        // (0,0) to (-1,0), old cell [0,0] lands at [1,0].
                        newContainer[i + (min.X - rect.X), j + (min.Y - rect.Y)] = container[i, j];
                    }
                }

                container = newContainer;
                min = new Point(rect.X, rect.Y);

                // The point is converted again against the new min, so that the final Set_Local
                // writes to the right cell.
                ToLocal(ref x, ref y);
            }
            Set_Local(x, y, t);
        }

        public void Serialize(Serializer serializer)
        {
            serializer.Serialize(ref min.X);
            serializer.Serialize(ref min.Y);
            Point crntSize = Size;
            serializer.Serialize(ref crntSize.X);
            serializer.Serialize(ref crntSize.Y);
            // On a read, a different size allocates a fresh, empty array. On a write, the values
            // come back unchanged and the array is kept.
            if (crntSize != Size)
                container = new T[crntSize.X, crntSize.Y];

            // When T has no Serialize method, only the origin and size are processed and no cells
            // are read or written.
            MethodInfo method = typeof(T).GetMethod("Serialize");
            if (method != null)
            {
                object[] parameters = new object[] { serializer };
                // Columns run forward and rows run backward. Reading and writing both go through
                // this loop, so their cell order matches.
                for (int i = 0; i < crntSize.X; i++)
                    for (int j = crntSize.Y - 1; j >= 0; j--)
                    {
                        // A read makes a new T or clears the cell.
                        bool present = container[i, j] != null;
                        if (serializer.Serialize(ref present))
                        {
                            container[i, j] = present ? new T() : null;
                        }
                        if (container[i, j] != null)
                        {
                            method.Invoke(container[i, j], parameters);
                        }
                    }
            }
        }
    }
}
