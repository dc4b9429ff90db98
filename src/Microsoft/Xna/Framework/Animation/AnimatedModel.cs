/*
 * Holds a graphics Model and an Animation side by side as two public fields.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Animation
{
    public class AnimatedModel
    {
        public Model Model;

        public Animation Animation;
    }
}
