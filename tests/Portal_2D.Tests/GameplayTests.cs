/*
 * Plays built-in levels through the running game. TestGame sets progress, opens the menu or a
 * level, and feeds walking input and taps. The tests then check level changes, stored progress and
 * settings, the pause menu and the trial's end. Each test relies on the layout of the level it
 * plays, and one supplies its own level through LevelProvider. Tests that turn trial mode off turn
 * it back on in finally.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Portal_2D.Objects;
using Portal_2D.States;
using Xunit;

namespace Portal_2D.Tests
{
    public class GameplayTests
    {
        [Fact]
        public void StartPlaysLevelOneAndItsExitLeadsToLevelTwo()
        {
            // Continue and unlocked progress both start at level 1, so the Start tap begins level
            // one.
            TestGame.SetProgress(1, 1);
            TestGame.ToMenu();
            TestGame.Tap(200, 235);
            Assert.True(TestGame.Until(() => TestGame.Active is SGame, 3));
            SGame game = (SGame)TestGame.Active;
            // Walking starts only after the level's in-out timer drops below zero.
            TestGame.Until(() => game.World.levelInOutTimer < 0, 5);
            TestGame.Walk(1, 0, 3);
            // Finishing level 1 moves the game on to level 2 and stores 2 as both the continue
            // level and the highest unlocked level.
            Assert.True(TestGame.Until(() => game.CurrentLevel == 2, 3));
            Assert.Equal(2, IsolatedStorageSettings.ApplicationSettings["ContinueLevel"]);
            Assert.Equal(2, IsolatedStorageSettings.ApplicationSettings["UnlockedLevel"]);
        }

        [Fact]
        public void WallsStopTheWalk()
        {
            SGame game = TestGame.Play(1);
            TestGame.Walk(0, -1, 1);
            Vector3 position = game.World.Player.Translation;
            // A second's walk towards the wall ends with Z between 0.6 and 1.01, so the player
            // stops short of it and the level does not change.
            Assert.InRange(position.Z, 0.6f, 1.01f);
            Assert.Equal(1, game.CurrentLevel);
        }

        [Fact]
        public void PauseContinuesRestartsAndQuits()
        {
            SGame game = TestGame.Play(1);
            TestGame.Walk(1, 0, 0.5f);
            // Back opens the pause menu, and the level clock must not advance while it is shown.
            StateManager.SendBack();
            // The level stands still behind the menu
            float time = game.World.CompleteTime;
            TestGame.Seconds(0.5f);
            Assert.Equal(time, game.World.CompleteTime);
            // The top entry continues play from where the player stood.
            TestGame.Tap(200, 240);
            float walked = game.World.Player.Translation.X;
            Assert.True(walked > 2);
            TestGame.Walk(1, 0, 0.3f);
            Assert.True(game.World.Player.Translation.X > walked);

            StateManager.SendBack();
            // The second entry restarts the level; two seconds later the player is back near x 1.
            TestGame.Tap(200, 305);
            TestGame.Seconds(2);
            Assert.Equal(1, game.World.Player.Translation.X, 0.1f);

            StateManager.SendBack();
            // The third entry quits to the main menu.
            TestGame.Tap(200, 370);
            Assert.True(TestGame.Until(() => TestGame.Active is SMenu, 2));
        }

        [Fact]
        public void LevelSelectPlaysAnUnlockedLevel()
        {
            TestGame.SetProgress(3, 3);
            TestGame.ToMenu();
            TestGame.Tap(200, 290);
            Assert.True(TestGame.Until(() => TestGame.Active is SLevelSourceMenu, 2));
            TestGame.Tap(100, 205);
            Assert.True(TestGame.Until(() => TestGame.Active is SLevelSelect, 2));
            TestGame.Seconds(2);
            // With three levels unlocked, the centre tap, made after the two-second wait, plays
            // level 3.
            TestGame.Tap(400, 240);
            Assert.True(TestGame.Until(() => TestGame.Active is SGame, 2));
            Assert.Equal(3, ((SGame)TestGame.Active).CurrentLevel);
        }

        [Fact]
        public void OptionsAreSavedForTheNextStart()
        {
            TestGame.ToMenu();
            TestGame.Tap(200, 345);
            Assert.True(TestGame.Until(() => TestGame.Active is SSettings, 2));
            bool before = Settings.AlwaysShowControls;
            TestGame.Tap(100, 205);
            Assert.Equal(!before, Settings.AlwaysShowControls);
            // NextStart reads a fresh copy of the settings store, so the toggled value must have
            // been written to storage, not only held in memory.
            Assert.Equal(!before, NextStart.Settings<bool>("AlwaysShowControls"));
            // A second tap flips the option back, and storage follows.
            TestGame.Tap(100, 205);
            Assert.Equal(before, NextStart.Settings<bool>("AlwaysShowControls"));
        }

        [Fact]
        public void PortalsCarryThePlayerToTheirTwin()
        {
            SGame game = TestGame.Play(2);
            // Moving one way for 0.6 s and then the other for 1.5 s takes the player into the
            // portal.
            TestGame.Walk(0, 1, 0.6f);
            TestGame.Walk(-1, 0, 1.5f);
            // Only the portal leads to the other room and its exit
            Assert.True(TestGame.Until(() => game.CurrentLevel == 3, 3));
        }

        [Fact]
        public void ABlockPushedIntoThePitFillsIt()
        {
            SGame game = TestGame.Play(4);
            // Four seconds of walking right must push the block into the pit and still reach the
            // exit.
            TestGame.Walk(1, 0, 4);
            Assert.True(TestGame.Until(() => game.CurrentLevel == 5, 3));
        }

        [Fact]
        public void BeingHeldInALaserBeamRestartsTheLevel()
        {
            // A corridor one tile wide: the beam's knockback has nowhere to throw the player
            XElement corridor = XElement.Parse("<level><data>\n######\n#L S #\n######\n</data></level>");
            TestGame.ToMenu();
            // LevelProvider returns this corridor for every level number asked for.
            SGame game = new SGame { LevelProvider = level => corridor };
            StateManager.PushState(game);
            game.CurrentLevel = 1;
            game.World.CompleteAnimation();
            TestGame.Until(() => game.World.Player != null && game.World.levelInOutTimer < 0, 5);
            Player first = game.World.Player;
            TestGame.Walk(0, -1, 0.3f);
            // Three tenths of a second in the beam is not yet enough; the same Player instance is
            // still in the world.
            Assert.Same(first, game.World.Player);
            TestGame.Walk(0, -1, 1);
            // A new Player instance means the level restarted, and the level number stays 1.
            Assert.NotSame(first, game.World.Player);
            Assert.Equal(1, game.CurrentLevel);
        }

        [Fact]
        public void TheTrialEndsAfterLevelSeven()
        {
            // The queued 1 answers the end-of-trial dialog, after which the main menu is active.
            TestGame.Answer("1");
            SGame game = TestGame.Play(7);
            TestGame.Walk(0, 1, 1);
            TestGame.Walk(1, 0, 4);
            Assert.True(TestGame.Until(() => TestGame.Active is SMenu, 3));
            Assert.Contains("End of trial", TestGame.Output);
            // The level number stays 7; the trial does not move on to level 8.
            Assert.Equal(7, game.CurrentLevel);
        }

        [Fact]
        public void PastTheLastLevelMoreIsComingSoon()
        {
            // Trial mode is off only for this play and comes back on even if an assert fails.
            Guide.IsTrialMode = false;
            try
            {
                SGame game = TestGame.Play(8);
                TestGame.Walk(1, 0, 0.6f);
                TestGame.Walk(0, 1, 0.6f);
                TestGame.Walk(1, 0, 4);
                // Only the block on the switch opens the door to the exit
                Assert.True(TestGame.Until(() => TestGame.Active is SMoreComingSoon, 3));
            }
            finally
            {
                Guide.IsTrialMode = true;
            }
        }
    }
}
