/*
 * Defines a GUI element laid out in a fixed 800x480 space and drawn scaled to the real viewport,
 * with its settings read from XML through the string xml_ properties. Load attaches the
 * GameInterface that supplies attribute values and initializes the component. Update lets each
 * attribute target act on this element, and Draw stretches a texture, or a tinted white texture,
 * over the element's box. TopLeft, Size and ScreenScale drive layout, tap scoring and the
 * conversions between layout and screen space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Portal_2D.States.GUI.Targets;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Input;
using Portal_2D.States.GUI.Events;
using Microsoft.Xna.Framework.Input.Touch;

namespace Portal_2D.States.GUI
{
    [XmlInclude(typeof(GUIRotate))]
    [XmlInclude(typeof(GUIBar))]
    [XmlInclude(typeof(GUIString))]
    public class GUIElement : DrawableGameComponent
    {
        [XmlIgnore]   public Texture2D Texture;
        [XmlIgnore] public Vector2 Position;
        /// <summary>
        /// Negative components mean no explicit size; both must be non-negative for the stored size
        /// to be used instead of GetDesiredSize.
        /// </summary>
        private Vector2 size = new Vector2(-1, -1);
        [XmlIgnore] public Vector2 Size
        {
            get {
                if (size.X >= 0 && size.Y >= 0) return size;
                else return GetDesiredSize();
            }
            set { size = value; }
        }
        public Vector2 TopLeft
        {
            get
            {
                Vector2 topLeft = Position;
                // A negative position anchors to the right or bottom edge: Position.X = -10 with
                // width 100 gives 800 - 100 - 10 = 690.
                if (Position.X < 0) topLeft.X += 800 - Size.X;
                if (Position.Y < 0) topLeft.Y += 480 - Size.Y;
                return topLeft;
            }
        }
        [XmlIgnore]   public Vector2 Scale = Vector2.One;
        [XmlIgnore]   public Color Diffuse = Color.White;
        [XmlIgnore]   public GameInterface GameInterface;

        [XmlAttribute("name")]   public string Name;
        [XmlElement("target")]   public List<AttributeTarget> AttributeTargets;
        [XmlElement("onpress")]   public Event OnClick;
        [XmlElement("onrelease")]   public Event OnRelease;
        [XmlElement("onhold")]   public Event OnHold;
        [XmlElement("gesture")]   public List<Gesture> Gestures;

        public GUIElement()
            : base(Portal_2D.Game1.Game)
        {
        }

        public virtual void Load(GameInterface gameInterface)
        {
            this.GameInterface = gameInterface;
            Initialize();
        }

        protected virtual Vector2 GetDesiredSize()
        {
            // With no texture the element falls back to one unit square.
            if (Texture != null) return new Vector2(Texture.Width, Texture.Height) * Scale;
            else return Vector2.One;
        }

        public float GetDistanceFromElement(Vector2 point)
        {
            Vector2 minBounds = TopLeft;
            Vector2 maxBounds = minBounds + Size;
            Vector2 position = point;
            // Sums the gap outside the box on each axis and is zero inside: a point 10 left of the
            // box and 20 above it gives 30.
            float result =
                System.Math.Max(System.Math.Max(minBounds.X - position.X, position.X - maxBounds.X), 0)
                + System.Math.Max(System.Math.Max(minBounds.Y - position.Y, position.Y - maxBounds.Y), 0);
            return result;
        }

        public float ScoreTap(Performance performance)
        {
            // Only single-touch performances score: a touch inside gets 10, one 10 units away gets
            // 0, and farther ones go negative.
            if (performance.TouchCount != 1) return 0;
            return 10 - GetDistanceFromElement(performance.Touches[0].Position);
        }

        public Vector2 GetNormalizedPoint(Vector2 point)
        {
            // Inside the box this gives 0 to 1 on each axis, measured from the top left.
            point -= TopLeft;
            point /= Size;
            return point;
        }

        [XmlIgnore]   public Rectangle BoundingRectangle
        {
            get
            {
                Vector2 minBounds = TopLeft;
                Vector2 maxBounds = minBounds + Size;
                Point minPnt = minBounds.ToPoint(), maxPnt = maxBounds.ToPoint();
                return new Rectangle(minPnt.X, minPnt.Y, maxPnt.X - minPnt.X, maxPnt.Y - minPnt.Y);
            }
            set
            {
                // Goes through the Size setter, so a non-negative width and height become an
                // explicit size.
                Position = new Vector2(value.X, value.Y);
                Size = new Vector2(value.Width, value.Height);
            }
        }
        [XmlIgnore]   public Vector2 ScreenScale
        {
            get
            {
                Viewport viewport = Microsoft.Xna.Framework.Renderer.Viewport;
                // Ratio of the viewport to the layout size, e.g. a 1600x960 viewport gives (2, 2).
                return new Vector2(
                    viewport.Width / 800.0f,
                    viewport.Height / 480.0f);
            }
        }
        public Rectangle ScaleRect(Rectangle rect)
        {
            // Corners are scaled and rounded separately and the size is taken from them, so
            // rectangles that share an edge still share it after scaling.
            Point min = new Point((int)System.Math.Round(rect.X * ScreenScale.X), (int)System.Math.Round(rect.Y * ScreenScale.Y));
            Point max = new Point((int)System.Math.Round(rect.Right * ScreenScale.X), (int)System.Math.Round(rect.Bottom * ScreenScale.Y));
            return new Rectangle(min.X, min.Y, max.X - min.X, max.Y - min.Y);
        }
        /// <summary>
        /// Unscales and then subtracts TopLeft, without rounding.
        /// </summary>
        public Vector2 WorldToLocal(Vector2 pnt) { return pnt / ScreenScale - TopLeft; }
        public Rectangle LocalToWorld(Rectangle rect)
        {
            Vector2 pos = TopLeft;
            // Offsets by TopLeft before scaling and rounds the corners the same way as ScaleRect.
            Point min = new Point((int)System.Math.Round((rect.X + pos.X) * ScreenScale.X), (int)System.Math.Round((rect.Y + pos.Y) * ScreenScale.Y));
            Point max = new Point((int)System.Math.Round((rect.Right + pos.X) * ScreenScale.X), (int)System.Math.Round((rect.Bottom + pos.Y) * ScreenScale.Y));
            return new Rectangle(min.X, min.Y, max.X - min.X, max.Y - min.Y);
        }

        public override void Update(GameTime gameTime)
        {            
            if (AttributeTargets != null)
            {
                for (int i = 0; i < AttributeTargets.Count; i++)
                {
                    AttributeTarget target = AttributeTargets[i];
                    // Each target receives this element as its source right before it updates.
                    target.SetSource(this);
                    AttributeTargets[i].Update(GameInterface);
                }
            }
            base.Update(gameTime);
        }
        public override void Draw(GameTime gameTime)
        {
            // An untextured element with a white tint draws nothing; an untextured tinted one
            // fills its box with the white texture.
            if (Texture != null || Diffuse != Color.White)
            {
                SpriteBatch spriteBatch = Renderer.BeginSpriteBatch();
                Texture2D drawing = Texture == null ? Renderer.WhiteTexture : Texture;
                Vector2 texSize = new Vector2(drawing.Width, drawing.Height);
                // This scale stretches the texture to Size in screen pixels.
                spriteBatch.Draw(drawing, TopLeft * ScreenScale, null, Diffuse, 0, Vector2.Zero, (Size * ScreenScale) / texSize, SpriteEffects.None, 0);
                Renderer.EndSpriteBatch();
            }

            base.Draw(gameTime);
        }

        /// <summary>
        /// Before Load these return an empty string and 0.
        /// </summary>
        public string GetAttribute(string name) { if (GameInterface == null) return ""; return GameInterface.GetAttribute(name); }
        public float GetValue(string name) { if (GameInterface == null) return 0; return GameInterface.GetValue(name); }

        /* EXTRAS */
        [XmlAttribute("texture")]
        public string xml_Texture { get { return ""; } set { Texture = this.Game.Content.Load<Texture2D>(value); } }
        [XmlAttribute("position")]
        public string xml_Position
        {
            get { return Vector3Extension.ToString(new Vector3(Position.X, Position.Y, 0)); }
            // The value is parsed as a three-component vector and Z is dropped; scale and size
            // work the same way.
            set { Vector3 parsed = Vector3Extension.Parse(value); Position.X = parsed.X; Position.Y = parsed.Y; }
        }
        [XmlAttribute("scale")]
        public string xml_Scale
        {
            get { return Vector3Extension.ToString(new Vector3(Scale.X, Scale.Y, 0)); }
            set { Vector3 parsed = Vector3Extension.Parse(value); Scale.X = parsed.X; Scale.Y = parsed.Y; }
        }
        [XmlAttribute("size")]
        public string xml_Size
        {
            // Reports the effective size, including the desired size when none was set, while the
            // setter writes the stored size directly.
            get { return Vector3Extension.ToString(new Vector3(Size.X, Size.Y, 0)); }
            set { Vector3 parsed = Vector3Extension.Parse(value); size.X = parsed.X; size.Y = parsed.Y; }
        }
        [XmlAttribute("diffuse")]
        public string xml_Diffuse { get { return ColorExtension.ToString(Diffuse); } set { Diffuse = ColorExtension.Parse(value); } }
    }
}
