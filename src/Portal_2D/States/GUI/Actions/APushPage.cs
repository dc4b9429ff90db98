/*
 * Pushes a new State that loads the XML named by State when it is non-empty, and registers the
 * firing interface as one of its sources.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Action = Portal_2D.States.GUI.Actions.Action;

namespace Portal_2D.States.GUI.Actions;

public class APushPage : Action
{
	[XmlAttribute("state")]
	public string State;

	public override void Fire(GameInterface gameInterface)
	{
		State state = new State(gameInterface.Game);
		if (!string.IsNullOrEmpty(State))
		{
			state.LoadFromXml(State);
		}
		state.GameInterface.Sources.Add(gameInterface);
		StateManager.PushState(state);
	}
}
