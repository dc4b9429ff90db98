/*
 * Level-select state built around a GUI_LevelSwipey carousel, with a fixed overhead CamWorld
 * camera. LoadContent, reached from the base constructor, creates both objects before either
 * constructor body runs. Without a level provider, the unlocked limit and resume position come
 * from isolated storage. With a provider, the swipey is invalidated so that it reloads. Each frame
 * draws the carousel, then the clamped centre level's name and author, then the optional OnGUI
 * callback. Activate and Deactivate register and withdraw the carousel's gestures, and Deactivate
 * also disposes the carousel.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Microsoft.Xna.Framework.Design;


using System.IO.IsolatedStorage;

using Portal_2D.Cameras;

namespace Portal_2D.States
{
	public class SLevelSelect : State
	{
		/// <summary>
		/// Assigning the same provider again returns early and skips Invalidate.
		/// </summary>
		public Func<int, System.Xml.Linq.XElement> LevelProvider { get { return swipey.LevelProvider; } set { if (swipey.LevelProvider == value) return; swipey.LevelProvider = value; swipey.Invalidate(); } }

		Portal_2D.States.GUI.GUI_LevelSwipey swipey;

		CamWorld camera;

		public SLevelSelect()
			: base(Renderer.Game)
		{
			// State's constructor has run LoadContent, so swipey exists here.
			if (this.LevelProvider == null)
			{
				try
				{
					// A missing or unreadable "UnlockedLevel" setting falls back to one unlocked
					// level.
					swipey.maxUnlocked = (int)IsolatedStorageSettings.ApplicationSettings["UnlockedLevel"];
				}
				catch
				{
					swipey.maxUnlocked = 1;
				}

				try
				{
					// A missing "ContinueLevel" leaves the carousel's target as it was.
					swipey.targetCarouselItem = (int)IsolatedStorageSettings.ApplicationSettings["ContinueLevel"];
				}
				catch
				{
				}

				// Trial mode caps unlocked levels at 7, even when storage holds a higher value.
				if (Guide.IsTrialMode && swipey.maxUnlocked > 7)
					swipey.maxUnlocked = 7;
				// CurrentLevel is only raised, never lowered, to two below the resume level. For
				// example, resume level 9 lifts a current level of 3 to 7.
				if (swipey.CurrentLevel < swipey.targetCarouselItem - 2)
					swipey.CurrentLevel = swipey.targetCarouselItem - 2;
			}
		}

		public SLevelSelect(Func<int, System.Xml.Linq.XElement> levProvider)
			: base(Renderer.Game)
		{
			this.LevelProvider = levProvider;
		}

		protected override void LoadContent()
		{
			camera = new CamWorld()
			{
				Translation = new Vector3(0, 12, 3),
				Forward = new Vector3(0, -1, -0.2f),
				Up = Vector3.Up
			};
			swipey = new Portal_2D.States.GUI.GUI_LevelSwipey();

			base.LoadContent();
		}

		public Action<int> OnSelect { get { return swipey.OnSelect; } set { swipey.OnSelect = value; } }

		public override Camera Camera { get { return camera; } }

		public override void Update(GameTime gameTime)
		{
			swipey.Update(gameTime);

			base.Update(gameTime);
		}

		public Action<GameTime> OnGUI;
		public override void Draw(GameTime gameTime)
		{
			swipey.Draw(gameTime);

			// The label level is clamped to 1..MaxLevel, so the caption shows a real level even
			// when the carousel is scrolled past either end.
			int level = swipey.CentreLevel;
			if (level < 1)
				level = 1;
			if (level > swipey.MaxLevel)
				level = swipey.MaxLevel;
			var spriteBatch = Renderer.BeginSpriteBatch();
			SpriteFont normalFont = Game.Content.Load<SpriteFont>("Fonts/Normal");
			SpriteFont smallFont = Game.Content.Load<SpriteFont>("Fonts/Small");
			string name = "Level " + level;
			string author = null;

			if (LevelProvider != null)
			{
				try
				{
					// The "Level N" default stays whenever the provider's element cannot be read.
					name = LevelProvider(level).ElementOrAttribute("name");
				}
				catch { }
				try
				{
					// The author is resolved from a numeric id through the online level directory.
					// Any failure leaves author null, and then no author line is drawn.
					author = Online.LevelDirectory.GetAuthor(int.Parse(LevelProvider(level).ElementOrAttribute("author"))).Name;
				}
				catch
				{ }
			}

			if (author != null)
				spriteBatch.DrawString(smallFont, author, new Vector2(Renderer.Width / 2 - smallFont.MeasureString(author).X / 2, Renderer.Height - normalFont.LineSpacing - 35), Color.Gray);
			if (name != null)
				spriteBatch.DrawString(normalFont, name, new Vector2(Renderer.Width / 2 - normalFont.MeasureString(name).X / 2, Renderer.Height - normalFont.LineSpacing - 20), Color.White);
			Renderer.EndSpriteBatch();

			if (OnGUI != null)
				OnGUI(gameTime);
			base.Draw(gameTime);
		}

		public override void Activate(NavigationDirection direction)
		{
			this.AddGestures(swipey.Gestures);

			base.Activate(direction);
		}

		public override void Deactivate(NavigationDirection direction)
		{
			RemoveGestures(swipey.Gestures);

			// The carousel is disposed on every deactivation, not only on removal of the state.
			swipey.Dispose();

			base.Deactivate(direction);
		}
	}
}
