/*
 * Immediate-mode drawing helpers for simple menu controls, plus a few shared settings. Sliders,
 * labels and outlined buttons each open and close their own sprite batch through Renderer.
 * GetValueAt reverses the slider mapping, so a touch coordinate turns back into a value.
 * MirrorMatrix turns the global MirrorMode into a scale matrix.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Portal_2D
{
    public static class GUIElements
    {
        public enum MirrorModeE { None, MirrorX, MirrorY, MirrorZ };

        public static MirrorModeE MirrorMode = MirrorModeE.None;

        /// <summary>
        /// Negates exactly one axis for the chosen mode; None or any other value gives Identity.
        /// </summary>
        public static Matrix MirrorMatrix
        {
            get
            {
                switch (MirrorMode)
                {
                    case MirrorModeE.MirrorX:
                        return Matrix.CreateScale(-1, 1, 1);

                    case MirrorModeE.MirrorY:
                        return Matrix.CreateScale(1, -1, 1);

                    case MirrorModeE.MirrorZ:
                        return Matrix.CreateScale(1, 1, -1);

                    default:
                        return Matrix.Identity;
                }
            }
        }

        /// <summary>
        /// The slider is horizontal when the rect is wider than tall and vertical otherwise. The
        /// knob runs from max at the left or top edge to min at the right or bottom. Example: X
        /// 100, width 200, range 0 to 10 and v 2.5 give a fraction of 0.25 and a knob at x = 100 +
        /// 200 * 0.75 = 250.
        /// </summary>
        public static void DrawSlider(Rectangle rect, float v, float min, float max)
        {
            Texture2D texture = Game1.Game.Content.Load<Texture2D>("Icons/circleFilled");

            Vector2 loc = Vector2.Zero;

            if (rect.Width > rect.Height)
            {
                loc = new Vector2(rect.X + rect.Width * (1 - (v - min) / (max - min)), rect.Center.Y);
            }
            else
            {
                loc = new Vector2(rect.Center.X, rect.Y + rect.Height * (1 - (v - min) / (max - min)));
            }
            
            SpriteBatch batch = Renderer.BeginSpriteBatch();
            batch.Draw(Renderer.WhiteTexture, rect, Color.Gray);
            batch.Draw(texture, loc, null, Color.White, 0, new Vector2(texture.Width / 2, texture.Height / 2), 1, SpriteEffects.None, 0);
            Renderer.EndSpriteBatch();
        }

        public static float BrushSize = 4;
        public static float BrushOpacity = 0.5f;
        public static bool BrushSubractive = false;

        /// <summary>
        /// Inverse of DrawSlider's mapping, where m is the coordinate along the slider's long axis.
        /// Example: the same rect with m 250 gives 0.75, then (1 - 0.75) * 10 = 2.5. Points past
        /// either end clamp to min or max.
        /// </summary>
        public static float GetValueAt(Rectangle rect, float m, float min, float max)
        {
            float perc = 0;

            if (rect.Width > rect.Height)
            {
                perc = (m - rect.X) / rect.Width;
            }
            else
            {
                perc = (m - rect.Y) / rect.Height;
            }

            perc = (1 - perc) * (max - min) + min;
            
            return MathHelper.Clamp(perc, min, max);
        }

        /// <summary>
        /// In a tall rect the label is rotated a quarter turn to read upward, and the rect moves
        /// right by half the text height. In a wide rect the label sits across the top, 3 pixels
        /// in, and the rect moves down by 0.9 of the text height. Only X or Y changes, so the
        /// caller's rect shifts rather than shrinks.
        /// </summary>
        public static void DrawLabelFor(ref Rectangle sizeRect, string name)
        {
            SpriteBatch batch = Renderer.BeginSpriteBatch();
            SpriteFont labelFont = Game1.Game.Content.Load<SpriteFont>("Fonts/Normal");
            Vector2 size = labelFont.MeasureString(name);

            if (sizeRect.Height > sizeRect.Width)
            {
                batch.DrawString(labelFont, name, new Vector2(sizeRect.Right, sizeRect.Bottom), Color.White, -MathHelper.PiOver2, 
                    new Vector2(0, size.Y), 1, SpriteEffects.None, 0);
                sizeRect.X += (int)(size.Y * 0.5f);
            }
            else
            {
                batch.DrawString(labelFont, name, new Vector2(sizeRect.Left + 3, sizeRect.Top), Color.White, 0,
                    new Vector2(0, 0), 1, SpriteEffects.None, 0);
                sizeRect.Y += (int)(size.Y * 0.9f);
            }
            Renderer.EndSpriteBatch();
        }

        /// <summary>
        /// A hovered button inverts to a white fill with black border and text; otherwise only a
        /// white border and text are drawn. Side bars skip the top and bottom 2 pixels so they
        /// don't overlap the horizontal bars.
        /// </summary>
        public static void DrawButton(Rectangle rect, string name, bool over)
        {
            Color color = over ? Color.Black : Color.White;

            SpriteBatch spriteBatch = Renderer.BeginSpriteBatch();
            if (over)
                spriteBatch.Draw(Renderer.WhiteTexture, rect, Color.White);

            spriteBatch.Draw(Renderer.WhiteTexture, new Rectangle(rect.X, rect.Top, rect.Width, 2), color);
            spriteBatch.Draw(Renderer.WhiteTexture, new Rectangle(rect.X, rect.Bottom - 2, rect.Width, 2), color);
            spriteBatch.Draw(Renderer.WhiteTexture, new Rectangle(rect.Left, rect.Y + 2, 2, rect.Height - 4), color);
            spriteBatch.Draw(Renderer.WhiteTexture, new Rectangle(rect.Right - 2, rect.Y + 2, 2, rect.Height - 4), color);

            SpriteFont font = Game1.Game.Content.Load<SpriteFont>("Fonts/Normal");
            Vector2 size = font.MeasureString(name);
            spriteBatch.DrawString(font, name, new Vector2(rect.Center.X - size.X / 2, rect.Center.Y - size.Y / 2), color);

            Renderer.EndSpriteBatch();
        }
    }
}
