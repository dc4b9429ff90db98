/*
 * Grid cell holding its template, a solid override and four per-side open flags indexed like
 * GetSideFromDirection's result.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Portal_2D
{
    public class Tile
    {
        public TileTemplate Template;
        public bool SolidOverride;

        public bool[] IsOpen = new bool[4];

        public Tile()
        {

        }

        public Tile(TileTemplate template)
        {
            this.Template = template;
        }

        /// <summary>
        /// X is checked before Z, so (1, 0, 1) gives 0; Y is ignored, and a normal with no X or Z
        /// gives -1.
        /// </summary>
        public static int GetSideFromDirection(Vector3 normal)
        {
            if (normal.X < 0)
                return 2;

            if (normal.X > 0)
                return 0;

            if (normal.Z < 0)
                return 1;

            if (normal.Z > 0)
                return 3;

            return -1;
        }
    }
}
