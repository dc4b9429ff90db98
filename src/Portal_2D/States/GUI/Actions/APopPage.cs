/*
 * Defines a GUI action that, when fired, returns to the previous state and ignores gameInterface.
 */
using System;
using Microsoft.Xna.Framework;

namespace Portal_2D.States.GUI.Actions
{
	public class APopPage : Action
	{
		public override void Fire(GameInterface gameInterface)
		{
			StateManager.SendBack();
		}
	}
}
