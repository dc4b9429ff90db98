/*
 * Draws a translucent tab strip that slides from the right edge toward the left as ExpandLerp goes
 * from 0 to 1, and claims touches on it through a gesture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Portal_2D.States.GUI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Portal_2D.States.GUI
{
    public class GUI_DockingBox : GUIElement
    {
        public float ExpandLerp;

        public Rectangle ExpandedRect { get { return new Rectangle(600, 0, 480, 200); } }
        /// <summary>
        /// The 32-wide strip eases with SmoothStep from x = 768 at ExpandLerp 0 to x = 288 at 1
        /// (800 - 32 - 480).
        /// </summary>
        public Rectangle ButtonRect { get { Rectangle rect = new Rectangle(0, 0, 32, 200); rect.X = (int)MathHelper.SmoothStep(800 - rect.Width, 800 - rect.Width - ExpandedRect.Width, ExpandLerp); return rect; } }

        public GUI_DockingBox()
        {
            if (Gestures == null) Gestures = new List<Gesture>();
            // Scores 0.5 when the first touch lies in the strip and -1 otherwise; it reads
            // Touches[0], so a performance needs at least one touch.
            Gestures.Add(new Gesture
            {
                Score = performance => { if (ButtonRect.Contains(performance.Touches[0].Position.ToPoint())) return 0.5f; return -1; }
            });
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
        }
        public override void Draw(GameTime gameTime)
        {
            SpriteBatch gSpriteBatch = Renderer.BeginSpriteBatch();
            // Draws 30% black over the strip before the base element.
            gSpriteBatch.Draw(Renderer.WhiteTexture, ButtonRect, Color.Black * 0.3f);
            Renderer.EndSpriteBatch();
            base.Draw(gameTime);
        }
    }
}
