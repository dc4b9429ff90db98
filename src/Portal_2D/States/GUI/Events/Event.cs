/*
 * Defines a GUI event whose XML "action" elements fire in list order.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

using Portal_2D.States.GUI.Actions;

namespace Portal_2D.States.GUI.Events
{
	public class Event
	{
		[XmlElement("action")]
		public List<Action> Actions;
		public void Fire(GameInterface gameInterface)
		{
			for (int i = 0; i < Actions.Count; i++) {
				Actions[i].Fire(gameInterface);
			}
		}
	}
}
