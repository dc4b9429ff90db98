/*
 * Base camera component tied to Game1.Game that yields the identity view unless a subclass such as
 * CamWorld overrides it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;

namespace Portal_2D.Cameras
{
    [XmlInclude(typeof(CamWorld))]
    public class Camera : GameComponent
    {
        public Camera()
            : base(Game1.Game)
        {
        }

        public virtual Matrix GetDesiredCamera() { return Matrix.Identity; }
    }
}
