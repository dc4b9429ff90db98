/*
 * A Player that walks along its own facing at Speed, using untransformed input added before each
 * base Update.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace Portal_2D.Objects
{
    public class Zombie : Player
    {
        public float Speed = 1;
        
        public override void Update(GameTime gameTime)
        {
            SendInputNoTransform(Forward.XZ() * Speed);
            base.Update(gameTime);
        }
    }
}
