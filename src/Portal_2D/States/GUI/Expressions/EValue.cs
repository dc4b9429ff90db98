/*
 * Expression that reads a named value from the game interface and, when Negate is set, flips its
 * sign; both settings come from XML attributes.
 */
using Microsoft.Xna.Framework;
using System.Xml.Serialization;

namespace Portal_2D.States.GUI.Expressions
{
	public class EValue : Expression
	{
		[XmlAttribute("attribute")]
		public string Attribute;

		[XmlAttribute("negate")]
		public bool Negate;

		public override float Calculate(GameInterface gameInterface)
		{
			return gameInterface.GetValue(Attribute) * (Negate ? -1.0f : 1.0f);
		}
	}
}
