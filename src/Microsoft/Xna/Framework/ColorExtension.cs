/*
 * Converts a Color to and from comma-separated text of its R, G, B and A bytes, so Parse reads
 * back what ToString writes.
 */
using System;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
    public static class ColorExtension
    {
        public static String ToString(Color c)
        {
            return c.R + ", " + c.G + ", " + c.B + ", " + c.A;
        }
        public static Color Parse(String str)
        {
            string[] vals = str.Split(',');
            // Parsing starts from white, so missing trailing parts stay 255: "10,20" gives R=10,
            // G=20, B=255, A=255.
            Color rtn = Color.White;
            if (vals.Length > 0) rtn.R = Byte.Parse(vals[0]);
            if (vals.Length > 1) rtn.G = Byte.Parse(vals[1]);
            if (vals.Length > 2) rtn.B = Byte.Parse(vals[2]);
            if (vals.Length > 3) rtn.A = Byte.Parse(vals[3]);
            return rtn;
        }
    }
}
