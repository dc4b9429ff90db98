using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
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
        static Process server;
        static StringWriter output = new StringWriter();
        static TextWriter console = TextWriter.Synchronized(output);

        /// <summary>
        /// The server stand-in's folder of level downloads and its file of developer messages.
        /// </summary>
        public static readonly string Downloads, Messages;
        static readonly List<string> requests = new List<string>();

        /// <summary>
        /// The server stand-in runs for the whole test run, with one developer message for the
        /// start; the game reaches it through the proxy setting, as the README starts it.
        /// </summary>
        static TestGame()
        {
            string folder = Directory.CreateTempSubdirectory("portals-server").FullName;
            Downloads = Directory.CreateDirectory(Path.Combine(folder, "downloads")).FullName;
            Messages = Path.Combine(folder, "messages.xml");
            File.WriteAllText(Messages, "<messages><message time=\"100\" title=\"Welcome\">Hello</message></messages>");
            string script = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(script, "stubs", "level_server.py")))
                script = Path.GetDirectoryName(script);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = Process.Start(new ProcessStartInfo("python3", new[] { Path.Combine(script, "stubs", "level_server.py"),
                "--port", port.ToString(), "--levels", Downloads, "--messages", Messages })
            { RedirectStandardOutput = true, RedirectStandardError = true });
            server.ErrorDataReceived += (sender, line) => { lock (requests) if (line.Data != null) requests.Add(line.Data); };
            server.BeginErrorReadLine();
            server.StandardOutput.ReadLine();
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => server.Kill();
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
            Console.SetOut(console);
            // Every developer message is new to this run's start
            IsolatedStorageSettings.ApplicationSettings["LastMessageTime"] = "";
            Console.SetIn(new StringReader(""));
        }

        /// <summary>
        /// All that the game printed, its prompts among it.
        /// </summary>
        public static string Output { get { lock (console) return output.ToString(); } }

        /// <summary>
        /// The request lines that reached the server stand-in.
        /// </summary>
        public static string[] Requests { get { lock (requests) return requests.ToArray(); } }

        /// <summary>
        /// The answer lines for the next prompts.
        /// </summary>
        public static void Answer(params string[] lines)
        {
            Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
        }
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
