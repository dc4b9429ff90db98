/*
 * A movable object drawn as the "Block" model, with FallModifier() applied before DrawTransform;
 * updating is left entirely to MoveableObject.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Portal_2D.Objects
{
    public class Block : MoveableObject
    {
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
        }
        public override void Draw(GameTime gameTime)
        {
			Renderer.DrawModel(base.Game.Content.Load<Model>("Block"), this.FallModifier() * DrawTransform);
			base.Draw(gameTime);
        }
    }
}
