/*
 * Sets the bar's X scale each Update to value × Length ÷ texture width, so the scaled texture is
 * value × Length wide. A value of 0.5 with Length 200 and a 50-pixel texture gives scale 2, or 100
 * pixels.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Portal_2D.States.GUI
{
    public class GUIBar : GUIElement
    {
        [XmlAttribute("attribute")]
        public string Attribute;

        [XmlAttribute("length")]
        public float Length;

        public override void Update(GameTime gameTime)
        {
            float crntValue = GameInterface.GetValue(Attribute);
            Scale.X = crntValue * Length / Texture.Width;

            base.Update(gameTime);
        }
    }
}
