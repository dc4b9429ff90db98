/*
 * Answers keyboard queries from two snapshots kept by the base class, which is given a delegate
 * that reads Keyboard.GetState. Held-key checks read Now only, press and release checks compare
 * Now against Then, and Movement builds a direction vector from four held keys.
 */
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;

namespace Portal_2D.Buffers
{
    public class BuffererKeyboard : Bufferer<KeyboardState>
    {
        public BuffererKeyboard() :
            base(() => Keyboard.GetState())
        {
        }

        public bool KeyDown(Keys key)
        {
            return Now.IsKeyDown(key);
        }

        public bool KeyUp(Keys key)
        {
            return Now.IsKeyUp(key);
        }

        /// <summary>
        /// True only when the key is down in Now but was up in Then, so a key held in both gives
        /// false.
        /// </summary>
        public bool KeyPressed(Keys key)
        {
            if (Now.IsKeyDown(key))
                return Then.IsKeyUp(key);

            return false;
        }

        public bool KeyReleased(Keys key)
        {
            if (Now.IsKeyUp(key))
                return Then.IsKeyDown(key);

            return false;
        }

        /// <summary>
        /// Y grows downward, so up subtracts. Opposite keys cancel, and the vector isn't
        /// normalised: up+right gives (1,-1), length about 1.41.
        /// </summary>
        public Vector2 Movement(Keys up, Keys down, Keys left, Keys right)
        {
            Vector2 result = Vector2.Zero;

            if (KeyDown(right))
                result.X++;
            if (KeyDown(up))
                result.Y--;
            if (KeyDown(left))
                result.X--;
            if (KeyDown(down))
                result.Y++;

            return result;
        }
    }
}
