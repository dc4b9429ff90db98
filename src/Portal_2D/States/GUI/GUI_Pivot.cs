/*
 * Vertical paged control whose position PivotItem is a float. Its integer part selects a page,
 * counted modulo Pivots.Count, and its fraction is the scroll between two pages. One gesture drags
 * PivotItem by the fraction of screen height moved and tracks a smoothed velocity. On release it
 * picks a target page, reports it through OnPivotChanged, and sets animTime so that Update eases
 * PivotItem onto the target. Draw shows the one or two visible pages in ContentRect and rotated
 * page names in the 100-pixel strip on the left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Portal_2D.Cameras;
using Portal_2D.Objects;
using Microsoft.Xna.Framework.Input;

namespace Portal_2D.States.GUI
{
	public class GUI_Pivot : GUIElement
	{
		public class Pivot
		{
			public string Name;
			public Action<Rectangle, GameTime> OnDraw;
		}

		public List<Pivot> Pivots = new List<Pivot>();

		public float PivotItem = 0;
		int targetPivot;
		float animTime = -1;

		public Rectangle LabelsRect
		{
			get
			{
				return new Rectangle(0, 0, 100, Renderer.Height);
			}
		}
		public Rectangle ContentRect
		{
			get
			{
				int left = LabelsRect.Right;
				return new Rectangle(left, 0, Renderer.Width - left, Renderer.Height);
			}
		}

		public int CurrentPivot
		{
			get
			{
				return targetPivot;
			}
			set
			{
				this.targetPivot = value;
				this.animTime = 0.5f;
			}
		}

		public Action<int> OnPivotChanged;

		public GUI_Pivot()
		{
			float velocity = 0;
			int oldPivot = 0;

			if (this.Gestures == null)
				this.Gestures = new List<Gesture>();

			this.Gestures.Add(new Gesture()
			{
				Score = (Performance performance) =>
				{
					// Multi-touch scores 0. A drag that is vertical by more than 10 pixels scores
					// 0.6. A mostly vertical drag, or one under 8 pixels in total, scores 0.6
					// inside the label strip and 0.3 elsewhere. A clearly horizontal drag scores
					// 0.
					if (performance.TouchCount > 1)
						return 0;

					if (Math.Abs(performance.DragDistance.Y) > Math.Abs(performance.DragDistance.X) + 10)
						return 0.6f;
					if (Math.Abs(performance.DragDistance.Y) >= Math.Abs(performance.DragDistance.X) || performance.DragDistance.LengthSquared() < 8 * 8)
					{
						if (this.LabelsRect.Contains(performance.Touches[0].Position.ToPoint()))
							return 0.6f;
						return 0.3f;
					}
					return 0;
				},
				BeginPerformance = (Performance performance) =>
				{
					velocity = 0;
					oldPivot = targetPivot;

					// NaN makes the animTime > 0 test in Update false, so easing stops while the
					// finger controls PivotItem.
					this.animTime = float.NaN;
				},
				Perform = (Performance performance) =>
				{
					if (Math.Abs(performance.DragDistance.X) > Math.Abs(performance.DragDistance.Y))
					{
						performance.CancelGesture();
						return;
					}

					float delta = (performance.Touches[0].Position.Y - performance.Touches[0].OldPosition.Y) / Renderer.Height;
					PivotItem += delta;

					// Velocity is in pages per second and moves 30% of the way toward each frame's
					// instantaneous rate.
					velocity += ((delta / performance.LastFrameDeltaTime) - velocity) * 0.3f;
				},
				EndPerformance = (Performance performance) =>
				{
					targetPivot = (int)Math.Round(PivotItem);

					// A flick faster than 0.12 pages per second moves exactly one page from the
					// page where the drag started, whatever the distance dragged.
					if (Math.Abs(velocity) > 0.12f)
						targetPivot = oldPivot + Math.Sign(velocity);

					if (OnPivotChanged != null)
					{
						// Adding Pivots.Count·1024 keeps the modulo non-negative for targets down
						// to −1024 laps. For example, with 3 pages a target of −1 reports 2.
						OnPivotChanged((targetPivot + Pivots.Count * (1024)) % Pivots.Count);
					}

					// The duration shrinks with speed. For example, 0.5 pages left at zero
					// velocity gives 0.5/0.6 ≈ 0.83 s.
					animTime = Math.Abs(targetPivot - PivotItem) / (Math.Abs(velocity) * 0.3f + 0.6f);
				}
			});

		}

		float Smooth(float v)
		{
			return v * v;
		}

		public override void Update(GameTime gameTime)
		{
			if (!float.IsNaN(targetPivot) && this.animTime > 0)
			{
				float startTime = this.animTime;
				this.animTime -= gameTime.ElapsedSeconds();
				if (this.animTime < 0)
					this.animTime = 0;

				// The remaining offset is scaled by the ratio of squared times left, so the motion
				// decelerates, and it lands exactly on targetPivot when animTime reaches 0.
				this.PivotItem = targetPivot + (PivotItem - targetPivot) * Smooth(animTime) / Smooth(startTime);
			}

			base.Update(gameTime);
		}

		private void DrawContent(Rectangle rect, int pivot, GameTime gameTime)
		{
			// A page with no OnDraw gets a translucent placeholder rectangle inset by 10 pixels.
			if (Pivots[pivot] != null && Pivots[pivot].OnDraw != null)
			{
				Pivots[pivot].OnDraw(rect, gameTime);
				return;
			}

			var spriteBatch = Renderer.BeginSpriteBatch();
			spriteBatch.Draw(Renderer.WhiteTexture, rect.InlineInflate(-10, -10), Color.White * 0.3f);
			Renderer.EndSpriteBatch();
		}

		public override void Draw(GameTime gameTime)
		{
			// For example, PivotItem 2.25 gives page 2 shifted down a quarter of the content
			// height, with page 3 drawn one height above it. A zero fraction draws only one page.
			int realPivot = (int)Math.Floor(this.PivotItem);
			float pivotPerc = this.PivotItem - realPivot;

			realPivot = realPivot + (Pivots.Count) * (1024);

			var rect = ContentRect;
			rect.Y += (int)(pivotPerc * rect.Height);
			for (int i = 0; i < 2; i++)
			{
				DrawContent(rect, (realPivot + i) % Pivots.Count, gameTime);

				if (pivotPerc <= 0)
					break;
				rect.Y -= rect.Height;
			}

			var labelsRect = this.LabelsRect;
			var normalFont = this.Game.Content.Load<SpriteFont>("Fonts/Large");
			Vector2 textPos = new Vector2(labelsRect.Center.X, labelsRect.Bottom * 0.9f);

			var spriteBatch = Renderer.BeginSpriteBatch();
			for (int i = -1; i <= 0; i++)
			{
				var pivot = Pivots[((realPivot + i) % Pivots.Count)];
				// Starts the label column below the centre by the full size of the previous name
				// and the covered fraction of the current one, so the names scroll in step with
				// the pages.
				textPos.Y += (normalFont.MeasureString(pivot.Name).X * 1.3f + 20) * ((i == 0) ? pivotPerc : 1);
			}
			for (int i = -1; i < 3; i++)
			{
				var pivot = Pivots[((realPivot + i) % Pivots.Count)];

				float size = normalFont.MeasureString(pivot.Name).X * 1.3f + 20;

				float fromCent = this.PivotItem - (realPivot + i);
				// The distance is wrapped to the nearest lap, so the last and first pages count as
				// neighbours. hlDist is 1 at the current page and 0 once a page is a full step or
				// more away.
				fromCent -= (float)(Math.Round(fromCent / Pivots.Count) * Pivots.Count);

				float hlDist = 1 - MathHelper.SmoothStep(0, 1, Math.Abs(fromCent));

				spriteBatch.DrawString(normalFont, pivot.Name, textPos, Color.Lerp(Color.White * 0.3f, Color.White, hlDist), -MathHelper.PiOver2, new Vector2(0, normalFont.LineSpacing / 2), 1.3f, SpriteEffects.None, 0);
				textPos.Y -= size;
			}
			Renderer.EndSpriteBatch();

			base.Draw(gameTime);
		}
	}
}
