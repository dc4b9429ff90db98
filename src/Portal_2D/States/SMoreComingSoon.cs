/*
 * A full-screen image that fades in over one second. Whichever touch gesture finishes sends the
 * state manager back to the previous state.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;
using Portal_2D.Cameras;

namespace Portal_2D.States
{
    public class SMoreComingSoon : State
    {
        /// <summary>
        /// Alpha of the image, rising from 0 to 1.
        /// </summary>
        private float visibility = 0.0f;
        
        public SMoreComingSoon() : base(Renderer.Game)
        {
            // Scores every touch at a constant 0.5, so any finished touch leads back.
            gestures.Add(new Gesture()
            {
                Score = perform => 0.5f,
                EndPerformance = performance =>
                    {
                        StateManager.SendBack();
                    }
            });
        }

        public override void Draw(GameTime gameTime)
        {
            // The fade advances in Draw: after 0.5 s the image is at half opacity, and it is
            // clamped at full opacity from 1 s onward.
            visibility += gameTime.ElapsedSeconds();
            if (visibility > 1.0f) visibility = 1.0f;

            SpriteBatch spriteBatch = Renderer.BeginSpriteBatch();
            spriteBatch.Draw(Game.Content.Load<Texture2D>("GUI/MoreComing"),
                new Rectangle(0, 0, Renderer.Width, Renderer.Height),
                Color.White * visibility);

            Renderer.EndSpriteBatch();
            base.Draw(gameTime);
        }
    }
}
