/*
 * Binds a GUI expression to a named attribute. Each Update evaluates the expression and writes the
 * float through the property the game interface finds by that name.
 */
using System;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Portal_2D.States.GUI.Expressions;

namespace Portal_2D.States.GUI.Targets
{
    public struct AttributeTarget
    {
        [XmlAttribute("attribute")]
        public string Attribute;
        [XmlElement("expression")]
        public Expression Expression;

        private object source;
        private PropertyInfo property;
        public void SetSource(object obj)
        {
            source = obj;
            // Looks up a public property with that name on the source's runtime type. Being a
            // struct, this changes only the variable it is called on.
            property = source.GetType().GetProperty(Attribute);
        }
        public void Update(GameInterface gameInterface)
        {
            if (Expression == null)
                return;

            float value = Expression.Calculate(gameInterface);

            var prop = gameInterface.GetProperty(Attribute);
            if (prop != null)
                prop.Value.SetValue(value);
        }
    }
}
