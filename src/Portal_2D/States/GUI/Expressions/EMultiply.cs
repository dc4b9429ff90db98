/*
 * Evaluates to the product of Constant, the optional named value from gameInterface, and every
 * child expression's result. With no attribute and no children it returns Constant, which defaults
 * to 1. For example, constant 2 with attribute value 3 and one child giving 4 yields 24.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Portal_2D.States.GUI.Expressions
{
	public class EMultiply : Expression
	{
		[XmlElement("expression")]
		public List<Expression> Expressions;

		[XmlAttribute("constant")]
		public float Constant = 1.0f;

		[XmlAttribute("attribute")]
		public string Attribute;

		public override float Calculate(Microsoft.Xna.Framework.GameInterface gameInterface)
		{
			float calced = Constant;
			if(!string.IsNullOrEmpty(Attribute))
				calced *= gameInterface.GetValue(Attribute);

			if (this.Expressions != null)
			{
				for (int i = 0; i < this.Expressions.Count; i++)
				{
					calced *= this.Expressions[i].Calculate(gameInterface);
				}
			}

			return calced;
		}
	}
}
