/*
 * Drives the level editor by screen taps, as a player would. The constructor turns trial mode off
 * and walks from the main menu to the editor, and Dispose turns trial mode back on. Helpers turn a
 * tool character into application-bar taps and a tile cell into a screen tap through the world's
 * draw transform, and other helpers read tiles and objects back from the editor's world. The tests
 * cover painting, naming, saving with its playtest and upload, opening, deleting and the back-key
 * prompt. Private editor members are reached by reflection where no tap exposes them.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Portal_2D.Objects;
using Portal_2D.Online;
using Portal_2D.States;
using Xunit;

namespace Portal_2D.Tests
{
    /// <summary>
    /// The level editor, reached from Levels as a paying player reaches it.
    /// </summary>
    public class EditorTests : IDisposable
    {
        /// <summary>
        /// Tool characters in the order of the bar's tile grid, three to a row; Choose turns a
        /// character's index here into the grid cell it taps.
        /// </summary>
        const string Tools = "SD #%@ORBdsLG";
        /// <summary>
        /// The editor's side icons lie in one column at x 764, 80 pixels apart.
        /// </summary>
        static readonly Vector2 Save = new Vector2(764, 120), Open = new Vector2(764, 200), Play = new Vector2(764, 280), Delete = new Vector2(764, 360);
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so each test gets its own walk
        /// to the editor and its own editor.
        /// </summary>
        readonly SLevelEditor editor;

        /// <summary>
        /// The steps run in order: trial off, main menu, the tap at (200, 290) that opens the level
        /// source menu, then the tap at (100, 355) that opens the editor. Each state is waited on
        /// for at most two seconds, and a final half second passes before the first test tap.
        /// </summary>
        public EditorTests()
        {
            Guide.IsTrialMode = false;
            TestGame.ToMenu();
            TestGame.Tap(200, 290);
            TestGame.Until(() => TestGame.Active is SLevelSourceMenu, 2);
            TestGame.Tap(100, 355);
            TestGame.Until(() => TestGame.Active is SLevelEditor, 2);
            editor = (SLevelEditor)TestGame.Active;
            TestGame.Seconds(0.5f);
        }

        public void Dispose()
        {
            // Undoes the constructor, so trial mode is on again for whatever runs next.
            Guide.IsTrialMode = true;
        }

        /// <summary>
        /// Returns the template character of a cell, so ' ' means an empty cell, as the start-tile
        /// test checks.
        /// </summary>
        char TileAt(int x, int y)
        {
            return editor.World.Level.GetTileAt(x, y).Template.Char;
        }

        /// <summary>
        /// The cell's y maps to world Z. An object matches when its X-Z position is within about
        /// 0.32 of the cell (squared distance under 0.1). The first match is returned, or null when
        /// there is none.
        /// </summary>
        GameObject ObjectOn(int x, int y)
        {
            return editor.World.Objects.FirstOrDefault(o => Vector2.DistanceSquared(o.Translation.XZ(), new Vector2(x, y)) < 0.1f);
        }

        void Tap(Vector2 position)
        {
            TestGame.Tap(position.X, position.Y);
        }

        /// <summary>
        /// Opens the application bar, taps the tool in the tile grid, and closes the bar.
        /// </summary>
        void Choose(char tool)
        {
            // The top-right tap opens the bar; the one-second wait comes before the grid tap.
            TestGame.Tap(764, 20);
            TestGame.Seconds(1);
            int index = Tools.IndexOf(tool);
            // Cells are 73 by 94 pixels from x 580, and the tap lands on a cell's centre. For
            // example, 'B' has index 8, so column 2 and row 2 give (762, 235).
            TestGame.Tap(580 + (index % 3) * 73 + 36, (index / 3) * 94 + 47);
            // This top tap further left closes the bar, followed by another second's wait.
            TestGame.Tap(544, 20);
            TestGame.Seconds(1);
        }

        void Paint(int x, int y)
        {
            // Places the cell at (x, 0, y), moves it by the world's draw transform and projects it
            // to screen space.
            Vector3 screen = Renderer.WorldToScreen(Vector3.Transform(new Vector3(x, 0, y), editor.World.DrawTransform));
            TestGame.Tap(screen.X, screen.Y);
        }

        [Fact]
        public void TheTileGridPaintsAndKeepsOneStart()
        {
            // One block tap sets both the grid character and a Block object on the same cell.
            Choose('B');
            Paint(3, 3);
            Assert.Equal('B', TileAt(3, 3));
            Assert.IsType<Block>(ObjectOn(3, 3));

            // Painting a second start clears the first, leaving (2, 2) empty.
            Choose('S');
            Paint(2, 2);
            Paint(5, 5);
            Assert.Equal(' ', TileAt(2, 2));
            Assert.Equal('S', TileAt(5, 5));
        }

        [Fact]
        public void TappingAgainStepsLinksAndTurnsRobots()
        {
            Choose('d');
            Paint(4, 3);
            // Painting a door adds the door object; each further tap on the same cell steps its
            // link id, and two more taps bring it to 2.
            ODoor door = Assert.IsType<ODoor>(ObjectOn(4, 3));
            Paint(4, 3);
            Paint(4, 3);
            Assert.Equal(2, door.LinkId);

            Choose('R');
            Paint(6, 3);
            GameObject robot = ObjectOn(6, 3);
            float facing = robot.Rotation;
            Paint(6, 3);
            // The difference is wrapped into minus pi to pi, so a turn that crosses pi still
            // compares as a quarter turn.
            Assert.Equal(MathHelper.PiOver2, MathHelper.WrapAngle(robot.Rotation - facing), 0.01f);

            // The level that playtest and save use keeps the turn
            string written = (string)typeof(SLevelEditor).GetMethod("BuildLevelDataString", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor, null);
            // BuildLevelDataString is private, hence the reflection call. Only one robot is
            // painted here, so the first robot element under objects is that robot.
            XElement saved = XDocument.Parse(written).Root.Element("objects").Element("robot");
            // The rot attribute is parsed with the invariant culture and compared to within a
            // hundredth of a radian.
            Assert.Equal(robot.Rotation, float.Parse(saved.Attribute("rot").Value, CultureInfo.InvariantCulture), 0.01f);
        }

        [Fact]
        public void ThePropertiesBarNamesTheLevel()
        {
            // The queued answer serves the text prompt that the bottom-centre tap opens.
            TestGame.Answer("Corridor");
            TestGame.Tap(400, 460);
            Assert.True(TestGame.Until(() => editor.LevelName == "Corridor", 2));
            // An empty answer must leave the name as it was rather than blanking it.
            TestGame.Answer("");
            TestGame.Tap(400, 460);
            TestGame.Seconds(0.5f);
            Assert.Equal("Corridor", editor.LevelName);
            TestGame.Answer("Maker");
            // The bottom-left field sets the author the same way.
            TestGame.Tap(100, 460);
            Assert.True(TestGame.Until(() => editor.AuthorName == "Maker", 2));
        }

        [Fact]
        public void SaveWantsStartEndAndAPlaytestThenUploadsAndOpensAgain()
        {
            // A random six-hex-digit suffix keeps the name unique in the store, so later lookups
            // by name find only this level.
            string name = "Saved " + Guid.NewGuid().ToString("N").Substring(0, 6);
            TestGame.Answer(name);
            TestGame.Tap(400, 460);
            TestGame.Until(() => editor.LevelName == name, 2);
            Choose('S');
            Paint(1, 1);
            Tap(Save);
            // With a start tile but no playtest, save stops at this prompt; the whole prompt must
            // be the end of the console output.
            Assert.True(TestGame.Until(() => TestGame.Output.EndsWith("== Playtest ==\nPlease playtest this level to confirm that it is solvable before saving.\nTap the Play icon in the Application Bar.\n1) Ok\nAnswer with a number (Enter: 1):\n"), 2));

            // A playtest without an end tile never ends, so it is left by the back key
            Tap(Play);
            Assert.True(TestGame.Until(() => TestGame.Active is SGame, 2));
            StateManager.SendBack();
            StateManager.SendBack();
            // Two back presses are needed to get from the playtest game back to the editor.
            Assert.True(TestGame.Until(() => TestGame.Active == editor, 2));

            // The end tile sits three cells right of the start, so two seconds of walking right
            // finish the playtest and return to the editor.
            Choose('D');
            Paint(4, 1);
            Tap(Play);
            Assert.True(TestGame.Until(() => TestGame.Active is SGame, 2));
            SGame playtest = (SGame)TestGame.Active;
            // Walking only starts once the player exists and levelInOutTimer is below zero.
            TestGame.Until(() => playtest.World.Player != null && playtest.World.levelInOutTimer < 0, 5);
            TestGame.Walk(1, 0, 2);
            Assert.True(TestGame.Until(() => TestGame.Active == editor, 3));

            TestGame.Answer("Maker");
            Tap(Save);
            // This time save passes its checks; success is read from the console output within
            // five seconds.
            Assert.True(TestGame.Until(() => TestGame.Output.Contains("== Upload complete! =="), 5));
            // The Open icon lights up a frame after the refreshed list comes in
            ApplicationBar.Icon openIcon = (ApplicationBar.Icon)typeof(SLevelEditor).GetField("openIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(editor);
            // openIcon is private and read once by reflection. The wait covers both the refreshed
            // MyLevels list and the icon becoming enabled.
            Assert.True(TestGame.Until(() => LevelDirectory.MyLevels.Any(level => level.Name == name) && openIcon.Enabled, 5));

            // Open lists the player's levels; the saved one comes back as it was painted
            editor.World.Level.SetTile(1, 1, TileTemplate.Templates[' ']);
            // The start was cleared just before, so finding 'S' again after opening shows it came
            // from the stored level.
            Tap(Open);
            Assert.True(TestGame.Until(() => TestGame.Active is SLevelSelect, 2));
            // The +1 turns the zero-based index in MyLevels into the position OnSelect takes.
            int position = LevelDirectory.MyLevels.FindIndex(level => level.Name == name) + 1;
            ((SLevelSelect)TestGame.Active).OnSelect(position);
            Assert.True(TestGame.Until(() => TestGame.Active == editor, 2));
            Assert.Equal('S', TileAt(1, 1));
            Assert.Equal('D', TileAt(4, 1));
            Assert.Equal(name, editor.LevelName);

            // Delete asks first, then removes the opened level from the store
            int id = LevelDirectory.MyLevels.First(level => level.Name == name).Id;
            // The queued 1 confirms the delete prompt.
            TestGame.Answer("1");
            Tap(Delete);
            // The '&' after the id keeps, for example, id 12 from matching a request for id 123,
            // and " 200 " is the logged status.
            Assert.True(TestGame.Until(() => TestGame.Requests.Any(line => line.Contains("DeleteLevel.php?id=" + id + "&") && line.Contains(" 200 ")), 5));
            Assert.True(TestGame.Until(() => !LevelDirectory.MyLevels.Any(level => level.Name == name), 5));
        }

        [Fact]
        public void AnUploadTheStoreRefusesLeavesTheChangesUnsaved()
        {
            Choose('S');
            Paint(1, 1);
            Choose('D');
            Paint(4, 1);
            // The store takes no level without a name
            editor.AuthorName = "Maker";
            editor.LevelName = "";
            // Forcing the private hasBeenTested flag lets save skip the playtest and go straight
            // to the upload.
            typeof(SLevelEditor).GetProperty("hasBeenTested", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(editor, true);
            Tap(Save);
            Assert.True(TestGame.Until(() => TestGame.Output.Contains("== Upload failed =="), 5));
            // The refused upload leaves the private unsavedChanges flag true.
            Assert.True((bool)typeof(SLevelEditor).GetProperty("unsavedChanges", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(editor));
        }

        [Fact]
        public void SaveRefusesALevelWithoutStartOrEnd()
        {
            Choose('D');
            Paint(4, 1);
            // With only an end tile and the playtest flag forced, the spawn check is the one that
            // stops the save.
            typeof(SLevelEditor).GetProperty("hasBeenTested", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(editor, true);
            Tap(Save);
            Assert.True(TestGame.Until(() => TestGame.Output.EndsWith("== Missing tile ==\nYour level does not appear to have a player spawn tile, open the Application Bar and place one in the level\n1) Ok\nAnswer with a number (Enter: 1):\n"), 2));
        }

        [Fact]
        public void OpenIsGreyedWithNoUploadedLevels()
        {
            LevelDirectory.MyLevels.Clear();
            // Raising the update event on an empty list greys Open, so the tap prints nothing and
            // leaves the editor active.
            LevelDirectory.OnLevelsUpdated();
            string before = TestGame.Output;
            Tap(Open);
            TestGame.Seconds(1);
            Assert.Equal(before, TestGame.Output);
            Assert.Same(editor, TestGame.Active);
        }

        [Fact]
        public void BackWithUnsavedChangesAsksOnce()
        {
            Choose('#');
            Paint(3, 3);
            // The queued 2 picks the choice that keeps the editor open.
            TestGame.Answer("2");
            StateManager.SendBack();
            Assert.True(TestGame.Until(() => TestGame.Output.Contains("== Unsaved changes =="), 2));
            TestGame.Seconds(0.5f);
            Assert.Same(editor, TestGame.Active);
            // The changes are still unsaved, yet the second back leaves for the level source menu
            // without a new prompt.
            StateManager.SendBack();
            Assert.True(TestGame.Until(() => TestGame.Active is SLevelSourceMenu, 2));
        }
    }
}
