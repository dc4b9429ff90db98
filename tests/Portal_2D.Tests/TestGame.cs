using System;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using System.IO.IsolatedStorage;
using Portal_2D.States;

namespace Portal_2D.Tests
{
    /// <summary>
    /// The one Game1 of the test run (MonoGame keeps one game a process), stepped a frame at a
    /// time; it needs a display (Xvfb). Touches go in through MonoGame's touch panel, as a phone's
    /// screen gives them.
    /// </summary>
    public static class TestGame
    {
        static Game1 game;
        static int touchId = 100;
        static readonly MethodInfo addTouch = typeof(TouchPanel).GetMethod("AddEvent", BindingFlags.NonPublic | BindingFlags.Static,
            null, new[] { typeof(int), typeof(TouchLocationState), typeof(Vector2) }, null);

        public static Game1 Game
        {
            get
            {
                if (game == null)
                {
                    game = new Game1();
                    game.RunOneFrame();
                }
                return game;
            }
        }

        public static State Active { get { return StateManager.ActiveState; } }

        /// <summary>
        /// Runs frames at about 60 a second of real time, as the game's clock follows it.
        /// </summary>
        public static void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Thread.Sleep(15);
                Game.RunOneFrame();
            }
        }

        public static void Seconds(float seconds)
        {
            Step((int)(seconds * 60));
        }

        /// <summary>
        /// Steps until the condition holds; false when it did not within the time.
        /// </summary>
        public static bool Until(Func<bool> condition, float seconds)
        {
            for (int i = 0; i < seconds * 60; i++)
            {
                if (condition()) return true;
                Step(1);
            }
            return condition();
        }

        /// <summary>
        /// Leaves every screen above the main menu.
        /// </summary>
        public static void ToMenu()
        {
            Step(1);
            StateManager.ActiveState = StateManager.States[0];
            Seconds(1);
        }

        public static void SetProgress(int unlocked, int continueLevel)
        {
            IsolatedStorageSettings.ApplicationSettings["UnlockedLevel"] = unlocked;
            IsolatedStorageSettings.ApplicationSettings["ContinueLevel"] = continueLevel;
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// Opens a built-in level as the menu's continue does, and waits for its slide to end.
        /// </summary>
        public static SGame Play(int level)
        {
            ToMenu();
            SGame game = new SGame();
            StateManager.PushState(game);
            game.CurrentLevel = level;
            game.World.CompleteAnimation();
            Until(() => game.World.Player != null && game.World.levelInOutTimer < 0, 5);
            return game;
        }

        /// <summary>
        /// Holds the walking stick towards a screen direction (x right, y down) for the time.
        /// </summary>
        public static void Walk(float x, float y, float seconds)
        {
            Vector2 centre = new Vector2(150, 300);
            Drag(centre, centre + new Vector2(x, y) * 60, seconds);
        }

        static void Touch(int id, TouchLocationState state, Vector2 position)
        {
            addTouch.Invoke(null, new object[] { id, state, position });
        }

        public static void Tap(float x, float y)
        {
            int id = touchId++;
            Touch(id, TouchLocationState.Pressed, new Vector2(x, y));
            Step(3);
            Touch(id, TouchLocationState.Released, new Vector2(x, y));
            Step(3);
        }

        /// <summary>
        /// Presses at from, moves to to over a few frames, holds there for the time, then lets go.
        /// </summary>
        public static void Drag(Vector2 from, Vector2 to, float holdSeconds)
        {
            int id = touchId++;
            Touch(id, TouchLocationState.Pressed, from);
            Step(2);
            for (int i = 1; i <= 5; i++)
            {
                Touch(id, TouchLocationState.Moved, Vector2.Lerp(from, to, i / 5f));
                Step(1);
            }
            for (int i = 0; i < holdSeconds * 60; i++)
            {
                Touch(id, TouchLocationState.Moved, to);
                Step(1);
            }
            Touch(id, TouchLocationState.Released, to);
            Step(2);
        }
    }
}
