/*
 * Exercises the game's online parts. Files written to TestGame.Messages and TestGame.Downloads are
 * what the game receives as messages and levels. Results are read from the console output, from
 * the request log in TestGame.Requests (each line shows the call and its status), and from
 * isolated storage. The tests cover message order and dismissal, downloads of newer built-in
 * levels, uploads, paging and play reports in the online lists, and a refused delete.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Xna.Framework.GamerServices;
using ObmeZa.Util;
using Portal_2D.Online;
using Portal_2D.States;
using Xunit;

namespace Portal_2D.Tests
{
    public class OnlineTests
    {
        /// <summary>
        /// A one-row level whose message is filled in through {0}, with the portal gun off and the
        /// start four cells from the end tile.
        /// </summary>
        const string Corridor = "<level><settings><portal_gun>false</portal_gun><message>{0}</message></settings><data>\n#######\n#S   D#\n#######\n</data></level>";

        [Fact]
        public void DeveloperMessagesAtTheStartAreShownOnce()
        {
            Assert.NotNull(TestGame.Game);
            // The welcome message appears once the game is running.
            Assert.True(TestGame.Until(() => TestGame.Output.Contains("== Welcome ==\nHello"), 5));
            // A condition that is never true makes Until simply run frames for a second before the
            // stored time is checked.
            TestGame.Until(() => false, 1);
            Assert.Equal("100", IsolatedStorageSettings.ApplicationSettings["LastMessageTime"]);

            // The next start asks only for messages after the last one seen
            int shown = TestGame.Requests.Count(line => line.Contains("messages.php"));
            // A new fetch is detected by counting messages.php requests before and after the call.
            MessageGetter.DisplayMessagesFor("Portals2D");
            Assert.True(TestGame.Until(() => TestGame.Requests.Count(line => line.Contains("messages.php")) > shown, 5));
            // The newest request carries From=100, the last time stored.
            Assert.Contains("From=100", TestGame.Requests.Last(line => line.Contains("messages.php")));
        }

        [Fact]
        public void MessagesComeInTimeOrderAndDismissAllSkipsTheRest()
        {
            TestGame.Game.RunOneFrame();
            // With the last seen time at 100, the message at time 50 is older and never shown.
            IsolatedStorageSettings.ApplicationSettings["LastMessageTime"] = "100";
            File.WriteAllText(TestGame.Messages, "<messages><message time=\"300\" title=\"Second\">b</message>" +
                "<message time=\"200\" title=\"First\">a</message><message time=\"400\" title=\"Third\">c</message>" +
                "<message time=\"50\" title=\"Old\">z</message></messages>");
            // Sorting by time puts First (200) before Second (300), although the file lists Second
            // first. The answer 1 closes First, and 2 on Second dismisses the rest, so Third is
            // not shown.
            TestGame.Answer("1", "2");
            MessageGetter.DisplayMessagesFor("Portals2D");
            // The stored time still moves to 400, the newest message, although Third was dismissed
            // unseen.
            Assert.True(TestGame.Until(() => (string)IsolatedStorageSettings.ApplicationSettings["LastMessageTime"] == "400", 5));
            string output = TestGame.Output;
            Assert.True(output.LastIndexOf("== First ==") < output.LastIndexOf("== Second =="));
            Assert.DoesNotContain("== Third ==", output);
            Assert.DoesNotContain("== Old ==", output);

            // A message with no time is shown all the same, after the one before it
            File.WriteAllText(TestGame.Messages, "<messages><message time=\"500\" title=\"Timed\">d</message><message title=\"Untimed\">e</message></messages>");
            // Two answers of 1 close the timed and untimed messages one after the other.
            TestGame.Answer("1", "1");
            MessageGetter.DisplayMessagesFor("Portals2D");
            Assert.True(TestGame.Until(() => TestGame.Output.Contains("== Untimed =="), 5));
        }

        [Fact]
        public void NewerBuiltInLevelsAreDownloadedAndPlayedInstead()
        {
            TestGame.Game.RunOneFrame();
            string folder = Directory.CreateDirectory(Path.Combine(TestGame.Downloads, "default")).FullName;
            string file = Path.Combine(folder, "level1.txt");
            File.WriteAllText(file, string.Format(Corridor, "Downloaded"));
            // The file's write time is what the query compares to decide whether a level is new.
            File.SetLastWriteTimeUtc(file, new DateTime(2026, 1, 1));
            int downloads = 0;
            // The callback counts each level the query downloads.
            LevelDownloader.OnNewLevel = path => downloads++;
            LevelDownloader.QueryNewLevels();
            Assert.True(TestGame.Until(() => downloads == 1, 5));
            // Level 1 now plays with the downloaded message instead of the built-in level.
            Assert.Equal("Downloaded", TestGame.Play(1).World.Level.Message);

            // The same date is not fetched again; a newer one is
            LevelDownloader.QueryNewLevels();
            TestGame.Seconds(1);
            Assert.Equal(1, downloads);
            // Rewriting the file changes its write time, so the next query downloads it again.
            File.WriteAllText(file, string.Format(Corridor, "Newer"));
            LevelDownloader.QueryNewLevels();
            Assert.True(TestGame.Until(() => downloads == 2, 5));
            Assert.Equal("Newer", TestGame.Play(1).World.Level.Message);
            // Both the served file and the stored copy are removed so later tests play the
            // built-in level 1.
            File.Delete(file);
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                store.DeleteFile("Levels/default/level1.txt");
        }

        [Fact]
        public void OnlineLevelsFillFromTheStorePageOnAndReportPlays()
        {
            Guide.IsTrialMode = false;
            try
            {
                TestGame.ToMenu();
                int uploaded = 0;
                // Uploading three more levels than one page, LevelsToDL, leaves a second page for
                // GetNextPage to fetch.
                for (int i = 0; i < LevelDirectory.LevelsToDL + 3; i++)
                    LevelDirectory.UploadLevel(string.Format(Corridor, "Store " + i), "Tester", "Level " + i, ok => uploaded++);
                Assert.True(TestGame.Until(() => uploaded == LevelDirectory.LevelsToDL + 3, 10));
                // The newest level is another player's: playing it counts as an attempt
                using (HttpClient other = new HttpClient())
                    other.PostAsync("http://levels.example/Apps/Portals2D/SubmitLevel.php", new FormUrlEncodedContent(new Dictionary<string, string> {
                        { "author", "Other" }, { "device_id", "other-device" }, { "name", "Theirs" }, { "data", string.Format(Corridor, "Theirs") } })).Wait();
                bool fetched = false;
                LevelDirectory.BeginGettingData(0, () => fetched = true);
                // The lists change between frames, not while the game reads them
                System.Threading.Thread.Sleep(1000);
                Assert.False(fetched);
                Assert.True(TestGame.Until(() => fetched, 5));

                // The Levels entry on the main menu, then the online entry.
                TestGame.Tap(200, 290);
                Assert.True(TestGame.Until(() => TestGame.Active is SLevelSourceMenu, 2));
                TestGame.Tap(100, 280);
                Assert.True(TestGame.Until(() => TestGame.Active is SOnlineLevels, 2));
                // The popular list fills to exactly one page.
                Assert.True(TestGame.Until(() => LevelDirectory.PopularLevels.Count == LevelDirectory.LevelsToDL, 5));
                Assert.Equal("Tester", LevelDirectory.LocalName);
                Assert.True(LevelDirectory.MyLevels.Count >= LevelDirectory.LevelsToDL);

                bool paged = false;
                LevelDirectory.GetNextPage(() => paged = true);
                Assert.True(TestGame.Until(() => paged, 5));
                // The next page is added to NewestLevels, taking it past one page.
                Assert.True(LevelDirectory.NewestLevels.Count > LevelDirectory.LevelsToDL);

                // The first popular level, the other player's: an attempt, then its completion time
                TestGame.Seconds(1);
                Assert.Equal("Theirs", LevelDirectory.PopularLevels[0].Name);
                // The centre tap plays the first popular level.
                TestGame.Tap(400, 240);
                Assert.True(TestGame.Until(() => TestGame.Active is SGame, 3));
                SGame game = (SGame)TestGame.Active;
                TestGame.Until(() => game.World.Player != null && game.World.levelInOutTimer < 0, 5);
                TestGame.Walk(1, 0, 2);
                int id = LevelDirectory.PopularLevels[0].Id;
                // The attempt is reported when play starts, with nothing after the id. The
                // completion follows with a time parameter once the level is finished.
                Assert.Contains(TestGame.Requests, line => line.Contains("RegisterPlay.php?id=" + id + " "));
                Assert.True(TestGame.Until(() => TestGame.Requests.Any(line => line.Contains("RegisterPlay.php?id=" + id + "&time=")), 5));
            }
            finally
            {
                Guide.IsTrialMode = true;
            }
        }

        [Fact]
        public void ARefusedRequestLeavesTheGameRunning()
        {
            TestGame.Game.RunOneFrame();
            // An id the store has no level for, so the delete request is answered with 404.
            LevelDirectory.LevelEntry stranger = new LevelDirectory.LevelEntry() { Id = 99999 };
            LevelDirectory.MyLevels.Add(stranger);
            bool deleted = false;
            LevelDirectory.DeleteLevel(stranger, () => deleted = true);
            Assert.True(TestGame.Until(() => TestGame.Requests.Any(line => line.Contains("DeleteLevel.php?id=99999") && line.Contains(" 404 ")), 5));
            TestGame.Seconds(0.5f);
            // After the refusal the callback has not run, the entry is still in MyLevels, and
            // frames keep running.
            Assert.False(deleted);
            Assert.Contains(stranger, LevelDirectory.MyLevels);
            // The entry is removed by hand so later tests see the list as it was before.
            LevelDirectory.MyLevels.Remove(stranger);
        }
    }
}
