/*
 * Draws one piece of GUI text built from settings read from XML: a prefix, an optional attribute
 * value fetched through the base element and optionally passed through a format string, then a
 * postfix. The size is measured from the same text, so layout matches what is drawn.
 */
using System;

using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System.Xml.Serialization;

namespace Portal_2D.States.GUI
{
    public class GUIString : GUIElement
    {
        SpriteFont font;
        SpriteFont Font
        {
            get
            {
                // Loaded on first use, so the font is requested only once drawing or measuring
                // needs it.
                if (font == null)
                    font = Game.Content.Load<SpriteFont>("Fonts\\Normal");
                return font;
            }
        }

        [XmlAttribute("attribute")]
        public string Attribute;
        [XmlIgnore]
        public string Text
        {
            get
            {
                string result = Prefix;
                if (Attribute != null)
                {
                    // With no format, GetAttribute supplies the text. With a format, GetValue's
                    // result fills its {0} placeholder.
                    if(string.IsNullOrEmpty(Format))
                        result += GetAttribute(Attribute);
                    else
                        result += string.Format(Format, GetValue(Attribute));
                }

                if (Postfix != null)
                    result += Postfix;

                return result;
            }
        }
        [XmlAttribute("postfix")]
        public string Postfix;
        [XmlAttribute("prefix")]
        public string Prefix = "";
        [XmlAttribute("format")]
        public string Format;

        public override void Load(GameInterface gameInterface)
        {
            // XML attributes carry line breaks as a backslash followed by n. They become real
            // newlines here, before any measuring.
            if (Prefix != null)
                Prefix = Prefix.Replace("\\n", "\n");
            if (Postfix != null)
                Postfix = Postfix.Replace("\\n", "\n");

            base.Load(gameInterface);
        }

        protected override Microsoft.Xna.Framework.Vector2 GetDesiredSize()
        {
            if (Font != null)
                return Font.MeasureString(Text) * Scale;

            return base.GetDesiredSize();
        }

        public override void Draw(GameTime gameTime)
        {
            SpriteBatch spriteBatch = Renderer.BeginSpriteBatch();

            // TopLeft and Scale are in unscaled layout units, and both are multiplied by
            // ScreenScale only when drawing.
            spriteBatch.DrawString(Font, Text, TopLeft * ScreenScale, Diffuse, 0f, Vector2.Zero, Scale * ScreenScale, SpriteEffects.None, 0f);

            Renderer.EndSpriteBatch();
        }
    }
}
