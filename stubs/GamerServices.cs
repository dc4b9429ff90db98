// Stand-in for XNA's GamerServices on the phone: the store answers unpaid (trial), and the phone's
// message boxes and on-screen keyboard are prompts on the terminal.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon
    {
        None,
        Error,
        Warning,
        Alert
    }

    public static class Guide
    {
        /// <summary>
        /// There is no store here, so the game is never paid for; only a test's own call changes it.
        /// </summary>
        public static bool IsTrialMode { get; internal set; } = true;

        static readonly object promptLock = new object();

        class Prompt : IAsyncResult
        {
            public object AsyncState { get; set; }
            public ManualResetEvent Done = new ManualResetEvent(false);
            public WaitHandle AsyncWaitHandle { get { return Done; } }
            public bool CompletedSynchronously { get { return false; } }
            public bool IsCompleted { get; set; }
            public object Answer;
        }

        /// <summary>
        /// Prints the prompt and reads one answer line from standard input off the game thread,
        /// one prompt at a time, then calls the callback.
        /// </summary>
        static IAsyncResult Ask(string text, Func<string, object> answer, AsyncCallback callback, object state)
        {
            Prompt prompt = new Prompt() { AsyncState = state };
            Task.Run(() =>
            {
                lock (promptLock)
                {
                    Console.WriteLine(text);
                    string line = Console.In.ReadLine();
                    prompt.Answer = line == null ? null : answer(line);
                }
                prompt.IsCompleted = true;
                prompt.Done.Set();
                if (callback != null) callback(prompt);
            });
            return prompt;
        }

        public static IAsyncResult BeginShowMessageBox(string title, string text, IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            string[] names = buttons.ToArray();
            string shown = "== " + title + " ==\n" + text + "\n" +
                string.Join("  ", names.Select((name, i) => (i + 1) + ") " + name)) +
                "\nAnswer with a number (Enter: " + (focusButton + 1) + "):";
            return Ask(shown, line =>
            {
                int chosen;
                if (line.Trim() == "") return focusButton;
                if (int.TryParse(line.Trim(), out chosen) && chosen >= 1 && chosen <= names.Length) return chosen - 1;
                return null;
            }, callback, state);
        }

        /// <returns>The chosen button's index, or null for a dismissed box</returns>
        public static int? EndShowMessageBox(IAsyncResult result)
        {
            result.AsyncWaitHandle.WaitOne();
            return (int?)((Prompt)result).Answer;
        }

        public static IAsyncResult BeginShowKeyboardInput(PlayerIndex player, string title, string description, string defaultText, AsyncCallback callback, object state)
        {
            string shown = "== " + title + " ==\n" + description + "\nType the text and press Enter (now: " + defaultText + "):";
            return Ask(shown, line => line, callback, state);
        }

        /// <returns>The typed text, or null when the input was dismissed</returns>
        public static string EndShowKeyboardInput(IAsyncResult result)
        {
            result.AsyncWaitHandle.WaitOne();
            return (string)((Prompt)result).Answer;
        }

        public static void ShowMarketplace(PlayerIndex player)
        {
            Console.WriteLine("There is no marketplace on this machine; the game stays a trial.");
        }
    }
}
