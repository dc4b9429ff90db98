/*
 * A GUI action that looks up the method named by its target attribute on the game interface and
 * calls it. Nothing happens if no method is found or if its expected parameters come back null.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using System.Reflection;

namespace Portal_2D.States.GUI.Actions
{
    public class AInvoke : Action
    {
        [XmlAttribute("target")]
        public string Target { get; set; }
        
        public override void Fire(GameInterface gameInterface)
        {
            MethodBinding? method = gameInterface.GetMethod(Target);
            if (method.HasValue)
            {
                ParameterInfo[] expectedParams = method.Value.GetExpectedParams();
                if (expectedParams != null)
                {
                    object[] parameters = null;
                    // Only a method taking a single Vector2 receives an argument: the TouchPoint
                    // property, or Vector2.Zero if that property has no usable value. Any other
                    // signature is invoked with null parameters.
                    if (expectedParams.Length == 1 && expectedParams[0].ParameterType == typeof(Vector2))
                    {
                        parameters = new object[] { gameInterface.GetProperty("TouchPoint").Value.GetValueAs<Vector2>(Vector2.Zero) };
                    }
                    method.Value.Invoke(parameters);
                }                
            }
        }
    }
}
