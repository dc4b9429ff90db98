/*
 * A level browser with four pivot pages: popular, newest, the player's own levels and built-in
 * levels. Each page is drawn by its own level carousel. LoadContent builds the three online
 * carousels from LevelDirectory lists through createSwipey, which parses level XML on demand, asks
 * for the next page near the end of a list, and pushes a game state when a level is selected. Only
 * the pivot's gestures and those of the carousel on the current page are registered, and changing
 * page swaps the carousel gestures. While active, the state listens for directory updates, and
 * Deactivate unsubscribes and disposes the carousels and the pivot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.IsolatedStorage;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;
using Portal_2D.Cameras;
using Portal_2D.States.GUI;
using Portal_2D.Online;

namespace Portal_2D.States
{
    public class SOnlineLevels : State
    {
        /// <summary>
        /// Per-list count of levels that exist, in pivot order. 1000 means "not yet known" and
        /// allows more page fetches.
        /// </summary>
        private int[] maxLevels = { 1000, 1000, 1000, 1000 }; // popular, newest, mine, built-in
        private CamWorld camera;
        public override Camera Camera { get { return camera; } }
        private GUI_Pivot pivot;
        private GUI_LevelSwipey[] pivot_levels;

        public SOnlineLevels()
            : base(Renderer.Game)
        {
        }
        protected override void LoadContent()
        {
            camera = new CamWorld()
            {
                Translation = new Vector3(0, 14, 3.5f),
                Forward = new Vector3(0, -1, -0.2f),
                Up = Vector3.Up
            };

            // Captured by OnPivotChanged to remember which carousel's gestures are registered, so
            // they can be removed before the new page's are added.
            int curLev = 0;
            pivot = new GUI_Pivot()
            {
                OnPivotChanged = pId =>
                    {
                        RemoveGestures(pivot_levels[curLev].Gestures);
                        curLev = pId;
                        AddGestures(pivot_levels[curLev].Gestures);
                    }
            };

            // The built-in carousel gets no LevelProvider or OnSelect here. Its unlock and
            // continue settings are set below.
            GUI_LevelSwipey builtInSwipey = new GUI_LevelSwipey();

            // listId indexes maxLevels, and list is the live LevelDirectory list, so levels
            // fetched later become visible without rebuilding the carousel.
            Func<int, List<LevelDirectory.LevelEntry>, GUI_LevelSwipey> createSwipey = (listId, list) =>
                {
                    Func<int, XElement> levelProvider = levId =>
                        {
                            // Asking for a level within the last three loaded ones starts a page
                            // fetch, unless the list is known to be complete or a fetch is already
                            // running. With 20 loaded, asking for level 18 triggers it. If the
                            // fetch adds nothing, the count is recorded as the maximum, which
                            // stops further requests.
                            if (levId > list.Count - 3 && list.Count != maxLevels[listId] && !LevelDirectory.IsGettingLevels)
                            {
                                int curMaxLevels = list.Count;
                                LevelDirectory.GetNextPage(() =>
                                {
                                    if (curMaxLevels == list.Count)
                                        maxLevels[listId] = list.Count;
                                });
                            }

                            // Level ids are 1-based, so id 1 reads list[0]. Out-of-range ids yield
                            // null.
                            if (levId < 1 || levId > list.Count)
                                return null;

                            // Level data that fails to parse yields null instead of an exception.
                            try
                            {
                                return XDocument.Parse(list[levId - 1].Data).Root;
                            }
                            catch
                            {
                                return null;
                            }
                        };

                    return new GUI_LevelSwipey()
                    {
                        LevelProvider = levelProvider,
                        OnSelect = levId =>
                            {
                                if (levId < 1 || levId > list.Count)
                                    return;

                                // An attempt is registered only for levels that are not among the
                                // player's own levels.
                                if (LevelDirectory.MyLevels != null && !LevelDirectory.MyLevels.Contains(list[levId - 1]))
                                    LevelDirectory.RegisterLevelAttempt(list[levId - 1]);

                                SGame game = new SGame();
                                // The game shares this provider so it can move on through the same
                                // list.
                                game.LevelProvider = levelProvider;
                                game.CurrentLevel = levId;
                                game.OnComplete = () =>
                                {
                                    // After a win, the completion time is registered only if the
                                    // current level is still within the list. CurrentLevel is then
                                    // advanced either way.
                                    LevelDirectory.LevelEntry lev = game.World.CurrentLevel <= list.Count ? list[game.World.CurrentLevel - 1] : null;
                                    if (lev != null)
                                        LevelDirectory.RegisterLevelComplete(lev, game.World.CompleteTime);

                                    game.World.CurrentLevel++;
                                };
                                StateManager.PushState(game);
                            }
                    };
                };

            pivot_levels = new GUI_LevelSwipey[] {
                createSwipey(0, LevelDirectory.PopularLevels),
                createSwipey(1, LevelDirectory.NewestLevels),
                createSwipey(2, LevelDirectory.MyLevels),
                builtInSwipey
            };

            for (int i = 1; i < pivot_levels.Length; i++)
                pivot_levels[i].NerfAnimation();

            // Pivot order matches pivot_levels and maxLevels, so the id that OnPivotChanged
            // receives indexes both arrays.
            pivot.Pivots.Add(new GUI_Pivot.Pivot()
            {
                Name = "popular",
                OnDraw = (rect, gameTime) => DrawLevelSwiper(0, rect, gameTime)
            });
            pivot.Pivots.Add(new GUI_Pivot.Pivot()
            {
                Name = "newest",
                OnDraw = (rect, gameTime) => DrawLevelSwiper(1, rect, gameTime)
            });
            pivot.Pivots.Add(new GUI_Pivot.Pivot()
            {
                Name = "mine",
                OnDraw = (rect, gameTime) => DrawLevelSwiper(2, rect, gameTime)
            });
            pivot.Pivots.Add(new GUI_Pivot.Pivot()
            {
                Name = "built-in",
                OnDraw = (rect, gameTime) => DrawLevelSwiper(3, rect, gameTime)
            });

            // A missing or non-integer UnlockedLevel setting throws and falls back to level 1
            // unlocked.
            try
            {
                builtInSwipey.maxUnlocked = (int)IsolatedStorageSettings.ApplicationSettings["UnlockedLevel"];
            }
            catch
            {
                builtInSwipey.maxUnlocked = 1;
            }
            try
            {
                // ContinueLevel is optional. If it cannot be read, the carousel target keeps its
                // default.
                builtInSwipey.targetCarouselItem = (int)IsolatedStorageSettings.ApplicationSettings["ContinueLevel"];
            }
            catch { }
            // Trial mode caps the unlocked built-in levels at 7.
            if (Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode)
            {
                if (builtInSwipey.maxUnlocked > 7)
                    builtInSwipey.maxUnlocked = 7;
            }
            // Starts the carousel at most two levels before the continue level: with continue
            // level 9, CurrentLevel becomes at least 7.
            if (builtInSwipey.CurrentLevel < builtInSwipey.targetCarouselItem - 2)
                builtInSwipey.CurrentLevel = builtInSwipey.targetCarouselItem - 2;

            AddGestures(pivot.Gestures);
            AddGestures(pivot_levels[pivot.CurrentPivot].Gestures);
            base.LoadContent();
        }

        /// <summary>
        /// Called from each pivot's OnDraw with that page's rectangle. The camera is tilted about X
        /// by π/4 × rect.Y / 480 (rect.Y 240 gives π/8) and then restored. Updating happens here as
        /// well, so a carousel only advances while its page is drawn.
        /// </summary>
        private void DrawLevelSwiper(int swipeyId, Rectangle rect, GameTime gameTime)
        {
            Matrix old_cam = Renderer.Camera;
            Renderer.Camera = Matrix.CreateRotationX(((float)Math.PI) / 4.0f * rect.Y / 480.0f) * old_cam;

            GUI_LevelSwipey swipey = pivot_levels[swipeyId];
            swipey.Update(gameTime);
            swipey.Draw(gameTime);

            Renderer.Camera = old_cam;

            // Clamps the centre level to the range 1 to MaxLevel for the caption.
            int levelId = swipey.CentreLevel;
            if (levelId < 1)
                levelId = 1;
            if (levelId > swipey.MaxLevel)
                levelId = swipey.MaxLevel;

            SpriteBatch spriteBatch = Renderer.BeginSpriteBatch();
            SpriteFont font = Game.Content.Load<SpriteFont>("Fonts/Normal");
            SpriteFont smallFont = Game.Content.Load<SpriteFont>("Fonts/Small");

            string levelname = "Level " + levelId;
            string author = null;

            // The name comes from the level's name element or attribute, and the author is found
            // by parsing its author id. Any failure, or having no provider at all as with built-in
            // levels, keeps "Level n" and no author.
            if (swipey.LevelProvider != null)
            {
                try
                {
                    levelname = swipey.LevelProvider(levelId).ElementOrAttribute("name");
                }
                catch
                {

                }
                try
                {
                    author = LevelDirectory.GetAuthor(int.Parse(swipey.LevelProvider(levelId).ElementOrAttribute("author"))).Name;
                }
                catch
                {
                }
            }

            // Captions fade as the page moves vertically: rect.Y 0 gives full opacity, ±240 gives
            // half, and 480 makes them invisible.
            float visibility = 1.0f - Math.Abs(rect.Y / 480.0f);

            if (author != null)
                spriteBatch.DrawString(smallFont, author,
                    new Vector2(Renderer.Width / 2 - smallFont.MeasureString(author).X / 2.0f,
                        rect.Bottom - font.LineSpacing - 35), Color.Gray * visibility);
            if (levelname != null)
                spriteBatch.DrawString(font, levelname,
                    new Vector2(Renderer.Width / 2 - font.MeasureString(levelname).X / 2.0f,
                        rect.Bottom - font.LineSpacing - 20), Color.White * visibility);

            Renderer.EndSpriteBatch();
        }
        public override void Update(GameTime gameTime)
        {
            pivot.Update(gameTime);
            base.Update(gameTime);
        }
        public override void Draw(GameTime gameTime)
        {
            pivot.Draw(gameTime);
            base.Draw(gameTime);
        }

        /// <summary>
        /// Runs on directory updates. A list whose count differs from its recorded maximum is reset
        /// to 1000 so fetching can resume, and every carousel is then invalidated. The built-in
        /// slot compares against int.MaxValue.
        /// </summary>
        void InvalidateSwipers()
        {
            for (int i = 0; i < maxLevels.Length; i++)
            {
                int newMaxLevels = int.MaxValue;
                switch (i)
                {
                    case 0:
                        newMaxLevels = LevelDirectory.PopularLevels.Count;
                        break;
                    case 1:
                        newMaxLevels = LevelDirectory.NewestLevels.Count;
                        break;
                    case 2:
                        newMaxLevels = LevelDirectory.MyLevels.Count;
                        break;
                }
                if (maxLevels[i] != newMaxLevels)
                    maxLevels[i] = 1000;
            }

            for (int i = 0; i < pivot_levels.Length; i++)
                pivot_levels[i].Invalidate();
        }
        /// <summary>
        /// Subscribes to directory updates only while active and forces every carousel to refresh.
        /// This uses pivot_levels, so LoadContent must already have run.
        /// </summary>
        public override void Activate(NavigationDirection direction)
        {
            base.Activate(direction);

            LevelDirectory.OnLevelsUpdated += InvalidateSwipers;
            for (int i = 0; i < pivot_levels.Length; i++)
                pivot_levels[i].Invalidate();
        }
        /// <summary>
        /// Unsubscribes, then disposes every carousel and the pivot whatever the navigation
        /// direction, including when a game is pushed on top.
        /// </summary>
        public override void Deactivate(NavigationDirection direction)
        {
            LevelDirectory.OnLevelsUpdated -= InvalidateSwipers;
            for (int i = 0; i < pivot_levels.Length; i++)
                pivot_levels[i].Dispose();
            pivot.Dispose();

            base.Deactivate(direction);
        }
    }
}
