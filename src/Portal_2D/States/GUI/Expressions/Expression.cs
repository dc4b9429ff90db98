/*
 * Base of an XML-serialized expression tree evaluated against a GameInterface. XmlInclude lets
 * XmlSerializer handle the listed subclasses wherever an Expression is declared, and the base node
 * yields 0.
 */
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace Portal_2D.States.GUI.Expressions
{
    [XmlInclude(typeof(EAttribute))]
    [XmlInclude(typeof(EClamp))]
    [XmlInclude(typeof(EAdd))]
    [XmlInclude(typeof(EValue))]
    [XmlInclude(typeof(EMultiply))]
    [XmlInclude(typeof(EComparison))]
    public class Expression
    {
        public virtual float Calculate(GameInterface gameInterface) { return 0; }
    }
}
