/*
 * Base GUI action whose Fire does nothing. The XmlInclude list names the subtypes that
 * XmlSerializer accepts wherever an Action is declared.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;

namespace Portal_2D.States.GUI.Actions
{
    [XmlInclude(typeof(APushPage))]
    [XmlInclude(typeof(AExpression))]
    [XmlInclude(typeof(AInvoke))]
    [XmlInclude(typeof(APopPage))]
    public class Action
    {
        public virtual void Fire(GameInterface gameInterface)
        {
        }
    }
}
