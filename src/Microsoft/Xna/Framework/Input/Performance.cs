/*
 * Holds the touch points of one input performance and the gesture that is consuming them. Touches
 * come in through AddTouch, which scales positions by InputManager.InputScale. UpdatePosition
 * moves a touch and adds to DragDistance, and Update ages every touch toward Released. Touches are
 * structs in a list, so every change copies one out, edits it and writes it back by index.
 * Assigning Gesture calls the old gesture's EndPerformance before the new one's BeginPerformance,
 * while CancelGesture calls CancelPerformance and skips EndPerformance.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.Input
{
	public class Performance
	{
		/// <summary>
		/// Touches
		/// </summary>
		private List<Touch> touches = new List<Touch>();
		public struct Touch
		{
			public int Id;
			public int InactiveFrames;
			public Vector2 Position;
			public Vector2 ClickPosition;
			public Vector2 OldPosition;
			public TouchState TouchState;
		}

		public enum TouchState
		{
			Pressing,
			Holding,
			Releasing,
			Released
		}

		public float LastFrameDeltaTime;

		private Gesture gesture;
		public Gesture Gesture
		{
			get { return this.gesture; }
			set
			{
				// Assigning the current gesture again returns early, so neither EndPerformance nor
				// BeginPerformance fires twice.
				if (this.gesture == value)
					return;

				if (this.Gesture != null && this.Gesture.EndPerformance != null)
					this.Gesture.EndPerformance(this);

				this.gesture = value;

				if (this.Gesture != null && this.Gesture.BeginPerformance != null)
					this.Gesture.BeginPerformance(this);
			}
		}

		Vector2 dragDistance = Vector2.Zero;
		public Vector2 DragDistance { get { return dragDistance; } }

		public void CancelGesture()
		{
			if (this.gesture != null && this.gesture.CancelPerformance != null)
				this.gesture.CancelPerformance(this);
			// Clearing the field directly, not through the setter, keeps EndPerformance from also
			// firing.
			this.gesture = null;
		}

		public Performance()
		{
		}

		public void Reset()
		{
			this.touches.Clear();

			dragDistance = Vector2.Zero;
		}

		public void AddTouch(int touchId, Touch touch)
		{
			this.touches.Add(touch);
		}

		public void AddTouch(int touchId, Microsoft.Xna.Framework.Input.Touch.TouchLocation touchLoc)
		{
			Touch t = new Touch();
			t.Id = touchId;
			t.Position = touchLoc.Position * InputManager.InputScale;
			t.OldPosition = touchLoc.Position * InputManager.InputScale;
			t.ClickPosition = touchLoc.Position * InputManager.InputScale;
			// A location reported as Pressed starts as Pressing and any other state starts as
			// Holding.
			t.TouchState = ((touchLoc.State == Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Pressed) ? TouchState.Pressing : TouchState.Holding);
			t.InactiveFrames = 0;
			touches.Add(t);
		}

		public void RemoveTouch(int touchId)
		{
			for (int i = 0; i < this.touches.Count; i++)
			{
				if (this.touches[i].Id == touchId)
				{
					// Decrementing i makes the element that shifts into slot i get checked too, so
					// every touch with this id is removed, not just the first.
					this.touches.RemoveAt(i--);
				}
			}
		}

		public bool ContainsTouch(int touchId)
		{
			for (int i = 0; i < this.touches.Count; i++)
			{
				if (this.touches[i].Id == touchId)
					return true;
			}
			return false;
		}

		public int TouchCount
		{
			get
			{
				return this.touches.Count;
			}
		}

		public List<Touch> Touches
		{
			get
			{
				return this.touches;
			}
		}

		public void UpdatePosition(int touchId, Vector2 pos)
		{
			// An id that is not found leaves every touch as it is.
			int index = -1;
			for (int i = 0; i < this.touches.Count; i++)
			{
				if (this.touches[i].Id == touchId)
				{
					index = i;
					break;
				}
			}
			if (index == -1)
				return;
			Touch touch = this.touches[index];
			touch.OldPosition = touch.Position;
			touch.Position = pos;
			touch.InactiveFrames = 0;
			// A zero ClickPosition is treated as unset and takes the first reported position.
			if (touch.ClickPosition == Vector2.Zero) {
				touch.ClickPosition = touch.Position;
			}
			touch.TouchState = TouchState.Holding;

			this.touches[index] = touch;

			// Each axis adds its absolute step, so back-and-forth motion keeps growing the total.
			// For example, a move from (10,10) to (7,14) adds (3,4).
			Vector2 delta = touch.Position - touch.OldPosition;
			dragDistance.X += Math.Abs(delta.X);
			dragDistance.Y += Math.Abs(delta.Y);
		}

		public void Update()
		{
			for (int i = 0; i < this.touches.Count; i++)
			{
				Touch t = this.touches[i];
				// Pressing and Holding become Releasing, while Releasing and Released become
				// Released. A touch that UpdatePosition does not refresh back to Holding therefore
				// reaches Released after two calls. InactiveFrames counts the calls since its last
				// refresh.
				if (t.TouchState < TouchState.Releasing)
				{
					t.TouchState = TouchState.Releasing;
				}
				else
				{
					t.TouchState = TouchState.Released;
				}
				t.InactiveFrames++;
				this.touches[i] = t;
			}
		}

		public Vector2 GetTouchLocation(int touchId)
		{
			try
			{
				for (int i = 0; i < this.touches.Count; i++)
				{
					if (this.touches[i].Id == touchId)
						return this.touches[i].Position;
				}
				return Vector2.Zero;
			}
			catch (Exception)
			{
				throw new Exception("Touch " + touchId + " does not exist! Probably.");
			}
		}
	}
}
