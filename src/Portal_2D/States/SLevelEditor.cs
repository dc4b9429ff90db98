/*
 * A touch-driven level editor: the player paints tile templates onto the World's grid, relinks
 * switches and doors, turns robots, playtests, and uploads to or reopens levels from
 * LevelDirectory. The constructor's two gestures split input by score: taps on the bottom
 * properties bar open author or level-name prompts, and other touches paint through SetTile.
 * LoadContent builds the World, the camera, the tile-picker grid and the application bar's Save,
 * Open, Playtest and Delete icons, so it must run before Update or Draw. The unsavedChanges and
 * hasBeenTested flags drive the Save icon's enabled state and the Play icon's texture. Save
 * requires a playtest since the last edit, a start tile, an end tile, an author and a name, and
 * then uploads the XML built by BuildLevelDataString.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;

using Portal_2D.Cameras;
using Portal_2D.Objects;
using Portal_2D.States;
using Portal_2D.Online;
using Portal_2D.States.GUI;

namespace Portal_2D.States
{
    /// <summary>
    /// Editor screen state; its Camera is the CamWorld that UpdateCameraPosition points straight
    /// down at the level.
    /// </summary>
    public class SLevelEditor : State
    {
        /// <summary>
        /// Drag-linking state used by SetTile: -1 when no paint drag is running, -2 from the start
        /// of a drag until its first SetTile, then either the link id (0..3) chosen on that first
        /// tile, which is applied to every later linked object in the drag, or -15, which blocks
        /// further relinking and robot turning for the rest of the drag.
        /// </summary>
        int selectedLinkId = -1;

        public World World;
        GUI_IconGrid tileGrid;
        ApplicationBar appBar;
        /// <summary>
        /// Kept by Draw so the app bar's OnExpanded handler, which gets only a rectangle, can pass
        /// a GameTime on to the tile grid.
        /// </summary>
        GameTime gameTime;

        /// <summary>
        /// Starts true and is cleared whenever unsavedChanges is set to true; only a finished
        /// playtest sets it back to true. The setter refreshes the Play icon only when the value
        /// actually changes.
        /// </summary>
        private bool _hasBeenTested = true;
        private bool hasBeenTested
        {
            get
            {
                return _hasBeenTested;
            }
            set
            {
                if (_hasBeenTested == value)
                    return;
                _hasBeenTested = value;
                UpdatePlayIcon();
            }
        }
        /// <summary>
        /// Chooses among three Play textures: the plain one while nothing is unsaved, otherwise a
        /// tested or untested variant depending on hasBeenTested. The null check covers setter
        /// calls made before LoadContent has created the icon.
        /// </summary>
        void UpdatePlayIcon()
        {
            if (playIcon != null)
                playIcon.Texture = (!unsavedChanges) 
                    ? Game.Content.Load<Texture2D>("Icons/appbar.transport.play.rest")
                    : (hasBeenTested ? Game.Content.Load<Texture2D>("Icons/appbar.transport.play.rest.tested") : Game.Content.Load<Texture2D>("Icons/appbar.transport.play.rest.untested"));
        }

        TileTemplate selectedTemplate;
        bool _unsavedChanges = false;
        /// <summary>
        /// Setting true also clears hasBeenTested, so every edit requires a new playtest before
        /// Save accepts it; setting false leaves hasBeenTested alone. There is no equality
        /// early-out, so each assignment refreshes both icons.
        /// </summary>
        bool unsavedChanges
        {
            get
            {
                return _unsavedChanges;
            }
            set
            {
                if (value)
                    hasBeenTested = false;
                _unsavedChanges = value;
                // Save is enabled only while there is something to save; the null check covers
                // assignments made before the icon exists.
                if (saveIcon != null)
                    saveIcon.Enabled = _unsavedChanges;
                UpdatePlayIcon();
            }
        }

        /// <summary>
        /// The directory entry opened through Open. While it is non-null, Save passes its Id to
        /// UploadLevel and Delete removes it; Delete sets it back to null, so the next Save uploads
        /// without an Id.
        /// </summary>
        Online.LevelDirectory.LevelEntry curLevel = null;
        private ApplicationBar.Icon deleteIcon;
        private ApplicationBar.Icon saveIcon;

        /// <summary>
        /// Bottom strip 40 pixels tall that leaves the rightmost 72 pixels free, the same margins
        /// UpdateCameraPosition keeps clear. On an 800x480 screen it is (0, 440, 728, 40).
        /// </summary>
        public Rectangle PropertiesBarRect
        {
            get
            {
                return new Rectangle(0, Renderer.Height - 40, Renderer.Width - 72, 40);
            }
        }

        /// <summary>
        /// Left third of the bar, the author tap target. For a bar width of 728 this gives width
        /// 242.
        /// </summary>
        public Rectangle PropertiesAuthorRect
        {
            get
            {
                Rectangle r = PropertiesBarRect;
                r.Width /= 3;
                return r;
            }
        }

        /// <summary>
        /// Rest of the bar after the author third. For a bar width of 728 this gives X 242 and
        /// width 485 (1456 / 3 in integer math).
        /// </summary>
        public Rectangle PropertiesNameRect
        {
            get
            {
                Rectangle r = PropertiesBarRect;
                r.X += r.Width / 3;
                r.Width = r.Width * 2 / 3;
                return r;
            }
        }

        Cameras.CamWorld camera;
        public override Camera Camera { get { return camera; } }

        ApplicationBar.Icon openIcon, playIcon;

        /// <summary>
        /// Override typed by the user. When it is unset, the getter falls back to
        /// LevelDirectory.LocalAuthor's name, and returns null only when neither exists; that null
        /// is what makes saveLevel prompt for an author.
        /// </summary>
        string _authorName;
        string authorName
        {
            get
            {
                if (_authorName != null)
                    return _authorName;
                if (Online.LevelDirectory.LocalAuthor == null)
                    return null;
                return Online.LevelDirectory.LocalAuthor.Name;
            }
            set
            {
                // Only a real change marks the level unsaved, so re-entering the same alias does
                // not invalidate a playtest.
                if (_authorName == value)
                    return;
                _authorName = value;
                unsavedChanges = true;
            }
        }

        /// <summary>
        /// Display and upload form of the author, with "Unknown" standing in for null. It is also
        /// the default text of the author prompt.
        /// </summary>
        public string AuthorName
        {
            get
            {
                if (authorName == null)
                    return "Unknown";
                return authorName;
            }
            set
            {
                authorName = value;
            }
        }
        /// <summary>
        /// Null until the user names the level or a level is opened. saveLevel checks this field
        /// rather than LevelName, so an unnamed level still prompts for a name even though the bar
        /// shows "Unnamed".
        /// </summary>
        string levelName;
        public string LevelName
        {
            get
            {
                if (levelName == null)
                    return "Unnamed";
                return levelName;
            }
            set
            {
                if (levelName == value)
                    return;
                levelName = value;
                unsavedChanges = true;
            }
        }

        /// <summary>
        /// Registers two competing gestures; the gesture system compares their Score results, so a
        /// short tap on the properties bar (score 1) beats painting (0.5), and a longer drag there
        /// (0.1) loses to painting.
        /// </summary>
        public SLevelEditor()
            : base(Renderer.Game)
        {
            gestures.Add(new Gesture()
            {
                Score = performance =>
                {
                    // Multi-touch is never treated as a bar tap.
                    if (performance.TouchCount > 1)
                        return 0;
                    if (!PropertiesBarRect.Contains(performance.Touches[0].Position.ToPoint()))
                        return 0;
                    // A drag of at least 16 pixels stops counting as a tap: a move of (10, 12)
                    // gives 244 and still scores 1, while (12, 12) gives 288 and scores 0.1.
                    if (performance.DragDistance.LengthSquared() >= 16 * 16)
                        return 0.1f;
                    return 1;
                },
                Perform = performance =>
                {
                    // Drops the tap once the finger wanders past 16 pixels, so lifting it later
                    // opens no prompt.
                    if (performance.DragDistance.LengthSquared() > 16 * 16)
                        performance.CancelGesture();
                },
                EndPerformance = performance =>
                {
                    var authorRect = PropertiesAuthorRect;
                    if (authorRect.Contains(performance.Touches[0].Position.ToPoint()))
                    {
                        // A null continuation, because a tap on the bar only edits the value and
                        // does not resume a save.
                        RequestAuthor(null);
                        return;
                    }

                    var nameRect = PropertiesNameRect;
                    if (nameRect.Contains(performance.Touches[0].Position.ToPoint()))
                    {
                        RequestName(null);
                        return;
                    }
                }
            });
            // Fallback gesture that paints the selected template under the finger; its constant
            // 0.5 score lets the bar gesture win on taps.
            gestures.Add(new Gesture()
            {
                Score = performance =>
                {
                    return 0.5f;
                },
                BeginPerformance = performance =>
                {
                    // Marks the first tile of this drag as not yet handled, which is what SetTile
                    // uses to decide on link cycling.
                    selectedLinkId = -2;
                },
                Perform = performance =>
                {
                    Vector2 screenPos = performance.Touches[0].Position;

                    Matrix cam = Renderer.Camera;
                    // The offset from cam.Translation to the unprojected screen point at depth 1
                    // is the direction of the touch ray.
                    Vector3 camOffset = Renderer.ScreenToWorld(new Vector3(screenPos, 1)) - cam.Translation;
                    // Scaling the ray by Translation.Y / offset.Y and subtracting it from
                    // Translation gives the point where the ray's Y is zero, the plane the grid is
                    // tested on.
                    camOffset = cam.Translation - camOffset * cam.Translation.Y / camOffset.Y;
                    // Undoes the World's draw transform so WorldToSector receives level-space
                    // coordinates.
                    camOffset = Vector3.Transform(camOffset, Matrix.Invert(World.DrawTransform));

                    int tx, ty;
                    World.WorldToSector(camOffset, out tx, out ty);
                    // Clamps to the grid so touches beyond the level paint the nearest edge tile;
                    // with a width of 12, a tx of 15 becomes 11 and -3 becomes 0.
                    if (tx < 0)
                        tx = 0;
                    else if (tx >= World.Level.Width)
                        tx = World.Level.Width - 1;
                    if (ty < 0)
                        ty = 0;
                    else if (ty >= World.Level.Height)
                        ty = World.Level.Height - 1;

                    // Only one start tile is allowed: every existing 'S' is reset to floor before
                    // the new one is placed.
                    if (selectedTemplate.Char == 'S')
                        GetTiles(startTile =>
                        {
                            SetTile(startTile.X, startTile.Y, TileTemplate.Templates[' ']);
                        }, 'S');

                    SetTile(tx, ty, selectedTemplate);
                },
                EndPerformance = performance =>
                {
                    selectedLinkId = -1;
                }
            });
        }

        /// <summary>
        /// Calls with for each grid position whose template Char equals c, scanning column by
        /// column. Tiles with a null template are skipped, so they never match, not even for ' '.
        /// It also serves as an existence test through flag-setting callbacks.
        /// </summary>
        void GetTiles(Action<Point> with, char c)
        {
            int w = World.Level.Width;
            int h = World.Level.Height;

            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                {
                    Tile t = World.Level.GetTileAt(x, y);
                    if (t.Template == null)
                        continue;
                    if (t.Template.Char != c)
                        continue;

                    with(new Point(x, y));
                }
        }

        /// <summary>
        /// Builds the editor in order: camera, World and default level, tile picker, app bar and
        /// its icons, and only then the initial flag state, so the property setters find the icons
        /// already created.
        /// </summary>
        protected override void LoadContent()
        {
            camera = new CamWorld();

            World = new World();
            // A new editor session starts from a fresh level sized by Point(12, 7), with Wall as
            // the painting template.
            World.CreateLevel(new Point(12, 7));

            selectedTemplate = TileTemplate.Templates['#'];

            // Each icon's IsSelected reads selectedTemplate.Char, so the highlight follows
            // whatever template the paint gesture will use; OnSelect only swaps that template.
            // Every char used here must exist in TileTemplate.Templates.
            tileGrid = new GUI_IconGrid()
            {
                Icons = new GUI_IconGrid.Icon[]
                {
                    new GUI_IconGrid.Icon()
                    {
                        GetName = () => "Start",
                        GetIcon = () => Game.Content.Load<Texture2D>("Icons/Tiles/Grid"),
                        IsSelected = () => selectedTemplate.Char == 'S',
                        OnSelect = () => selectedTemplate = TileTemplate.Templates['S']
                    },
                    new GUI_IconGrid.Icon()
                    {
                        GetName = () => "End",
                        GetIcon = () => Game.Content.Load<Texture2D>("Icons/Tiles/End"),
                        IsSelected = () => selectedTemplate.Char == 'D',
                        OnSelect = () => selectedTemplate = TileTemplate.Templates['D']
                    },
                    new GUI_IconGrid.Icon()
                    {
                        GetName = () => "Floor",
                        GetIcon = () => Game.Content.Load<Texture2D>("Icons/Tiles/Plain"),
                        IsSelected = () => selectedTemplate.Char == ' ',
                        OnSelect = () => selectedTemplate = TileTemplate.Templates[' ']
                    },
                    new GUI_IconGrid.Icon()
                    {
                        GetName = () => "Wall",
                        GetIcon = () => Game.Content.Load<Texture2D>("Icons/Tiles/Wall"),
                        IsSelected = () => selectedTemplate.Char == '#',
                        OnSelect = () => selectedTemplate = TileTemplate.Templates['#']
                    },
                    new GUI_IconGrid.Icon()
                    {
                        GetName = () => "NoPortal",
                        GetIcon = () => Game.Content.Load<Texture2D>("Icons/Tiles/Wall_NoPortal"),
                        IsSelected = () => selectedTemplate.Char == '%',
                        OnSelect = () => selectedTemplate = TileTemplate.Templates['%']
                    },
                    new GUI_IconGrid.Icon()
                    {
                        GetName = () => "Pit",
                        GetIcon = () => Game.Content.Load<Texture2D>("Icons/Tiles/Pit"),
                        IsSelected = () => selectedTemplate.Char == '@',
                        OnSelect = () => selectedTemplate = TileTemplate.Templates['@']
                    },
                    new GUI_IconGrid.Icon()
                    {
                        GetName = () => "Grinder",
                        GetIcon = () => Game.Content.Load<Texture2D>("Icons/Tiles/Grinder"),
                        IsSelected = () => selectedTemplate.Char == 'O',
                        OnSelect = () => selectedTemplate = TileTemplate.Templates['O']
                    },
                    new GUI_IconGrid.Icon()
                    {
                        GetName = () => "Robot",
                        GetIcon = () => Game.Content.Load<Texture2D>("Icons/Tiles/Robot"),
                        IsSelected = () => selectedTemplate.Char == 'R',
                        OnSelect = () => selectedTemplate = TileTemplate.Templates['R']
                    },
                    new GUI_IconGrid.Icon()
                    {
                        GetName = () => "Block",
                        GetIcon = () => Game.Content.Load<Texture2D>("Icons/Tiles/Block"),
                        IsSelected = () => selectedTemplate.Char == 'B',
                        OnSelect = () => selectedTemplate = TileTemplate.Templates['B']
                    },
                    new GUI_IconGrid.Icon()
                    {
                        GetName = () => "Door",
                        GetIcon = () => Game.Content.Load<Texture2D>("Icons/Tiles/Door"),
                        IsSelected = () => selectedTemplate.Char == 'd',
                        OnSelect = () => selectedTemplate = TileTemplate.Templates['d']
                    },
                    new GUI_IconGrid.Icon()
                    {
                        GetName = () => "Button",
                        GetIcon = () => Game.Content.Load<Texture2D>("Icons/Tiles/Button"),
                        IsSelected = () => selectedTemplate.Char == 's',
                        OnSelect = () => selectedTemplate = TileTemplate.Templates['s']
                    },
                    new GUI_IconGrid.Icon()
                    {
                        GetName = () => "Laser",
                        GetIcon = () => Game.Content.Load<Texture2D>("Icons/Tiles/Laser"),
                        IsSelected = () => selectedTemplate.Char == 'L',
                        OnSelect = () => selectedTemplate = TileTemplate.Templates['L']
                    },
                    new GUI_IconGrid.Icon()
                    {
                        GetName = () => "Gun",
                        GetIcon = () => Game.Content.Load<Texture2D>("Icons/Tiles/Gun"),
                        IsSelected = () => selectedTemplate.Char == 'G',
                        OnSelect = () => selectedTemplate = TileTemplate.Templates['G']
                    },
                }
            };

            appBar = new ApplicationBar()
            {
                ExpandSize = 220,
                Orientation = ApplicationBar.OrientationE.Vertical
            };
            // Lays the tile grid out in the expanded bar area and draws it there. The width is
            // forced to 220 to match ExpandSize, and the GameTime comes from the last Draw.
            appBar.OnExpanded += rect =>
            {
                rect.Width = 220;
                tileGrid.BoundingRectangle = rect;
                tileGrid.Update(gameTime);
                tileGrid.Draw(gameTime);
            };
            // The grid's gestures are registered only while the bar is open, so taps on the grid
            // are ignored once it closes.
            appBar.OnOpen += () =>
            {
                AddGestures(tileGrid.Gestures);
            };
            appBar.OnClose += () =>
            {
                RemoveGestures(tileGrid.Gestures);
            };

            // Declared first and then assigned so the lambda can pass itself to RequestAuthor and
            // RequestName; once a prompt is accepted, the save restarts from the top and re-runs
            // every check.
            Action saveLevel = null;
            saveLevel = () =>
            {
                {
                    bool hasStart = false;
                    bool hasEnd = false;

                    // Both scans only set flags; any 'S' tile marks hasStart, and any 'D' tile
                    // marks hasEnd.
                    GetTiles(a => { hasStart = true; }, 'S');
                    GetTiles(a => { hasEnd = true; }, 'D');

                    if (!hasStart)
                    {
                        Guide.BeginShowMessageBox("Missing tile", "Your level does not appear to have a player spawn tile, open the Application Bar and place one in the level", new string[] { "Ok" }, 0, MessageBoxIcon.Alert, null, null);
                        return;
                    }

                    if (!hasEnd)
                    {
                        Guide.BeginShowMessageBox("Missing tile", "Your level does not appear to have a level end tile, open the Application Bar and place one in the level", new string[] { "Ok" }, 0, MessageBoxIcon.Alert, null, null);
                        return;
                    }
                }

                // The author is checked through the fallback-aware field, so a local directory
                // author is enough and no prompt appears.
                if (authorName == null)
                {
                    RequestAuthor(saveLevel);
                    return;
                }
                if (levelName == null)
                {
                    RequestName(saveLevel);
                    return;
                }
 
                // Only a successful upload leaves the level saved.
                Action<bool> onSaved = success =>
                {
                    Guide.BeginShowMessageBox(success ? "Upload complete!" : "Upload failed", success ? "Your level was successfully uploaded" : "Your level could not be uploaded, please try again later", new string[] { "Ok" }, 0, MessageBoxIcon.Alert, null, null);
                    if (success) unsavedChanges = false;
                };

                // An opened level is uploaded with its Id; otherwise the upload carries no Id.
                if (curLevel != null)
                    LevelDirectory.UploadLevel(BuildLevelDataString(), AuthorName, LevelName, onSaved, curLevel.Id);
                else
                    LevelDirectory.UploadLevel(BuildLevelDataString(), AuthorName, LevelName, onSaved);
            };

            appBar.Icons.Add(saveIcon = new ApplicationBar.Icon()
            {
                Name = "Save",
                OnSelect = a =>
                    {
                        // Save is refused until a playtest has finished since the last change; the
                        // Save icon itself is disabled whenever nothing is unsaved.
                        if (!hasBeenTested)
                            Guide.BeginShowMessageBox("Playtest", "Please playtest this level to confirm that it is solvable before saving.\nTap the Play icon in the Application Bar.", new string[] { "Ok" }, 0, MessageBoxIcon.Alert, null, null);
                        else
                            saveLevel();
                    },
                Texture = Game.Content.Load<Texture2D>("Icons/appbar.save.rest")
            });

            appBar.Icons.Add(openIcon = new ApplicationBar.Icon()
            {
                Name = "Open",
                OnSelect = a =>
                {
                    // Opening is offered only when the user has uploaded levels; UpdateLoadIcon
                    // also disables the icon in that case.
                    if (LevelDirectory.MyLevels.Count <= 0)
                    {
                        Guide.BeginShowMessageBox("No levels", "You have not uploaded any levels to open", new string[] { "Ok" }, 0, MessageBoxIcon.Alert, null, null);
                        return;
                    }

                    // Level ids given to SLevelSelect are 1-based positions in MyLevels; ids out
                    // of range yield null instead of an XML root.
                    SLevelSelect levelSelect = new SLevelSelect(levId =>
                    {
                        if (levId < 1 || levId > LevelDirectory.MyLevels.Count)
                            return null;
                        return XDocument.Parse(LevelDirectory.MyLevels[levId - 1].Data).Root;
                    });
                    levelSelect.OnSelect = levId =>
                    {
                        // Only the name and tile data are taken from the entry; the author keeps
                        // its current value.
                        var entry = LevelDirectory.MyLevels[levId - 1];
                        curLevel = entry;
                        deleteIcon.Enabled = true;

                        // The LevelName setter marks the level unsaved and clears hasBeenTested;
                        // the later unsavedChanges = false restores the saved state, so the level
                        // starts clean.
                        LevelName = entry.Name;
                        World.LoadLevel(XDocument.Parse(entry.Data).Root);
                        World.CompleteAnimation();
                        unsavedChanges = false;
                        UpdateCameraPosition();
                        // Returns to the editor only if the selection screen is still on top.
                        if (levelSelect.Active)
                            StateManager.SendBack();
                    };
                    StateManager.PushState(levelSelect);
                },
                Texture = Game.Content.Load<Texture2D>("Icons/appbar.folder.rest")
            });

            appBar.Icons.Add(playIcon = new ApplicationBar.Icon()
            {
                Name = "Playtest",
                OnSelect = a =>
                    {
                        // The playtest runs the same XML that Save would upload, so what gets
                        // tested matches what gets uploaded.
                        string data = BuildLevelDataString();
                        if (data == null)
                            return;

                        // LevelProvider ignores the requested level number and reparses the same
                        // string, so any level index gives this one level.
                        SGame gamePlay = new SGame()
                        {
                            LevelProvider = level => XDocument.Parse(data).Root,
                            CurrentLevel = 1
                        };
                        // Only finishing the level counts as a playtest; the editor comes back
                        // only if the game state is still active.
                        gamePlay.OnComplete = () =>
                        {
                            hasBeenTested = true;
                            if (gamePlay.Active)
                                StateManager.ActiveState = this;
                        };
                        StateManager.PushState(gamePlay);
                    },
                Texture = Game.Content.Load<Texture2D>("Icons/appbar.transport.play.rest")
            });

            appBar.Icons.Add(deleteIcon = new ApplicationBar.Icon()
            {
                Name = "Delete",
                OnSelect = a =>
                {
                    // Button 0 is "Ok"; a dismissed box gives a null result, which ?? maps to -1,
                    // so nothing is deleted. The level stays open and is treated as unsaved online
                    // from then on.
                    Guide.BeginShowMessageBox("Delete level?", "If you proceed, this level will be deleted from the online level store. It will remain open in the level editor.", new string[] { "Ok", "Cancel" }, 0, MessageBoxIcon.Warning, ar =>
                    {
                        int? result = Guide.EndShowMessageBox(ar);
                        if ((result ?? -1) == 0)
                        {
                            if (curLevel != null)
                                Online.LevelDirectory.DeleteLevel(curLevel, null);
                            curLevel = null;
                            deleteIcon.Enabled = false;
                        }
                    }, null);
                },
                Texture = Game.Content.Load<Texture2D>("Icons/appbar.delete.rest"),
                Enabled = false
            });
            // Disables Save and sets the Play texture now that both icons exist; hasBeenTested
            // keeps its initial true.
            unsavedChanges = false;

            UpdateLoadIcon();

            // Fits the camera to the new level, which the Open handler repeats after loading.
            UpdateCameraPosition();

            base.LoadContent();
        }

        /// <summary>
        /// Shows the keyboard prefilled with the current AuthorName (so "Unknown" when none is
        /// set). Cancelled, empty or whitespace-only input changes nothing and skips onNamed, which
        /// therefore runs only after a usable alias has been stored.
        /// </summary>
        void RequestAuthor(Action onNamed)
        {
            Guide.BeginShowKeyboardInput(PlayerIndex.One, "Author alias", "Enter your gamertag", AuthorName, ar =>
            {
                string result = Guide.EndShowKeyboardInput(ar);
                if (!String.IsNullOrWhiteSpace(result))
                {
                    AuthorName = result;
                    if(onNamed != null)
                        onNamed();
                }
            }, null);
        }

        /// <summary>
        /// Same flow as RequestAuthor for the level name, prefilled with LevelName ("Unnamed" by
        /// default); onNamed runs only after a non-blank name has been stored.
        /// </summary>
        void RequestName(Action onNamed)
        {
            Guide.BeginShowKeyboardInput(PlayerIndex.One, "Name your level", "Enter a name for this level", LevelName, ar =>
            {
                string result = Guide.EndShowKeyboardInput(ar);
                if (!String.IsNullOrWhiteSpace(result))
                {
                    LevelName = result;
                    if (onNamed != null)
                        onNamed();
                }
            }, null);
        }

        /// <summary>
        /// Paints one tile, or, when painting would change nothing, cycles link ids or turns robots
        /// there instead. Objects belong to a tile when their X/Z position lies within a squared
        /// distance of 0.1, about 0.32 units, of the tile's coordinates.
        /// </summary>
        void SetTile(int tx, int ty, TileTemplate template)
        {
            TileTemplate oldTemplate = World.Level.GetTileAt(tx, ty).Template;
            bool noChange = (oldTemplate == template);
            //Make sure there isn't already an object of the same type here if there isn't anything on the ground
            GameObject anObj = null;
            // Only the first object found on the tile is used in the checks below.
            for (int i = 0; i < World.Objects.Count; i++)
                if (Vector2.DistanceSquared(World.Objects[i].Translation.XZ(), new Vector2(tx, ty)) < .1f)
                {
                    anObj = World.Objects[i];
                    break;
                }

            // For object-backed templates, "no change" depends only on the object type already on
            // the tile: painting Robot over any robot counts as unchanged even if the tile
            // template differs. Floor counts as unchanged only when no object is present, and
            // every other template compares templates alone.
            switch (template.Char)
            {
                case ' ':
                    noChange = noChange && anObj == null;
                    break;
                case 'R':
                    noChange = anObj is ORobot;
                    break;
                case 'B':
                    noChange = anObj is Block;
                    break;
                case 's':
                    noChange = anObj is OSwitch;
                    break;
                case 'd':
                    noChange = anObj is ODoor;
                    break;
            }

            if (!noChange)
            {
                // A real change removes the objects on the tile before replacing the template, and
                // marks the level unsaved.
                for (int i = 0; i < World.Objects.Count; i++)
                    if (Vector2.DistanceSquared(World.Objects[i].Translation.XZ(), new Vector2(tx, ty)) < .1f)
                        World.RemoveObject(World.Objects[i]);
                World.Level.SetTile(tx, ty, template);
                unsavedChanges = true;
            }
            else if (selectedLinkId == -2 || selectedLinkId >= 0)
            {
                for (int i = 0; i < World.Objects.Count; i++)
                {
                    GameObject obj = World.Objects[i];
                    if (Vector2.DistanceSquared(obj.Translation.XZ(), new Vector2(tx, ty)) < .1f)
                    {
                        // Any object type with a public LinkId field can be linked, found by
                        // reflection.
                        var linkField = obj.GetType().GetField("LinkId");
                        if (linkField != null)
                        {
                            if (selectedLinkId == -2)
                                selectedLinkId = ((int)linkField.GetValue(obj) + 1) % 4;
                            linkField.SetValue(obj, selectedLinkId);
                            unsavedChanges = true;
                        }
                        else if (obj is ORobot)
                        {
                            // Robots turn a quarter turn at a time. The + 4096 keeps the value
                            // non-negative before %, since C# % keeps the sign: -2 becomes (-2 + 1
                            // + 4096) % 4 = 3, and π (2 quarters) becomes 3, that is 3π/2.
                            int rotation = (int)Math.Round((obj.Rotation / MathHelper.PiOver2));
                            rotation = (rotation + 1 + 4096) % 4;
                            obj.Rotation = rotation * MathHelper.PiOver2;
                            unsavedChanges = true;
                        }
                    }
                }
            }

            // After the first tile, a drag that did not pick a link id stops relinking and
            // turning, so dragging across tiles does not keep cycling them.
            if (selectedLinkId == -2)
                selectedLinkId = -15;
        }

        /// <summary>
        /// Places a top-down camera (looking along -Y, with -Z as up) so the level fits the area
        /// left of the 72-pixel margin and above the 40-pixel bar.
        /// </summary>
        void UpdateCameraPosition()
        {
            Level level = World.Level;
            float right = Renderer.Width - 72;
            float bottom = Renderer.Height - 40;
            // The level plus a one-tile border must fit both ways. On 800x480 the ratio is 440/728
            // ≈ 0.604, so a 12x7 level gives max(13, 8 / 0.604 ≈ 13.24) × 0.71 ≈ 9.4.
            float dist = Math.Max(level.Width + 1, (level.Height + 1) / (bottom / right)) * 0.71f;
            // X and Z are shifted by the fraction of the screen the margins take, scaled by
            // distance and the projection's M11 and M22, which moves the level's centre into the
            // free area.
            camera.Translation = new Vector3((Renderer.Width - right) / Renderer.Width * dist / Renderer.Projection.M11, dist, (Renderer.Height - bottom) / Renderer.Height * dist / Renderer.Projection.M22);
            camera.Forward = new Vector3(0, -1, 0);
            camera.Up = new Vector3(0, 0, -1);
        }

        /// <summary>
        /// Calls with for every object on the tile, using the same 0.1 squared-distance match as
        /// SetTile.
        /// </summary>
        void WithObjectsOn(int tx, int ty, Action<GameObject> with)
        {
            for (int i = 0; i < World.Objects.Count; i++)
                if (Vector2.DistanceSquared(World.Objects[i].Translation.XZ(), new Vector2(tx, ty)) < .1f)
                    with(World.Objects[i]);
        }

        /// <summary>
        /// Serializes the editor World to the XML text that is uploaded and playtested: a level
        /// element holding settings (portal_gun), data (one line of tile chars per row, each ended
        /// by \n) and objects. Objects whose state a tile char cannot carry are written as object
        /// elements with x, y, z and rot, and their tile char becomes ' '.
        /// </summary>
        string BuildLevelDataString()
        {
            using(var ms = new MemoryStream())
            {
                XElement data = null;
                XElement objectsXml = null;

                XElement settingsXml = null;
                bool isGunInScene = false;

                // portal_gun is written "false" when any 'G' tile exists and "true" otherwise.
                GetTiles(a => { isGunInScene = true; }, 'G');

                XDocument document = new XDocument(
                    new object[]
                    {
                        new XElement("level",
                            settingsXml = new XElement("settings",
                                new XElement("portal_gun", isGunInScene ? "false" : "true")),
                            data = new XElement("data"),
                            objectsXml = new XElement("objects")
                        )
                    }
                );

                string levelLines = "";
                for (int y = 0; y < World.Level.Height; y++)
                {
                    for (int x = 0; x < World.Level.Width; x++)
                    {
                        var tile = World.Level.GetTileAt(x, y).Template;
                        // Tiles with no template are written as floor.
                        char tileC = tile != null ? tile.Char : ' ';
                        WithObjectsOn(x, y, obj =>
                        {
                            XElement objXml = null;
                            if (obj is ORobot)
                            {
                                // Turned robots, counted in quarter turns as the editor turns
                                // them, are written as objects to keep their rotation. A robot
                                // from the 'R' tile char faces -Z, two quarter turns as counted
                                // here, so only such unturned ones become the 'R' char.
                                if (((int)Math.Round((obj as ORobot).Rotation / MathHelper.PiOver2) + 4096) % 4 != 2)
                                {
                                    objXml = new XElement("robot");
                                }
                                else
                                    tileC = 'R';
                            }
                            else if (obj is OSwitch)
                            {
                                // Switches and doors with link id 0 are left to their tile char;
                                // only other ids are written as objects. For example, a switch
                                // with LinkId 2 is written as <switch link_id="2" .../> and its
                                // cell becomes ' '.
                                if ((obj as OSwitch).LinkId != 0)
                                    objXml = new XElement("switch", new XAttribute("link_id", (obj as OSwitch).LinkId));
                            }
                            else if (obj is ODoor)
                            {
                                if ((obj as ODoor).LinkId != 0)
                                    objXml = new XElement("door", new XAttribute("link_id", (obj as ODoor).LinkId));
                            }
                            else if (obj is Portal)
                            {
                                // Portals with a non-zero link are written straight into objects;
                                // the cell is blanked only when its char is '-' or '|', and any
                                // other char stays.
                                if ((obj as Portal).LinkId != 0)
                                {
                                    objectsXml.Add(new XElement("portal",
                                        new XAttribute("link_id", (obj as Portal).LinkId),
                                        new XAttribute("x", obj.Translation.X),
                                        new XAttribute("y", obj.Translation.Y),
                                        new XAttribute("z", obj.Translation.Z),
                                        new XAttribute("rot", obj.Rotation)
                                    ));
                                    if (tileC == '-' || tileC == '|')
                                        tileC = ' ';
                                }
                            }

                            if (objXml != null)
                            {
                                objXml.Add(new XAttribute("x", obj.Translation.X));
                                objXml.Add(new XAttribute("y", obj.Translation.Y));
                                objXml.Add(new XAttribute("z", obj.Translation.Z));
                                objXml.Add(new XAttribute("rot", obj.Rotation));
                                objectsXml.Add(objXml);
                                tileC = ' ';
                            }
                        });
                        levelLines += tileC;
                    }
                    levelLines += "\n";
                }
                // Rows are written top to bottom by y and columns left to right by x, the
                // transpose of GetTiles' scan order.
                data.Value = levelLines;

                // Save leaves the stream position at the end, so the Seek back to the start is
                // needed before the reader can return the text.
                document.Save(ms);
                ms.Flush();
                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(ms))
                    return sr.ReadToEnd();
            }
        }
        
        public override void Update(GameTime gameTime)
        {
            // The World is updated with zero elapsed time, so logic driven by elapsed time does
            // not advance while editing.
            GameTime partialUpdateTime = new GameTime(gameTime.TotalGameTime, TimeSpan.Zero, true);
            World.Update(partialUpdateTime);
            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            // Caches the frame time for the app bar's OnExpanded handler before the bar is updated
            // below.
            this.gameTime = gameTime;
            World.Draw(gameTime);

            var batch = Renderer.BeginSpriteBatch();
            batch.Draw(Renderer.WhiteTexture, PropertiesBarRect, Color.Black * 0.8f);
            var font = Game.Content.Load<SpriteFont>("Fonts/Small");
            // Text is centred vertically in each bar region: with a LineSpacing of 20 and a bar
            // centre at y 460, it is drawn at y 450.
            batch.DrawString(font, "Author: " + AuthorName, new Vector2(PropertiesAuthorRect.Left, PropertiesAuthorRect.Center.Y - font.LineSpacing / 2), Color.White);
            batch.DrawString(font, "Level: " + LevelName, new Vector2(PropertiesNameRect.Left, PropertiesNameRect.Center.Y - font.LineSpacing / 2), Color.White);
            Renderer.EndSpriteBatch();

            // The app bar is updated and drawn last, after the world and the bar, so it appears on
            // top of both.
            appBar.Update(gameTime);
            appBar.Draw(gameTime);

            base.Draw(gameTime);
        }

        /// <summary>
        /// The null check covers level-list updates that arrive before LoadContent has created the
        /// icon.
        /// </summary>
        void UpdateLoadIcon()
        {
            if (openIcon != null)
                openIcon.Enabled = LevelDirectory.MyLevels.Count > 0;
        }

        public override void Activate(NavigationDirection direction)
        {
            appBar.Active = true;
            // Subscribes only while active, and Deactivate removes the same handler, so repeated
            // activations do not stack subscriptions.
            LevelDirectory.OnLevelsUpdated += UpdateLoadIcon;
            base.Activate(direction);
        }

        public override void Deactivate(NavigationDirection direction)
        {
            appBar.Active = false;
            LevelDirectory.OnLevelsUpdated -= UpdateLoadIcon;
            base.Deactivate(direction);
        }

        /// <summary>
        /// The unsaved-changes warning is shown once per editor instance; after that, Back with
        /// unsaved changes goes straight to the base behaviour.
        /// </summary>
        bool shownError = false;
        public override bool OverrideBackKey()
        {
            // Back first collapses an expanded app bar and goes no further.
            if (appBar.Expanded)
            {
                appBar.Expanded = !appBar.Expanded;
                return true;
            }
            if (unsavedChanges && !shownError)
            {
                shownError = true;
                // Button 0 is "Quit" and leaves the editor; "Cancel" or a dismissed box stays put.
                Guide.BeginShowMessageBox("Unsaved changes",
                    "There are unsaved changes, are you sure you would like to quit without saving?",
                    new string[] { "Quit", "Cancel" },
                    0,
                    MessageBoxIcon.Warning,
                    ar => { if ((Guide.EndShowMessageBox(ar) ?? -1) == 0) StateManager.SendBack(); },
                    null);
                return true;
            }
            return base.OverrideBackKey();
        }
    }
}
