/*
 * A value type for integer 3D points with component-wise addition, equality, and a hash that mixes
 * all three components.
 */
namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// A point in integer XYZ space.
    /// </summary>
    public struct Point3
    {
        public int X, Y, Z;

        public Point3(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Point3 operator +(Point3 a, Point3 b)
        {
            return new Point3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static bool operator ==(Point3 a, Point3 b)
        {
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }

        public static bool operator !=(Point3 a, Point3 b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Point3 && (Point3)obj == this;
        }

        public override int GetHashCode()
        {
            // Scaling by 397 before each XOR keeps swapped components apart: (1,2,0) hashes to
            // 158403 and (2,1,0) to 315615.
            return (X * 397 ^ Y) * 397 ^ Z;
        }
    }
}
