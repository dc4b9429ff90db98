/*
 * Clamps the value of a child expression, read from XML, into the range given by the min and max
 * attributes.
 */
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace Portal_2D.States.GUI.Expressions
{
    public class EClamp : Expression
    {
        [XmlElement("expression")]
        public Expression Expression;
        [XmlAttribute("min")]
        public float Min;
        [XmlAttribute("max")]
        public float Max;

        public override float Calculate(GameInterface gameInterface)
        {
            float val = Expression.Calculate(gameInterface);
            if (val < Min) val = Min;
            // If Min exceeds Max, this second check wins and the result is always Max.
            if (val > Max) val = Max;
            return val;
        }
    }
}
