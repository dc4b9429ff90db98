/*
 * Draws a GUI element's texture spun about its own centre, turning the angle each update by
 * RotateSpeed times the elapsed seconds; both values can be set from XML attributes.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;

namespace Portal_2D.States.GUI
{
    public class GUIRotate : GUIElement
    {
        [XmlAttribute("rotatespeed")]
        public float RotateSpeed;

        [XmlAttribute("rotation")]
        public float Rotation;

        public override void Update(GameTime gameTime)
        {
            float elapsedTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
            // Rotation is passed to SpriteBatch.Draw, which takes radians, so RotateSpeed is
            // radians per second and the angle grows without wrapping.
            Rotation += RotateSpeed * elapsedTime;

            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            var spriteBatch = Renderer.BeginSpriteBatch();
            // With the origin at the texture's centre, SpriteBatch places that centre, not the
            // corner, at TopLeft * ScreenScale.
            spriteBatch.Draw(Texture, TopLeft * ScreenScale, null, Diffuse, Rotation, new Vector2(Texture.Width / 2, Texture.Height / 2), Scale * ScreenScale, SpriteEffects.None, 0f);
            Renderer.EndSpriteBatch();
        }
    }
}
