using Microsoft.Xna.Framework;
using Portal_2D;

namespace Portal_2D.Tests
{
    /// <summary>
    /// The one Game1 of the test run (MonoGame keeps one game a process); it needs a display (Xvfb).
    /// </summary>
    public static class TestGame
    {
        static Game1 game;

        public static Game1 Game
        {
            get
            {
                if (game == null)
                {
                    game = new Game1();
                    ((IGraphicsDeviceManager)game.Services.GetService(typeof(IGraphicsDeviceManager))).CreateDevice();
                }
                return game;
            }
        }
    }
}
