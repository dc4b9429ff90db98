/*
 * Scrollable grid of icons laid out in rows, each icon described by delegates for its name,
 * texture, source rectangle, tint, selected state and select action. A gesture added in the
 * constructor turns vertical drags into a smoothed scroll velocity and short, settled taps into a
 * select on the icon under the touch. Update moves scrollY by that velocity, damps it, and eases
 * the offset back inside its bounds once it comes to rest. Draw places the icons offset by
 * scrollY.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;

namespace Portal_2D.States.GUI
{
	public class GUI_IconGrid : GUIElement
	{
		const int IconSize = 64;
		const int IconPadding = 10;
		const int IconLabelHeight = 20;

		/// <summary>
		/// Each column's hit width is the grid width split evenly among the columns, so a tap
		/// anywhere in a column counts.
		/// </summary>
		float IconHitSizeX { get { return Size.X / IconCountX; } }
		float IconHitSizeY { get { return  IconPadding + IconSize + IconLabelHeight; } }

		/// <summary>
		/// Number of columns that fit with padding between them, at least one: e.g. a width of 300
		/// gives (300+10)/74 = 4.19, truncated to 4.
		/// </summary>
		int IconCountX { get { return (int)Math.Max((Size.X + IconPadding) / (IconPadding + IconSize), 1); } }

		public Icon[] Icons;

		/// <summary>
		/// Scroll speed in pixels per second; NaN marks the resting state, in which Update eases
		/// scrollY back into range.
		/// </summary>
		private float velocityY;
		/// <summary>
		/// Vertical content offset: 0 at the top and negative as the content scrolls up, down to
		/// -maxScrollUp.
		/// </summary>
		private float scrollY;

		public GUI_IconGrid()
		{
			if (Gestures == null)
				Gestures = new System.Collections.Generic.List<Gesture>();

			Gestures.Add(new Gesture
			{
				Score = performance =>
				{
					return ScoreTap(performance);
				},
				BeginPerformance = performance =>
				{
				},
				Perform = performance =>
				{
					if (performance.DragDistance.X / (performance.DragDistance.Y + 10) > 1)
						performance.CancelGesture();

					float speed = performance.Touches[0].Position.Y - performance.Touches[0].OldPosition.Y;

					if (Single.IsNaN(velocityY))
						velocityY = 0;

					// This frame's movement in pixels per second, assuming 60 frames per second
					// when no frame time is known. The next line moves velocityY halfway toward
					// it, e.g. 5 pixels in 1/60 s is 300, and from 100 the velocity becomes 200.
					float touchVelocity = (performance.LastFrameDeltaTime > 0 ? speed / performance.LastFrameDeltaTime : speed * 60.0f);
					velocityY = velocityY + (touchVelocity - velocityY) * 0.5f;						
				},
				EndPerformance = performance =>
				{
					// Tap to select
					if (performance.DragDistance.LengthSquared() < 16 * 16)
					{
						// A tap only selects when the scroll has settled (NaN or under 10 px/s),
						// so a tap that stops a moving list does not also pick an icon.
						if (float.IsNaN(velocityY) || Math.Abs(velocityY) < 10)
						{
							// Maps the touch into cell units by removing the grid origin and the
							// scroll offset, then dividing by the hit size.
							Vector2 tap = (performance.Touches[0].Position - TopLeft - new Vector2(0, scrollY)) / new Vector2(IconHitSizeX, IconHitSizeY);
							
							// The column is clamped to the grid but the row is not, so taps above
							// or below the icons give an id outside Icons, which the range check
							// ignores.
							int tx = (int)MathHelper.Clamp((int)Math.Floor(tap.X),0, IconCountX - 1);
							int ty = (int)Math.Floor(tap.Y);
							
							int id = tx + ty * IconCountX;

							if (id >= 0 && id < Icons.Length)
							{
								if (Icons[id].OnSelect != null)
								{
									Icons[id].OnSelect();
								}
							}
						}
					}
				},
			});
		}
		
		/// <summary>
		/// Eases from toward to in root space: the distance plus bias is raised to 1/power, reduced
		/// by 'by', then raised back with the bias removed. With power 2 and bias 0, from 100 to 0
		/// by 2 gives sqrt 100 = 10, then 8, then 64, so large gaps close fast and small ones
		/// slowly.
		/// </summary>
		float PowerEase(float from, float to, float by, float bias, float power)
		{
			float dif = from - to;
			
			float val = (float)Math.Pow(Math.Abs(dif) + bias, 1 / power);

			val = Math.Max(0, val - by);

			float pm = Math.Sign(dif);

			if (pm == 0)
				pm = -Math.Sign(by);

			return to + pm * ((float)Math.Max(0, Math.Pow(val, power) - bias));
		}

		public override void Update(GameTime gameTime)
		{
			float iconHeight = IconHitSizeY;

			int w = IconCountX;
			// Row count rounded up, e.g. 10 icons in 4 columns gives 3 rows.
			int h = (Icons.Length + w - 1) / w;

			// How far the content may scroll up: its total row height beyond the visible height,
			// or 0 when everything fits.
			float maxScrollUp = Math.Max(0, h * iconHeight - Size.Y);
			float maxScrollDown = 0;

			if (Single.IsNaN(velocityY))
			{
				if (scrollY > maxScrollDown)
					scrollY = PowerEase(scrollY, 0, gameTime.ElapsedSeconds() * 100.0f, 0, 2);

				if (scrollY < -maxScrollUp)
					scrollY = PowerEase(scrollY, -maxScrollUp, gameTime.ElapsedSeconds() * 100.0f, 0, 2);
			}
			else
			{
				// A velocity of exactly 0 switches to the resting NaN state.
				if (velocityY == 0)
					velocityY = Single.NaN;
				else
				{
					// Past the top, scrollY is stored halved; doubling before the move and halving
					// after makes the overscroll advance at half the drag rate.
					if (scrollY > maxScrollDown)
						scrollY *= 2.0f;

					scrollY += velocityY * gameTime.ElapsedSeconds();

					if (scrollY > maxScrollDown)
						scrollY /= 2.0f;

					bool isOutOfBounds = scrollY > maxScrollDown || scrollY < -maxScrollUp;

					// Velocity decays three times as fast while out of bounds; the bias of 1 lets
					// small speeds land exactly on 0, which the next Update turns into NaN.
					velocityY = PowerEase(velocityY, 0, gameTime.ElapsedSeconds() * (isOutOfBounds ? 300.0f : 100.0f), 1, 2);
				}
			}

			base.Update(gameTime);
		}

		public override void Draw(GameTime gameTime)
		{
			if (Icons == null)
				return;

			var font = Game.Content.Load<SpriteFont>("Fonts/Small");

			Vector2 minCorner = TopLeft;
			Vector2 maxCorner = minCorner + Size;

			Vector2 iconCorner = minCorner + new Vector2(0, scrollY);
						
			var w = IconCountX;

			SpriteBatch sb = Renderer.BeginSpriteBatch();

			for (int i = 0; i < Icons.Length; i++)
			{
				// Centres each icon in its column, matching the column width used for tap
				// hit-testing.
				iconCorner.X = minCorner.X + (i % w + 0.5f) * (maxCorner.X - minCorner.X) / w - IconSize / 2;
				
				var icon = Icons[i];

				bool isSelected = icon.IsSelected != null ? icon.IsSelected() : false;

				// Null delegates or null results fall back to the white texture, the whole
				// texture, a white tint, unselected and the label None.
				Texture2D tex = icon.GetIcon != null ? icon.GetIcon() ?? Renderer.WhiteTexture : Renderer.WhiteTexture;
				Rectangle? texRect = icon.GetIconRectangle != null ? icon.GetIconRectangle() : (Rectangle?)null;
				Color tintCol = icon.GetColour != null ? icon.GetColour() : Color.White;
				string text = icon.GetName != null ? icon.GetName() ?? "None" : "None";

				sb.Draw(tex, new Rectangle((int)(iconCorner.X), (int)(iconCorner.Y), IconSize, IconSize), texRect, tintCol);
				
				float textWidth = font.MeasureString(text).X;
				
				sb.DrawString(font, text, iconCorner + new Vector2(IconSize / 2 - textWidth / 2, IconSize), isSelected ? Color.Orange : Color.White);

				iconCorner.X += IconSize + IconPadding;
				
				// Only the Y change here lasts, since X is recomputed from the column at the top
				// of each pass.
				if (iconCorner.X + IconSize > maxCorner.X)
				{
					iconCorner.X = minCorner.X;
					iconCorner.Y += IconHitSizeY;
				}
			}

			Renderer.EndSpriteBatch();

			base.Draw(gameTime);
		}

		/// <summary>
		/// Describes one icon through delegates, any of which may be null.
		/// </summary>
		public struct Icon
		{
			public Func<string> GetName;
			public Func<Texture2D> GetIcon;
			public Func<Rectangle> GetIconRectangle;
			public Func<Color> GetColour;
			public Func<bool> IsSelected;
			public Action OnSelect;
		}
	}
}
