/*
 * Binds one key to events for its press, release and hold, read from XML as a key attribute and
 * onpress, onrelease and onhold elements.
 */
using Microsoft.Xna.Framework.Input;
using System.Xml.Serialization;
using Portal_2D.States.GUI.Events;
using Portal_2D.States.GUI.Actions;

namespace Portal_2D.States.GUI
{
    public class KeyListener
    {
        [XmlAttribute("key")]
        public Keys Key;

        [XmlElement("onpress")]
        public Event OnPress;
        [XmlElement("onrelease")]
        public Event OnRelease;
        [XmlElement("onhold")]
        public Event OnHold;
    }
}
