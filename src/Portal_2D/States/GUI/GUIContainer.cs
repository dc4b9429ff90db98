/*
 * Game component deserialized from a gui XML root that holds GUI elements, a camera provider,
 * gestures, key listeners and activation actions. Load passes the game interface to each element
 * so it can preload. Update then updates the enabled elements, and Draw draws those that are both
 * visible and enabled. Both run in list order before the base component's step. GetObject looks an
 * element up by name.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Portal_2D.Cameras;
using Portal_2D.States.GUI.Actions;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Graphics;

namespace Portal_2D.States.GUI
{
	/// <summary>
	/// A game component which represents an X-Gui XML file.
	/// </summary>
	[XmlRoot("gui")]
	public class GUIContainer : DrawableGameComponent
	{
		[XmlElement("element")]
		public List<GUIElement> Elements;

		[XmlElement("cameraprovider")]
		public Camera CameraProvider;

		[XmlElement("gesture")]
		public List<Gesture> Gestures;

		/// <summary>
		/// Only KeyListeners starts as an empty list here; Load, Update, Draw and GetObject all
		/// index Elements, so it must be set before any of them runs.
		/// </summary>
		[XmlElement("keylistener")]
		public List<KeyListener> KeyListeners = new List<KeyListener>();

		[XmlElement("onactivate")]
		public List<Action> OnActivate;

		[XmlElement("ondeactivate")]
		public List<Action> OnDeactivate;

		public GUIContainer()
			: base(Game1.Game)
		{
			
		}

		/// <summary>
		/// This is called when the game should load all its graphics to take advantage of preloading textures
		/// </summary>
		public void Load(GameInterface gameInterface)
		{
			for (int i = 0; i < Elements.Count; i++)
				Elements[i].Load(gameInterface);
		}

		public override void Update(GameTime gameTime)
		{
			// Disabled elements are skipped by both Update and Draw, while invisible but enabled
			// ones still update.
			for (int i = 0; i < Elements.Count; i++)
				if (Elements[i].Enabled)
					Elements[i].Update(gameTime);
			base.Update(gameTime);
		}

		public override void Draw(GameTime gameTime)
		{
			for (int i = 0; i < Elements.Count; i++)
				if (Elements[i].Visible && Elements[i].Enabled)
					Elements[i].Draw(gameTime);
			base.Draw(gameTime);
		}

		public object GetObject(string str)
		{
			// Linear search: with duplicate names the first in list order wins, and no match
			// returns null.
			for (int i = 0; i < Elements.Count; i++)
				if (Elements[i].Name == str)
					return Elements[i];

			return null;
		}
	}
}
