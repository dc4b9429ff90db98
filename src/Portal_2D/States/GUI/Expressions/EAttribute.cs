/*
 * Compares a game attribute's string, read through GetAttribute, with Value. It gives 1 on an
 * exact, case-sensitive match and 0 otherwise, so it works as a boolean expression.
 */
using System;
using Microsoft.Xna.Framework;
using System.Xml.Serialization;

namespace Portal_2D.States.GUI.Expressions
{
    public class EAttribute : Expression
    {
        public EAttribute()
        {
        }

        [XmlAttribute("attribute")]
        public string Attribute;

        [XmlAttribute("value")]
        public string Value;

        public override float Calculate(GameInterface gameInterface)
        {
            if (gameInterface.GetAttribute(Attribute) != Value)
            {
                return 0;
            }

            return 1;
        }
    }
}
