/*
 * Compares a numeric game value from GetValue with Value using the chosen operator and returns 1
 * or 0. Unknown attributes read as 0, so Less with Value 5 is true for them.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace Portal_2D.States.GUI.Expressions
{
    public class EComparison : Expression
    {
        [XmlAttribute("attribute")]
        public string Attribute;

        [XmlAttribute("value")]
        public float Value;

        [XmlAttribute("function")]
        public FunctionType Function;

        /// <summary>
        /// Read from the function attribute by member name, e.g. function="GEqual".
        /// </summary>
        public enum FunctionType { Equal, Less, Greater, LEqual, GEqual };

        public override float Calculate(GameInterface gameInterface)
        {
            float crntValue = gameInterface.GetValue(Attribute);

            switch (Function)
            {
                case FunctionType.Equal:
                    return crntValue == Value ? 1 : 0;
                case FunctionType.Less:
                    return crntValue < Value ? 1 : 0;
                case FunctionType.Greater:
                    return crntValue > Value ? 1 : 0;
                case FunctionType.LEqual:
                    return crntValue <= Value ? 1 : 0;
                case FunctionType.GEqual:
                    return crntValue >= Value ? 1 : 0;
                default:
                    // An enum value outside the five named ones, such as one cast from a number,
                    // gives 0.
                    return 0;
            }
        }
    }
}
