/*
 * Horizontal carousel of level previews driven by a fractional position, CurrentLevel. Whenever
 * its rounded value changes, ReorganizeLevels shifts a three-slot window of World objects for the
 * levels before, at and after the centre, and loads the missing ones. The gesture drags the
 * position, with resistance past level 1 and the highest allowed level. On release it either
 * selects the centre level on a short tap or sets targetCarouselItem from the fling speed. Update
 * eases the position toward that target, and Draw renders each loaded world turned by its offset,
 * plus a lock image past the last unlocked level.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Portal_2D.States.GUI
{
    public class GUI_LevelSwipey : GUIElement
    {
		float _currentLevel;

		public float CurrentLevel
		{
			get { return _currentLevel; }
			set
			{
				float oldCurrentLevel = _currentLevel;

				// A NaN old position, as left by NerfAnimation, counts as 0 when working out how
				// far the window shifts.
				if (float.IsNaN(oldCurrentLevel))
					oldCurrentLevel = 0.0f;

				_currentLevel = value;

				int previousCentreLevel = (int)Math.Round(oldCurrentLevel);
				int newCentreLevel = (int)Math.Round(_currentLevel);

				// E.g. moving from 2.4 to 2.6 rounds 2 to 3 and shifts the window by 1.
				if (previousCentreLevel != newCentreLevel)
					ReorganizeLevels(newCentreLevel - previousCentreLevel);
			}
		}

		public int CentreLevel
		{
			get { return float.IsNaN(_currentLevel) ? 0 : (int)Math.Round(_currentLevel); }
		}

		public Func<int, XElement> LevelProvider;
		public Action<int> OnSelect;

		/// <summary>
		/// Worlds for centre-1, centre and centre+1 in that order; a slot is null where the level
		/// is out of range or has no Level.
		/// </summary>
		World[] prevCurNext = new World[3];
		/// <summary>
		/// Lowered to the first level number whose World has no Level, which caps later loads and
		/// the drag range.
		/// </summary>
		public int MaxLevel = 1000;
        public int maxUnlocked = 1000;

		/// <summary>
		/// Position that Update eases toward; NaN while a finger is dragging.
		/// </summary>
		public float targetCarouselItem = 1;

		public GUI_LevelSwipey()
		{
			if (Gestures == null)
				Gestures = new System.Collections.Generic.List<Gesture>();

			Gestures.Add(new Gesture()
			{
				Score = performance =>
				{
					return Math.Abs(performance.DragDistance.Y) > (Math.Abs(performance.DragDistance.X) + 10) ? 0 : 0.5f;
				},
				BeginPerformance = performance =>
				{
					lastTouchDelta = 0.0f;
                    // A touch that lands while the carousel is still moving to a target is never
                    // treated as a tap on release.
                    ignoreTouch =
                        !float.IsNaN(targetCarouselItem) &&
                        CurrentLevel != targetCarouselItem;
                    levelWhenTouchBegan = CentreLevel;
				},
				Perform = performance =>
				{
					// Dragging left moves forward, with 500 pixels of horizontal motion equal to
					// one level.
					float thisFrameDelta = -(performance.Touches[0].Position - performance.Touches[0].OldPosition).X / 500.0f;

					if (Math.Abs(performance.DragDistance.Y) > Math.Abs(performance.DragDistance.X) + 10)
					{
						performance.CancelGesture();
						return;
					}

					// A step beyond one level loses whole levels, e.g. 2.5 becomes 0.5, and
					// likewise for negative steps.
					while (thisFrameDelta > 1.0f)
						thisFrameDelta--;

					while (thisFrameDelta < -1.0f)
						thisFrameDelta++;

					int maxAllowed = Math.Min(MaxLevel-1, maxUnlocked);

					float newCurrentLevel = CurrentLevel;

					bool outside = false;

					// Beyond the limits only a quarter of the overshoot is stored, so it is
					// expanded by 4, the step added, then shrunk back: at 0.9 the raw value is
					// 0.6, a step of -0.1 gives 0.5, stored as 0.875.
					if (newCurrentLevel < 1)
						newCurrentLevel = 1 + (newCurrentLevel - 1) * 4;

					if (newCurrentLevel > maxAllowed)
						newCurrentLevel = maxAllowed + (newCurrentLevel - maxAllowed)*4;

					newCurrentLevel += thisFrameDelta;

					if (newCurrentLevel < 1)
					{
						newCurrentLevel = 1 + (newCurrentLevel - 1) / 4;
						outside = true;
					}

					if (newCurrentLevel > maxAllowed)
					{
						newCurrentLevel = maxAllowed + (newCurrentLevel - maxAllowed) / 4;
						outside = true;
					}

					CurrentLevel = newCurrentLevel;

					// Smoothed speed in levels per second, quartered while outside the limits.
					if (performance.LastFrameDeltaTime > 0)
						lastTouchDelta += ((thisFrameDelta / performance.LastFrameDeltaTime * (outside ? 0.25f : 1.0f)) - lastTouchDelta) * 0.5f;

					targetCarouselItem = Single.NaN;
				},
				CancelPerformance = performance =>
				{
					targetCarouselItem = levelWhenTouchBegan;
				},
				EndPerformance = performance =>
				{
					// Tap test that weights vertical drift by 0.2: under 10 pixels of horizontal
					// drag selects.
					if ((performance.DragDistance * new Vector2(1, 0.2f)).LengthSquared() < 100 && !ignoreTouch)
					{
						if (OnSelect != null)
							OnSelect(CentreLevel);
						else
						{
							StateManager.SendBack();
							StateManager.PushState(new SGame { LevelProvider = this.LevelProvider, CurrentLevel = CentreLevel });
						}
					}
					else
					{
						// The fling target grows with the square of the release speed, e.g. 3
						// levels/s from 4.4 gives round(4.4 + 9/30) = 5.
						targetCarouselItem = (float)Math.Round(CurrentLevel + (Math.Abs(lastTouchDelta) * lastTouchDelta) / 30.0f);

						// A quick swipe that has not yet crossed a level still moves one level in
						// its direction when the rounded target would not.
						if (levelWhenTouchBegan == CentreLevel && Math.Abs(lastTouchDelta) > 0.25f)
						{
							if (targetCarouselItem >= CentreLevel && lastTouchDelta < 0 || targetCarouselItem <= CentreLevel && lastTouchDelta > 0)
							{
								targetCarouselItem = CentreLevel + (lastTouchDelta < 0 ? -1 : 1);
							}
						}
					}
				},
			});
		}

		float lastTouchDelta;
		bool ignoreTouch;
		int levelWhenTouchBegan;

		public void NerfAnimation()
		{
			_currentLevel = float.NaN;
		}

		public void Invalidate()
		{
			this.Dispose();
			MaxLevel = 1000;
			ReorganizeLevels(0);
		}

		/// <summary>
		/// Shifts the slots by delta, unloading worlds that fall off, then fills empty slots for
		/// levels 1 to MaxLevel-1. It walks from the end the window moves toward, so each slot
		/// copies its source before that source is overwritten: delta 1 unloads slot 0, moves 1 to
		/// 0 and 2 to 1, then loads slot 2.
		/// </summary>
		void ReorganizeLevels(int delta)
		{
			int p = Math.Abs(delta);

			for (int i = 0; i < 3; i++)
			{
				int index = delta > 0 ? i : (2 - i);

				if (delta != 0)
				{
					int sourceIndex = index + delta;

					if (p > 0 && prevCurNext[index] != null)
					{
						prevCurNext[index].Unload();
					}

					if (sourceIndex < 0 || sourceIndex >= 3)
						prevCurNext[index] = null;
					else
					{
						prevCurNext[index] = prevCurNext[sourceIndex];
					}

					p--;
				}

				int j = CentreLevel + index - 1;

				if (prevCurNext[index] == null && j > 0 && j < MaxLevel)
				{
					World w = new World();

					if (LevelProvider != null)
						w.LevelProvider = LevelProvider;

					w.CurrentLevel = j;

					if (w != null)
					{
						w.levelInOutTimer = 1;

						// A World without a Level marks j as past the last level, so it is
						// disposed and MaxLevel is set to j.
						if (w.Level == null)
						{
							w.Dispose();
							w = null;
						}
					}

					if (w == null)
					{
						MaxLevel = j;
					}

					prevCurNext[index] = w;
				}
			}
		}

		/// <summary>
		/// Eases value toward 0 in root space: e.g. value 4, power 2, speed 1 gives sqrt 4 = 2,
		/// minus 1, squared = 1, keeping the sign.
		/// </summary>
		float TendToZero(float value, float power, float speed)
		{
			float val = (float)Math.Pow(Math.Abs(value), 1 / power);

			val -= speed;
			if (val < 0)
				val = 0;

			val = Math.Sign(value) * (float)Math.Pow(val, power);

			return val;
		}

		public override void Update(GameTime gameTime)
		{
			// Keeps the position within three levels of the target, so a distant target only
			// animates the last three.
			if (CurrentLevel < targetCarouselItem-3)
				CurrentLevel = targetCarouselItem-3;
			else if (CurrentLevel > targetCarouselItem+3)
				CurrentLevel = targetCarouselItem+3;

			// After NerfAnimation the position restarts at 1, which reloads the window through the
			// setter.
			if (Single.IsNaN(_currentLevel))
				CurrentLevel = 1;

			float elapsed = gameTime.ElapsedSeconds();

			// A target below 1 or above the allowed maximum springs back toward that limit.
			if (targetCarouselItem < 1)
				targetCarouselItem = TendToZero(targetCarouselItem-1, 2, elapsed * 6) + 1;

			int maxAllowed = Math.Min(MaxLevel - 1, maxUnlocked);

			if (targetCarouselItem > maxAllowed)
				targetCarouselItem = TendToZero(targetCarouselItem - maxAllowed, 2, elapsed * 6) + maxAllowed;

			if (!float.IsNaN(targetCarouselItem))
			{
				// While a target exists, the gap closes at rate 3 per second in square-root space.
				float dif = CurrentLevel - targetCarouselItem;
				dif = TendToZero(dif, 2, elapsed * 3);
				CurrentLevel = targetCarouselItem + dif;
			}

			base.Update(gameTime);
		}

		public override void Draw(GameTime gameTime)
		{
			Matrix renderCamera = Renderer.Camera;

			for (int i = 0; i < 3; i++)
			{
				int j = CentreLevel + i - 1;
				float m = j - CurrentLevel;

				World w = prevCurNext[i];
				
				if (w != null)
				{
					// Each loaded world is updated here as well as drawn.
					w.Update(gameTime);
					// Rotates each world about a point 140 units along Z by 0.1 radian per level
					// of offset from the position.
					Renderer.Camera = renderCamera * Matrix.CreateTranslation(0, 0, -140f) * Matrix.CreateRotationY(m * 0.1f) * Matrix.CreateTranslation(0, 0, 140f);
					w.Draw(gameTime);
					w.Level.IgnoreCacheChanges();
				}
			}

			Renderer.Camera = renderCamera;

			if (CurrentLevel > maxUnlocked)
			{
				float diff = CurrentLevel - maxUnlocked;
				
				SpriteBatch s = Renderer.BeginSpriteBatch();
				var tex = Game.Content.Load<Texture2D>("GUI/lock");

				// The lock slides in from the right edge, showing diff/(diff+0.15) of its width,
				// e.g. half at diff 0.15.
				s.Draw(tex, new Vector2(Renderer.Width - tex.Width * (diff/(diff+0.15f)), Renderer.Height / 2 - tex.Height / 2), Color.White);

				Renderer.EndSpriteBatch();
			}

			base.Draw(gameTime);
		}

		protected override void Dispose(bool disposing)
		{
			// Unloads and clears all three slots; Invalidate relies on this before refilling with
			// ReorganizeLevels(0).
			for (int i = 0; i < 3; i++)
			{
				if (prevCurNext[i] != null)
				{
					prevCurNext[i].Unload();
					prevCurNext[i] = null;
				}
			}

			base.Dispose(disposing);
		}
    }
}
