/*
 * Main menu state that renders the "menu" level under a top-down camera and draws the title and
 * button labels over it. A tap gesture picks the button row nearest the touch. Most choices store
 * an action in OnFadeComplete, and Draw then fades to black and runs it once the screen is fully
 * dark. The fourth button, "unlock" in trial mode and "more" otherwise, opens the marketplace
 * straight away without fading. The first button reads "start" or "continue" depending on the
 * ContinueLevel setting.
 */
using System;
using System.Linq;
using Portal_2D.Cameras;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Tasks;

namespace Portal_2D.States
{
    public class SMenu : State
    {
        /// <summary>
        /// Buttons sit at x=161 with tops at 215, 270, 325 and 380 pixels, one ButtonHeight apart.
        /// </summary>
        public const int ButtonStart = 215;
        public const int ButtonHeight = 55;

        private struct Button
        {
            public Vector2 Position;
            public string Text;
        }
        /// <summary>
        /// LoadContent appends a fourth button, so once content is loaded this array has four
        /// entries and case 3 below can be reached.
        /// </summary>
        private Button[] buttons = new Button[]
        {
            new Button() { Position = new Vector2(161f, ButtonStart), Text="continue" },
            new Button() { Position = new Vector2(161f, ButtonStart+ButtonHeight), Text="levels" },
            new Button() { Position = new Vector2(161f, ButtonStart+ButtonHeight*2), Text="options" },
        };

        Cameras.CamWorld camera;
        public Level Level { get { return World.Level; } }
        public World World;

        public override Cameras.Camera Camera
        {
            get { return camera; }
        }

        public SMenu()
            : base(Game1.Game)
        {
            // Score always returns 0.5, whatever the input.
            gestures.Add(new Gesture()
            {
                Score = (a) => { return 0.5f; },
                EndPerformance = (performance) =>
                {
                    // Compares squared lengths: a drag of 30 pixels or more counts as a swipe, not
                    // a tap, and selects nothing.
                    if (performance.DragDistance.LengthSquared() >= 30f*30f)
                        return;
                    SpriteFont font = Game.Content.Load<SpriteFont>("Fonts/Normal");
                    int selIndex = -1;
                    Vector2 selPos = performance.Touches[0].Position;
                    float selDist = 50;
                    for (int i = 0; i < buttons.Length; i++)
                    {
                        Button b = buttons[i];
                        // The offset is measured from the vertical middle of the label's line; a
                        // touch counts only if it lies from 10 px left to 200 px right of the
                        // label's x. Among those rows, the nearest one within 50 px vertically
                        // wins. With a LineSpacing of 40, a tap at (200, 250) is 15 px from row 0
                        // (centre 235) and 40 px from row 1 (centre 290), so row 0 is chosen.
                        Vector2 off = selPos - (b.Position + new Vector2(0, font.LineSpacing / 2));
                        if (off.X > -10f && off.X < 200f)
                        {
                            float dist = Math.Abs(off.Y);
                            if (dist < selDist) { selDist = dist; selIndex = i; }
                        }
                    }
                    // selIndex stays -1 when no row qualifies, and no case matches.
                    switch (selIndex)
                    {
                        case 0: // Continue
                            // A missing or mistyped ContinueLevel setting falls back to level 1;
                            // the game state is pushed before its level is set.
                            OnFadeComplete = () =>
                            {
                                SGame inst = new SGame();
                                StateManager.PushState(inst);
                                int cur = 1;
                                try { cur = (int)IsolatedStorageSettings.ApplicationSettings["ContinueLevel"]; }
                                catch { }
                                inst.CurrentLevel = cur;
                                inst.World.CompleteAnimation();
                            };
                            break;
                        case 1: // Levels
                            OnFadeComplete = () =>
                            {
                                SLevelSourceMenu inst = new SLevelSourceMenu();
                                StateManager.PushState(inst);
                            };
                            break;
                        case 2: // Options
                            OnFadeComplete = () =>
                            {
                                SSettings inst = new SSettings();
                                StateManager.PushState(inst);
                            };
                            break;
                        // Trial mode shows this app's marketplace page; otherwise the search lists
                        // the publisher's apps. Errors from either call are ignored.
                        case 3: // More
                            try
                            {
                                if (Guide.IsTrialMode)
                                {
                                    Guide.ShowMarketplace(PlayerIndex.One);
                                }
                                else
                                {
                                    MarketplaceSearchTask task = new MarketplaceSearchTask()
                                    {
                                        ContentType = MarketplaceContentType.Applications,
                                        SearchTerms = "ixvevan"
                                    };
                                    task.Show();
                                }
                            }
                            catch { }
                            break;
                    }
                }
            });
        }
        protected override void LoadContent()
        {
            // The camera must exist before the World, because OnLevelLoad positions it as soon as
            // the level loads.
            camera = new CamWorld();
            World = new World()
            {
                OnLevelLoad = (Level) =>
                {
                    if (Level == null)
                        return;
                    float width = Renderer.Width;
                    float height = Renderer.Height;

                    // The height is chosen so the level fills the screen in the tighter direction.
                    // At 800x480 the ratio is 0.6, so a 20x15 level gives max(20, 25) * 0.69 =
                    // 17.25.
                    Vector3 pos = new Vector3(
                        0f,
                        Math.Max(Level.Width, Level.Height / (height / width)) * 0.69f,
                        0f);
                    camera.Translation = pos;
                    // The camera looks straight down the -Y axis with -Z as screen up.
                    camera.Forward = new Vector3(0f, -1f, 0f);
                    camera.Up = new Vector3(0f, 0f, -1f);
                }
            };
            World.LoadLevel("menu");
            World.levelInOutTimer = 1f;
            if (Guide.IsTrialMode)
            {
                buttons = buttons.Concat(new Button[]
                {new Button(){Position = new Vector2(161f, ButtonStart+ButtonHeight*3), Text="unlock"}}).ToArray();
            }
            else
            {
                buttons = buttons.Concat(new Button[]
                {new Button(){Position = new Vector2(161f, ButtonStart+ButtonHeight*3), Text="more"}}).ToArray();
            }


            int cur = 1;
            try { cur = (int)IsolatedStorageSettings.ApplicationSettings["ContinueLevel"]; }
            catch { }
            // With no saved progress, or a saved level of 1, the first button reads "start".
            buttons[0].Text = cur <= 1 ? "start" : "continue";

            base.LoadContent();
        }
        public override void Update(GameTime gameTime)
        {
            if (Active && CameraManager.Singleton != null)
                CameraManager.Singleton.NerfAnimation();

            // The world animates only while this state is active; Draw still renders it when
            // inactive.
            if (Active)
                World.Update(gameTime);

            base.Update(gameTime);
        }

        /// <summary>
        /// A non-null value means a fade to black is under way; a new tap before it finishes
        /// replaces the pending action.
        /// </summary>
        private Action OnFadeComplete;
        /// <summary>
        /// Opacity of the black overlay, from 0 to 1.
        /// </summary>
        private float Dim;

        public override void Draw(GameTime gameTime)
        {
            World.Draw(gameTime);

            SpriteBatch batch = Renderer.BeginSpriteBatch();

            batch.Draw(Game.Content.Load<Texture2D>("GUI/title"),
                new Vector2(120, 155), Color.White);

            SpriteFont font = Game.Content.Load<SpriteFont>("Fonts/Normal");
            for (int i = 0; i < buttons.Length; i++)
            {
                batch.DrawString(font, buttons[i].Text, buttons[i].Position, Color.White);
            }

            // The clamp makes Dim reach exactly 1, so the action runs once on that frame and is
            // cleared. Later frames fade back at 4 per second, about 0.25 s each way.
            if (Dim == 1f && OnFadeComplete != null)
            {
                OnFadeComplete();
                OnFadeComplete = null;
            }
            else
            {
                Dim = MathHelper.Clamp(Dim + gameTime.ElapsedSeconds() * (OnFadeComplete != null ? 4 : -4), 0, 1);
            }
            if (Dim > 0f)
            {
                // Drawn last in the batch, so it darkens the title and the labels as well as the
                // world.
                batch.Draw(Renderer.WhiteTexture, new Rectangle(0, 0, Renderer.Width, Renderer.Height), Color.Black * Dim);
            }

            Renderer.EndSpriteBatch();

            base.Draw(gameTime);
        }
    }
}
