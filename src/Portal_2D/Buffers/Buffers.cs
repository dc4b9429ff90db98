/*
 * Keeps the previous and current samples of a polled value so callers can detect changes. Update
 * must run once per frame before the queries; it shifts Now into Then and samples again. The
 * gamepad subclass uses this to tell a press or release apart from a held button.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Portal_2D.Buffers
{
    public class Bufferer<TData>
        where TData : struct
    {
        ObtainDelegate obtain;
        TData then, now;

        public Bufferer(ObtainDelegate obtain)
        {
            this.obtain = obtain;
            // Samples once here so the first Update already has a real previous value; until that
            // Update, Then is the default struct.
            now = obtain();
        }

        public void Update()
        {
            then = now;
            now = obtain();
        }

        public TData Then { get { return then; } }
        public TData Now { get { return now; } }

        public delegate TData ObtainDelegate();
    }

    public class BuffererGamepad : Bufferer<GamePadState>
    {
        public BuffererGamepad()
            : base(() => GamePad.GetState(PlayerIndex.One))
        {
        }

        public bool ButtonDown(Buttons button) { return Now.IsButtonDown(button); }
        public bool ButtonUp(Buttons button) { return Now.IsButtonUp(button); }
        public bool ButtonPressed(Buttons button) { return Now.IsButtonDown(button) && Then.IsButtonUp(button); }
        public bool ButtonReleased(Buttons button) { return Now.IsButtonUp(button) && Then.IsButtonDown(button); }
        /// <summary>
        /// Y is negated so pushing the stick up gives a negative value.
        /// </summary>
        public Vector2 LeftThumbstick { get { return new Vector2(Now.ThumbSticks.Left.X, -Now.ThumbSticks.Left.Y); } }
        public Vector2 RightThumbstick { get { return new Vector2(Now.ThumbSticks.Right.X, -Now.ThumbSticks.Right.Y); } }
    }
}
