using Microsoft.Xna.Framework.Input.Touch;

namespace Portal_2D
{
    static class Program
    {
        static void Main(string[] args)
        {
            using (Game1 game = new Game1())
            {
                // The phone's touch comes from the mouse on the desktop
                TouchPanel.EnableMouseTouchPoint = true;
                game.Run();
            }
        }
    }
}
