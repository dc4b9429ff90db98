/*
 * Gives a name to an ordered array of Frames.
 */
namespace Microsoft.Xna.Framework.Animation
{
    public class Sequence
    {
        public string Name;

        public Frame[] Frames;
    }
}
