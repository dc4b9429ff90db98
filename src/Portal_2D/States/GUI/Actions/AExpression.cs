using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace Portal_2D.States.GUI.Actions
{
    /// <summary>
    /// Xml template: [action="attribute" attribute={Action Attribute} expression={Expression Xml Tag}]
    /// </summary>
    public class AExpression : Action
    {
        /// <summary>
        /// Both properties below read and write through this target, so it must exist before XML
        /// deserialization sets them.
        /// </summary>
        private Targets.AttributeTarget attributeTarget;

        /// <summary>
        /// Get/Set the Expression used to determine the value of the Target Attribute.
        /// </summary>
        [XmlElement("expression")]
        public Expressions.Expression Expression
        {
            get { return attributeTarget.Expression; }
            set { attributeTarget.Expression = value; }
        }

        /// <summary>
        /// Get/Set the Attribute of the Targets this AExpression affects.
        /// </summary>
        [XmlAttribute("attribute")]
        public String Attribute
        {
            get { return attributeTarget.Attribute; }
            set { attributeTarget.Attribute = value; }
        }

        public override void Fire(GameInterface gameInterface)
        {
            // Each firing re-evaluates the target against the current interface.
            attributeTarget.Update(gameInterface);
        }
    }
}
