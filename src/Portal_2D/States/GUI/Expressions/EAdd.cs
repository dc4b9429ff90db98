/*
 * Adds up a sum expression read from XML: a constant, an optional named game value and each nested
 * child expression, then optionally flips the sign.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Portal_2D.States.GUI.Expressions
{
    public class EAdd : Expression
    {
        [XmlElement("expression")]
        public List<Expression> Expressions;

        [XmlAttribute("attribute")]
        public string Attribute;

        [XmlAttribute("constant")]
        public float Constant;

        [XmlAttribute("negate")]
        public bool Negate;

        public override float Calculate(Microsoft.Xna.Framework.GameInterface gameInterface)
        {
            float total = Constant;

            // A null or empty attribute name skips the game-value lookup.
            if (!string.IsNullOrEmpty(Attribute))
                total += gameInterface.GetValue(Attribute);

            for (int n = 0; n < Expressions.Count; n++)
                total += Expressions[n].Calculate(gameInterface);

            // Negation happens after summing, so constant 2 with children 3 and 1 gives -6.
            if (Negate)
                total *= -1;

            return total;
        }
    }
}
