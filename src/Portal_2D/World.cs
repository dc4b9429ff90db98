/*
 * Holds the running puzzle level and its game objects, loads levels from a download, a content
 * file or a caller-supplied provider, and updates, collides and draws them each frame. Setting
 * CurrentLevel resets the transition timer and reloads, and LoadLevel keeps the previous level and
 * objects so Draw can slide them out while the new level slides in over one second. Update ticks
 * every object, checks whether the player stands on a 'D' tile to call OnComplete or NextLevel,
 * then applies removals queued by RemoveObject. The collision helpers sweep a box against solid
 * tiles and blocks and return the fraction of a move that is allowed. Particle and billboard-chain
 * systems are loaded once per file name and cached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.ParticleSystem;
using Portal_2D.Objects;
using Portal_2D.Online;
using System.Xml.Linq;
using System.IO;
using System.IO.IsolatedStorage;
using Microsoft.Xna.Framework.GamerServices;
using Portal_2D.States;

namespace Portal_2D
{
    public class World : DrawableGameComponent
    {
        /// <summary>
        /// Removal is deferred to the end of Update, so objects can ask to be removed while Objects
        /// is being iterated, including from AddObject's own portal scan.
        /// </summary>
        private List<GameObject> objectsToRemove = new List<GameObject>();
        /// <summary>
        /// These caches are keyed by content file name, filled on first request and kept across
        /// level loads; Draw updates and draws every cached system each frame.
        /// </summary>
        private Dictionary<string, BilboardChainSystem> bilboardChains = new Dictionary<string, BilboardChainSystem>();
        private Dictionary<string, ParticleSystem> particleSystems = new Dictionary<string, ParticleSystem>();

        /// <summary>
        /// The level and objects shown before the last load are kept only while the slide
        /// transition runs; Draw drops them once levelInOutTimer reaches 1.
        /// </summary>
        private Level oldLevel;
        private List<GameObject> oldObjects;
        public Level Level;

        /// <summary>
        /// A value of 0 or above means a transition is running and counts seconds in Draw; -1 means
        /// it is finished.
        /// </summary>
        public float levelInOutTimer = 0;
        /// <summary>
        /// Copied from Level.Message once the transition passes half a second.
        /// </summary>
        public string levelMessage = "";

        /// <summary>
        /// Stays -1 until a level is set.
        /// </summary>
        private int currentLevel = -1;
        public int CurrentLevel
        {
            get { return currentLevel; }
            // The setter reloads on every assignment, even with the same number, so assigning the
            // current value restarts the level with a fresh transition.
            set
            {
                currentLevel = value;
                levelInOutTimer = 0;
                Reload();
            }
        }

        public List<GameObject> Objects;

        public Player Player;

        /// <summary>
        /// When set, supplies level XML by index and also turns off the unlock progress saved in
        /// NextLevel; when null, levels come from files named "level" plus the index.
        /// </summary>
        public Func<int, XElement> LevelProvider;
        /// <summary>
        /// When set, this replaces NextLevel; Update calls it on every frame in which the player
        /// stands on the goal tile, not just once.
        /// </summary>
        public Action OnComplete;
        /// <summary>
        /// Receives the new Level, or null when loading failed; exceptions it throws are swallowed.
        /// </summary>
        public Action<Level> OnLevelLoad;

        public Matrix DrawTransform
        {
            // Centres the grid on the origin, given that tiles sit at integer coordinates. For
            // example, Width 10 shifts X by -10/2 + 0.5 = -4.5, so tile 0 lands at -4.5 and tile 9
            // at 4.5.
            get { return Matrix.CreateTranslation(-Level.Width / 2f + 0.5f, 0f, -Level.Height / 2f + 0.5f); }
        }

        public float CompleteTime = 0;

        /// <summary>
        /// Makes sure the end-of-trial box is shown at most once per World.
        /// </summary>
        private bool shownTrialMsg = false;

        // Contructor
        public World()
            : base(Game1.Game)
        {
            this.Initialize();
        }

        /// <summary>
        /// Setting the timer to 1 makes the next Draw finish the transition at once, unloading the
        /// old level.
        /// </summary>
        public void CompleteAnimation()
        {
            levelInOutTimer = 1;
        }

        public void AddObject(GameObject obj)
        {
            // Each Player added, other than a Zombie, becomes the tracked Player and replaces any
            // earlier one.
            if (obj is Player && !(obj is Zombie))
                Player = obj as Player;

            // Keeps at most two portals per LinkId. Scanning from newest to oldest, every match
            // after the first is queued for removal. For example, with A (older) and B already
            // present, B counts 1 and A counts 2, so A is removed and the new portal pairs with B.
            // The trim only runs once a Player exists.
            if (obj is Portal)
            {
                int portals = 0;
                if (Player != null)
                    for (int i = Objects.Count - 1; i >= 0; i--)
                    {
                        if (Objects[i] is Portal && (Objects[i] as Portal).LinkId == (obj as Portal).LinkId)
                        {
                            portals++;
                            if (portals >= 2)
                                RemoveObject(Objects[i]);
                        }
                    }
            }

            Objects.Add(obj);
            obj.Load(this);
        }

        public void RemoveObject(GameObject obj)
        {
            // The object is only queued here; Update unloads it and takes it out of Objects after
            // all objects have updated.
            objectsToRemove.Add(obj);
        }

        private void NextLevel()
        {
            // Progress is saved only for built-in levels. If the stored "UnlockedLevel" cannot be
            // read, the default of 1 is used.
            if (LevelProvider == null)
            {
                int unlockedLevel = 1;
                try
                {
                    unlockedLevel = (int)IsolatedStorageSettings.ApplicationSettings["UnlockedLevel"];
                }
                catch
                {
                }

                try
                {
                    // The stored value is only ever raised, to CurrentLevel + 1, and never
                    // lowered; storage errors are ignored.
                    if (unlockedLevel < CurrentLevel + 1)
                        IsolatedStorageSettings.ApplicationSettings["UnlockedLevel"] = CurrentLevel + 1;
                    IsolatedStorageSettings.ApplicationSettings.Save();

                }
                catch
                {
                }
            }

            // In trial mode, from level index 7 upward the level is never incremented: the first
            // call shows the box and later calls do nothing, so the player stays where they are.
            if (CurrentLevel >= 7 && Guide.IsTrialMode)
            {
                if (!shownTrialMsg)
                {
                    shownTrialMsg = true;
                    Guide.BeginShowMessageBox("End of trial", "Sorry, only tutorial levels are included in this trial.\nIf you liked the game, please consider purchasing it now for 17 adition puzzles, a level editor and loads of levels online!",
                        new string[] { "menu", "marketplace" }, 1, MessageBoxIcon.Alert, (ar) =>
                    {
                        // Button 0 sends the state manager back twice. Button 1 opens the
                        // marketplace, with failures ignored. Any other result does nothing.
                        switch (Guide.EndShowMessageBox(ar))
                        {
                            case 0:
                                StateManager.SendBack();
                                StateManager.SendBack();
                                break;

                            case 1:
                                try
                                {
                                    Guide.ShowMarketplace(PlayerIndex.One);
                                }
                                catch
                                {
                                }
                                break;
                        }
                    }, null);
                    return;
                }
            }
            else
                CurrentLevel++;
        }

        public void Reload()
        {
            if (LevelProvider == null)
            {
                LoadLevel("level" + currentLevel);
                return;
            }

            // If the provider returns null, LoadLevel(XElement) leaves Level null and returns
            // false.
            LoadLevel(LevelProvider(currentLevel));
        }

        /// <summary>
        /// Tries LevelDownloader first. Only a callback that runs before LevelDownloader.LoadLevel
        /// returns can set loaded here. Otherwise it falls back to Content\Levels\&lt;name&gt;.txt.
        /// </summary>
        public bool LoadLevel(string name)
        {
            bool loaded = false;

            LevelDownloader.LoadLevel(name, (stream) =>
                {
                    loaded = LoadLevel(stream);
                });

            if (loaded)
                return true;

            try
            {
                if (!loaded)
                    using (var xmlStream = TitleContainer.OpenStream("Content\\Levels\\" + name + ".txt"))
                        return LoadLevel(xmlStream);
            }
            catch
            {
                // Reached when opening or reading the file throws; this clears the level. A file
                // that opens but fails to parse instead makes LoadLevel(Stream) return false, with
                // the current level kept.
                LoadLevel((XElement)null);
            }
            return false;
        }

        public bool LoadLevel(Stream stream)
        {
            try
            {
                // The document must have a root element named "level"; if it does not, Element
                // returns null and the level is cleared. Any parse exception returns false and
                // changes nothing.
                XDocument xmlDoc = XDocument.Load(stream);
                XElement levelXml = xmlDoc.Element("level");
                return LoadLevel(levelXml);
            }
            catch
            {
            }
            return false;
        }

        public bool LoadLevel(XElement levelXml)
        {

            // The level kept from an earlier, unfinished transition is released first, before the
            // current level moves into oldLevel for the slide-out.
            if (oldLevel != null)
            {
                oldLevel.Unload();
            }

            oldLevel = Level;
            if (oldLevel != null)
                oldLevel.IgnoreCacheChanges();

            // Old objects are unloaded now but stay in oldObjects, so Draw can still draw them
            // during the transition.
            oldObjects = Objects;
            if (oldObjects != null)
                for (int i = 0; i < oldObjects.Count; i++)
                {
                    oldObjects[i].Unload();
                }
            // A fresh list must exist before Level.Load, because Load creates objects through
            // RequestGameObjectCreated, which calls AddObject and appends to Objects.
            Objects = new List<GameObject>();
            Level = null;

            // Player is cleared so that AddObject sets it again if the new level creates one;
            // CompleteTime restarts at 0.
            Player = null;
            CompleteTime = 0;

            try
            {
                if (levelXml != null)
                {
                    Level = new Level()
                    {
                        RequestGameObjectCreated = (obj) =>
                        {
                            AddObject(obj);
                        }
                    };
                    Level.Load(levelXml);
                }
            }
            catch (Exception)
            {
                // Any exception drops the level, but objects added before the failure stay in
                // Objects.
                Level = null;
            }

            try
            {
                if (OnLevelLoad != null)
                    OnLevelLoad(Level);
            }
            catch
            {
            }

            return Level != null;
        }

        public void CreateLevel(Point size)
        {
            // Unlike LoadLevel, this neither keeps the previous level for a transition nor resets
            // Player or CompleteTime.
            Level = new Level()
            {
                RequestGameObjectCreated = (obj) =>
                        {
                            AddObject(obj);
                        }
            };
            Level.Create(size);

            Objects = new List<GameObject>();
        }

        /// <summary>
        /// Releases both levels and every cached effect system; game objects are not unloaded here.
        /// </summary>
        public void Unload()
        {
            if (oldLevel != null)
                oldLevel.Unload();

            if (Level != null)
                Level.Unload();

            foreach (var chain in bilboardChains.Values)
            {
                chain.Unload();
            }

            foreach (var system in particleSystems.Values)
            {
                system.Unload();
            }
        }

        // Update
        public override void Update(GameTime gameTime)
        {
            float elapsedTime = gameTime.ElapsedSeconds();

            if (Level != null)
                CompleteTime += elapsedTime;

            // The index loop re-reads Count, so objects added during an update, such as new
            // portals, are also updated in the same frame.
            for (int i = 0; i < Objects.Count; i++)
            {
                Objects[i].Update(gameTime);
            }

            if (Player != null && Level != null)
            {
                int x, y;
                // The player's position is rounded to a tile. Standing on a tile whose template
                // char is 'D' completes the level.
                WorldToSector(Player.Translation, out x, out y);
                Tile tile = Level.GetTileAt(x, y);
                if (tile != null && tile.Template.Char == 'D')
                {
                    if (OnComplete != null)
                    {
                        OnComplete();
                    }
                    else
                        NextLevel();
                }
            }

            // Queued objects are unloaded and removed only after every update and the goal check
            // have run; the queue is then cleared for the next frame.
            for (int i = 0; i < objectsToRemove.Count; i++)
            {
                GameObject gameObject = objectsToRemove[i];
                gameObject.Unload();
                Objects.Remove(gameObject);
            }
            objectsToRemove.Clear();

            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            // Without a level nothing is drawn, and neither the transition timer nor the effect
            // systems advance.
            if (Level == null)
                return;

            Renderer.PushWorld(DrawTransform);
            GraphicsDevice.BlendState = BlendState.AlphaBlend;
            float offset = 0;
            try
            {
                // The transition timer advances here in Draw rather than in Update. offset =
                // SmoothStep(1, 0, t) runs from 1 to 0. For example, at t = 0.5 the offset is 0.5,
                // so the old level is shifted by (0.5 - 1) * 12 = -6 on X and the new one by +6.
                // With no old level the offset stays 0 and the new level is drawn unshifted.
                if (levelInOutTimer >= 0)
                {
                    levelInOutTimer += gameTime.ElapsedSeconds();
                    if (levelInOutTimer > 0.5f && Level != null)
                    {
                        levelMessage = Level.Message;
                    }

                    // After one second the old level is released, the kept references are dropped,
                    // and the timer is set to -1, so this block stops running.
                    if (levelInOutTimer >= 1f)
                    {
                        if (oldLevel != null)
                            oldLevel.Unload();
                        oldLevel = null;
                        oldObjects = null;
                        levelInOutTimer = -1f;
                    }
                    else if (oldLevel != null)
                    {
                        offset = MathHelper.SmoothStep(1f, 0f, levelInOutTimer);
                    }
                }

                if (oldLevel != null)
                {
                    Renderer.PushWorld(Matrix.CreateTranslation((offset - 1) * 12, 0, 0));
                    oldLevel.Draw(gameTime);

                    if (oldObjects != null)
                        for (int i = 0; i < oldObjects.Count; i++)
                        {
                            oldObjects[i].Draw(gameTime);
                        }
                    Renderer.PopWorld();
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // The push and the matching pop further down both test the same offset, so the
                // world stack stays balanced.
                if (offset > 0)
                    Renderer.PushWorld(Matrix.CreateTranslation((offset - 0) * 12, 0, 0));

                // Grinder PreDraw runs with depth testing off and before the level is drawn; the
                // default depth state is then restored for the level.
                GraphicsDevice.DepthStencilState = DepthStencilState.None;
                for (int i = 0; i < Objects.Count; i++)
                {
                    if (Objects[i] is OGrinder)
                        (Objects[i] as OGrinder).PreDraw(gameTime);
                }
                GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                if (Level != null)
                {
                    GraphicsDevice.SamplerStates[0] = SamplerState.AnisotropicWrap;
                    Level.Draw(gameTime);
                }

                // Portal PreDraw runs after the level is drawn. The draw order after that is
                // ordinary objects, then robots, then portals last, so portals are drawn over
                // everything else.
                for (int i = 0; i < Objects.Count; i++)
                {
                    if (Objects[i] is Portal)
                        (Objects[i] as Portal).PreDraw(gameTime);
                }

                for (int i = 0; i < Objects.Count; i++)
                {
                    if (!(Objects[i] is Portal) && !(Objects[i] is ORobot))
                        Objects[i].Draw(gameTime);
                }

                for (int i = 0; i < Objects.Count; i++)
                {
                    if ((Objects[i] is ORobot))
                        Objects[i].Draw(gameTime);
                }

                for (int i = 0; i < Objects.Count; i++)
                {
                    if ((Objects[i] is Portal))
                        Objects[i].Draw(gameTime);
                }

                if (offset > 0)
                    Renderer.PopWorld();
            }
            catch (Exception)
            {
            }

            base.Draw(gameTime);

            // Pops the DrawTransform pushed at the start, so the effect systems below are updated
            // and drawn outside the level's centring transform; each one counts as one draw call.
            Renderer.PopWorld();

            try
            {
                foreach (var chain in bilboardChains.Values)
                {
                    chain.Update(gameTime);
                }

                foreach (var system in particleSystems.Values)
                {
                    system.Update(gameTime);
                }

                foreach (var chain in bilboardChains.Values)
                {
                    chain.Draw(gameTime);
                    Renderer.DrawCalls++;
                }

                foreach (var system in particleSystems.Values)
                {
                    system.Draw(gameTime);
                    Renderer.DrawCalls++;
                }
            }
            catch
            {
            }
        }

        public BilboardChainSystem GetBilboardChainSystem(string systemFile)
        {
            if (!bilboardChains.ContainsKey(systemFile))
            {
                var system = new BilboardChainSystem(Game);
                var document = XDocument.Load(TitleContainer.OpenStream("Content\\" + systemFile + ".xml"));
                var systemRoot = document.Element("system");
                var duration = systemRoot.Attribute("duration");
                var width = systemRoot.Attribute("width");
                var texture = systemRoot.Attribute("texture");
                var gravity = systemRoot.Attribute("gravity");
                var additive = systemRoot.Attribute("additive");
                var fadeMode = systemRoot.Attribute("fademode");

                if (duration != null)
                    system.Duration = float.Parse(duration.Value, CultureInfo.InvariantCulture);

                if (width != null)
                    system.Width = float.Parse(width.Value, CultureInfo.InvariantCulture);

                if (texture != null)
                    system.Texture = Game.Content.Load<Texture2D>(texture.Value);

                if (gravity != null)
                    system.Gravity = Vector3Extension.Parse(gravity.Value);

                if (additive != null)
                    system.Additive = bool.Parse(additive.Value);

                if (fadeMode != null)
                    system.FadeMode = (BilboardChainSystem.FadeModes)Enum.Parse(typeof(BilboardChainSystem.FadeModes), fadeMode.Value, false);

                bilboardChains.Add(systemFile, system);
            }

            return bilboardChains[systemFile];
        }

        /// <summary>
        /// Works like GetBilboardChainSystem, with extra size, startsize, endsize and orientation
        /// attributes; the same parse and cache rules apply.
        /// </summary>
        public ParticleSystem GetParticleSystem(string systemFile)
        {
            if (!particleSystems.ContainsKey(systemFile))
            {
                var system = new ParticleSystem(Game);
                var document = XDocument.Load(TitleContainer.OpenStream("Content\\" + systemFile + ".xml"));
                var systemRoot = document.Element("system");
                var duration = systemRoot.Attribute("duration");
                var size = systemRoot.Attribute("size");
                var startsize = systemRoot.Attribute("startsize");
                var endsize = systemRoot.Attribute("endsize");
                var texture = systemRoot.Attribute("texture");
                var gravity = systemRoot.Attribute("gravity");
                var additive = systemRoot.Attribute("additive");
                var orientation = systemRoot.Attribute("orientation");
                var fadeMode = systemRoot.Attribute("fademode");


                if (duration != null)
                    system.Duration = float.Parse(duration.Value, CultureInfo.InvariantCulture);

                if (size != null)
                    system.Size = float.Parse(size.Value, CultureInfo.InvariantCulture);

                if (startsize != null)
                    system.StartSize = float.Parse(startsize.Value, CultureInfo.InvariantCulture);

                if (endsize != null)
                    system.EndSize = float.Parse(endsize.Value, CultureInfo.InvariantCulture);

                if (texture != null)
                    system.Texture = Game.Content.Load<Texture2D>(texture.Value);

                if (gravity != null)
                    system.Gravity = Vector3Extension.Parse(gravity.Value);

                if (additive != null)
                    system.Additive = bool.Parse(additive.Value);

                // The parsed vector becomes the forward direction of the orientation, with (0, 1,
                // -1), that is Forward plus Up, as the up hint.
                if (orientation != null)
                    system.Orientation = Matrix.CreateWorld(Vector3.Zero, Vector3Extension.Parse(orientation.Value), Vector3.Forward + Vector3.Up);

                if (fadeMode != null)
                    system.FadeMode = (ParticleSystem.FadeModes)Enum.Parse(typeof(ParticleSystem.FadeModes), fadeMode.Value, false);

                particleSystems.Add(systemFile, system);
            }

            return particleSystems[systemFile];
        }

        /// <summary>
        /// Y is ignored. Math.Round rounds halves to even, so 0.5 gives 0, 1.5 gives 2 and 2.5
        /// gives 2.
        /// </summary>
        public void WorldToSector(Vector3 pos, out int pntX, out int pntZ)
        {
            pntX = (int)Math.Round(pos.X);
            pntZ = (int)Math.Round(pos.Z);
        }

        private static Random rand = new Random();

        /// <summary>
        /// Sweeps a box with half-extents size along mov in X and Z against the tiles. It returns
        /// the fraction of mov, from 0 to 1, that can be made before touching a wall, and hitAxis
        /// gives the direction of the nearest hit, or zero when nothing hits.
        /// </summary>
        public float GetPossibleMovement(Vector3 pos, Vector3 mov, Vector3 size, out Vector3 hitAxis)
        {
            Vector3 start = new Vector3(
                pos.X - size.X,
                pos.Y - size.Y,
                pos.Z - size.Z);

            Vector3 end = pos + size;

            // The box's bounds are stretched in the direction of motion only, so they cover every
            // point the box passes.
            if (mov.X < 0)
                start.X += mov.X;
            else
                end.X += mov.X;

            if (mov.Z < 0)
                start.Z += mov.Z;
            else
                end.Z += mov.Z;

            // Rounding both corners gives the inclusive range of tiles that the swept box can
            // touch.
            int x, z;
            WorldToSector(start, out x, out z);
            int xmax, zmax;
            WorldToSector(end, out xmax, out zmax);

            float possibleMovement = 1;
            hitAxis = Vector3.Zero;
            for (int xx = x; xx <= xmax; xx++)
                for (int zz = z; zz <= zmax; zz++)
                {
                    Tile tileAt = Level.GetTileAt(xx, zz);
                    // A null tile, such as one outside the level, blocks movement just like a
                    // solid tile.
                    if (tileAt == null ||
                        tileAt.SolidOverride ||
                        tileAt.Template != null && tileAt.Template.Solid)
                    {
                        Vector3 center = new Vector3(xx, 0, zz);

                        // The 1e-4 margin keeps a box that only touches a tile face from counting
                        // as overlapping. A tile whose centre lies behind the mover on a moving
                        // axis is ignored.
                        if (center.X - 0.5f < end.X - 1e-4f &&
                            center.Z - 0.5f < end.Z - 1e-4f &&
                            center.X + 0.5f > start.X + 1e-4f &&
                            center.Z + 0.5f > start.Z + 1e-4f &&

                            !(mov.X > 0 && center.X < pos.X) && // Cannot hit from wrong side if moving
                            !(mov.X < 0 && center.X > pos.X) &&
                            !(mov.Z > 0 && center.Z < pos.Z) &&
                            !(mov.Z < 0 && center.Z > pos.Z))
                        {
                            float possible = 0;

                            Vector3 axis = Vector3.Zero;
                            // Distance is the gap between the tile face and the box face, divided
                            // by the move. For example, with pos.X 0, size.X 0.3, mov.X 1 and a
                            // tile at X 1, xDif = 1 - 0 - 0.8 = 0.2, so 0.2 of the move is
                            // allowed. When both axes move, the larger ratio wins and the axis is
                            // reported as Z.
                            if (mov.X != 0)
                            {
                                axis = new Vector3(mov.X < 0 ? -1 : 1, 0, 0);
                                float xDif = center.X - pos.X - ((mov.X < 0 ? -1 : 1) * (0.5f + size.X));
                                if ((xDif < 0) == (mov.X < 0) && xDif / mov.X > possible)
                                    possible = xDif / mov.X;
                            }
                            if (mov.Z != 0)
                            {
                                axis = new Vector3(0, 0, mov.Z < 0 ? -1 : 1);
                                float zDif = center.Z - pos.Z - ((mov.Z < 0 ? -1 : 1) * (0.5f + size.Z));
                                if ((zDif < 0) == (mov.Z < 0) && zDif / mov.Z > possible)
                                    possible = zDif / mov.Z;
                            }

                            // The smallest fraction over all tiles wins, together with its axis.
                            if (possible < possibleMovement)
                            {
                                possibleMovement = possible;
                                hitAxis = axis;
                            }
                        }
                    }
                }

            return possibleMovement;
        }

        /// <summary>
        /// Works like GetPossibleMovement, but against Block objects, and it pushes them as a side
        /// effect. Each overlapping block is moved by the share of the remaining motion that it can
        /// take, as limited by tiles and, through recursion, by further blocks. That share raises
        /// the fraction the mover may go. A block exactly at pos is skipped, which also keeps a
        /// recursing block from testing itself. Unlike the tile version, there is no filter for
        /// blocks behind the mover.
        /// </summary>
        public float GetPossibleMovementBlocks(Vector3 pos, Vector3 mov, Vector3 size, out Vector3 hitAxis)
        {
            Vector3 start = new Vector3(
                pos.X - size.X,
                pos.Y - size.Y,
                pos.Z - size.Z);

            Vector3 end = pos + size;

            if (mov.X < 0)
                start.X += mov.X;
            else
                end.X += mov.X;

            if (mov.Z < 0)
                start.Z += mov.Z;
            else
                end.Z += mov.Z;

            float possibleMovement = 1;
            hitAxis = Vector3.Zero;
            for (int i = 0; i < Objects.Count; i++)
            {
                GameObject obj = Objects[i];
                if (obj is Block && obj.Translation != pos)
                {
                    var tAt = obj.Translation;
                    if (tAt.X - 0.5f < end.X - 1e-4f &&
                        tAt.Z - 0.5f < end.Z - 1e-4f &&
                        tAt.X + 0.5f > start.X + 1e-4f &&
                        tAt.Z + 0.5f > start.Z + 1e-4f)
                    {
                        float possible = 0;

                        Vector3 axis = Vector3.Zero;
                        if (mov.X != 0)
                        {
                            axis = new Vector3(mov.X < 0 ? -1 : 1, 0, 0);
                            float xDif = tAt.X - pos.X - ((mov.X < 0 ? -1 : 1) * (0.5f + size.X));
                            if ((xDif < 0) == (mov.X < 0) && xDif / mov.X > possible)
                                possible = xDif / mov.X;
                        }
                        if (mov.Z != 0)
                        {
                            axis = new Vector3(0, 0, mov.Z < 0 ? -1 : 1);
                            float zDif = tAt.Z - pos.Z - ((mov.Z < 0 ? -1 : 1) * (0.5f + size.Z));
                            if ((zDif < 0) == (mov.Z < 0) && zDif / mov.Z > possible)
                                possible = zDif / mov.Z;
                        }
                        Vector3 hit;
                        // ms starts as the motion left once the mover reaches the block, is scaled
                        // by the block's own tile check, and then, if still positive, by a
                        // recursive check that may push further blocks.
                        float ms = 1 - possible;
                        float test = GetPossibleMovement(tAt, mov * ms, new Vector3(0.5f, 0.5f, 0.5f), out hit);
                        ms *= test;

                        float possible2;
                        if (ms > 0)
                        {
                            possible2 = GetPossibleMovementBlocks(tAt, mov * (1 - possible), new Vector3(0.5f, 0.5f, 0.5f), out hit);
                            ms *= possible2;
                        }

                        // ms is the share of mov that the block can still go. Example: possible
                        // 0.2 and ms 0.4 give 0.6. The block is moved by mov * 0.4, and the mover
                        // may go 60%.
                        float newPossible = possible + ms;
                        obj.Translation += mov * (newPossible - possible);
                        possible = newPossible;

                        if (possible < possibleMovement)
                        {
                            possibleMovement = possible;
                            hitAxis = axis;
                        }
                    }

                }
            }

            return possibleMovement;
        }

        /// <summary>
        /// Moves each MoveableObject whose rounded tile equals the tile at pos + mov, if it can be
        /// pushed and CanMove allows the X/Z move. It returns true if any object moved.
        /// </summary>
        public bool PushAnyBlocks(Vector3 pos, Vector3 mov, Vector3 size)
        {
            int fx, fz;
            WorldToSector(pos + mov, out fx, out fz);
            bool ret = false;
            for (int i = 0; i < Objects.Count; i++)
            {
                GameObject gObj = Objects[i];
                if (gObj is MoveableObject)
                {
                    var obj = gObj as MoveableObject;
                    int x, z;
                    WorldToSector(gObj.Translation, out x, out z);

                    if (x == fx && z == fz)
                    {
                        Vector2 mov2 = new Vector2(mov.X, mov.Z);
                        if (obj.CanBePushed && obj.CanMove(mov2, true))
                        {
                            obj.Move(mov2);
                            ret = true;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns a translation by move. If the step crosses an opened portal's plane from front
        /// to back, within 0.5 of its centre along its Right axis, and the portal has a
        /// destination, the translation is followed by the portal-to-portal transform, carrying the
        /// mover to the other portal. The first matching portal in Objects wins.
        /// </summary>
        public Matrix GetMovementTransform(Vector3 pos, Vector3 move)
        {
            if (move == Vector3.Zero)
                return Matrix.Identity;

            for (int i = 0; i < Objects.Count; i++)
            {
                GameObject obj = Objects[i];
                if (obj is Portal)
                {
                    var portal = obj as Portal;
                    if (portal.Opened)
                    {
                        var objPos = Objects[i].Translation;
                        var backv = Objects[i].Transform.Forward;
                        var upv = Objects[i].Transform.Right;
                        float backDist = Vector3.Dot(backv, pos - objPos);
                        float backDistM = Vector3.Dot(backv, pos + move - objPos);
                        float upDist = Vector3.Dot(upv, pos + move / 2 - objPos);

                        // For example, backDist 0.1 before the step and backDistM -0.1 after it
                        // mean the move passes through the plane from its Forward side.
                        if (backDist >= 0 && backDistM < 0 && Math.Abs(upDist) < 0.5f && portal.DestinationPortal != null)
                        {
                            var transform = portal.GetTransformToPortal(portal.DestinationPortal);
                            return Matrix.CreateTranslation(move) * transform;
                        }
                    }
                }
            }

            return Matrix.CreateTranslation(move);
        }
    }
}
