/*
 * Menu for picking a level source: built-in levels, online levels or the level editor. Buttons are
 * drawn as underlined text. A single gesture with a fixed score treats a short drag as a tap, maps
 * it to the nearest button and pushes that state. In trial mode only the built-in entry opens,
 * other taps bring up an upgrade prompt, and the one-time level directory fetch is not started.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using System.IO.IsolatedStorage;
using Portal_2D.Online;

namespace Portal_2D.States
{
    public class SLevelSourceMenu : State
    {
        /// <summary>
        /// Y of the first button and the spacing between buttons, which puts them at 190, 265 and
        /// 340.
        /// </summary>
        public const int ButtonStart = 190;
        public const int ButtonHeight = 75;

        Button[] buttons;

        /// <summary>
        /// Static, so the level directory fetch starts once per run however many times this menu is
        /// built.
        /// </summary>
        static bool hasUpdatedLevels;

        bool allowOnline;

        public SLevelSourceMenu()
            : base(Renderer.Game)
        {
            // Set once here; the Allowed lambdas read the field each time they are called.
            allowOnline = !Guide.IsTrialMode;

            buttons = new Button[]
            {
                new Button()
                {
                    Position = new Vector2(61, ButtonStart),
                    Text = "built-in levels",
                    Allowed = () => true
                },

                new Button()
                {
                    Position = new Vector2(61, ButtonStart + ButtonHeight),
                    Text = "online levels",
                    Allowed = () => allowOnline
                },

                new Button()
                {
                    Position = new Vector2(61, ButtonStart + ButtonHeight * 2),
                    Text = "level editor",
                    Allowed = () => allowOnline
                },
            };

            gestures.Add(new Gesture()
            {
                Score = (perf) => 0.5f,

                EndPerformance = (performance) =>
                {
                    // Only a drag shorter than 30 units counts as a tap, compared squared against
                    // 900.
                    if (performance.DragDistance.LengthSquared() < 30 * 30)
                    {
                        SpriteFont font = Game.Content.Load<SpriteFont>("Fonts/Normal");
                        int best = -1;
                        // Hitboxes are aligned to font size, so measure it
                        Vector2 touchPos = performance.Touches[0].Position;
                        float dist = 50;
                        // A button can be hit when the touch is between 10 left of its X and 600
                        // right of it. The closest button to the vertical middle of its text,
                        // Position.Y plus half the line spacing, wins if within 50. Ties keep the
                        // earlier button, and a miss leaves best at -1.
                        for (int i = 0; i < buttons.Length ; i++)
                        {
                            Button button = buttons[i];
                            Vector2 distVec = touchPos - button.Position;
                            if (distVec.X > -10 && distVec.X < 600)
                            {
                                float localDist = Math.Abs(distVec.Y - font.LineSpacing / 2);
                                if (localDist < dist)
                                {
                                    dist = localDist;
                                    best = i;
                                }
                            }
                        }

                        // In trial mode only button 0 opens; any other result, including a tap
                        // that misses every button, shows the upgrade prompt.
                        if (allowOnline || best == 0)
                            switch (best)
                            {
                                case 0:
                                    StateManager.PushState(new SLevelSelect());
                                    break;

                                case 1:
                                    StateManager.PushState(new SOnlineLevels());
                                    break;

                                case 2:
                                    StateManager.PushState(new SLevelEditor());
                                    break;

                                default: break;
                            }
                        else
                        {
                            Guide.BeginShowMessageBox("Trial version", "Sorry, the level editor and level store are not included in the trial version. Would you like to upgrade to unlock them?",
                                new string[] { "cancel", "marketplace" }, 1, MessageBoxIcon.Alert, (ar) =>
                            {
                                // The choices are cancel at 0 and marketplace at 1. A null result
                                // or cancel returns, and an exception while opening the
                                // marketplace is swallowed.
                                int? result = Guide.EndShowMessageBox(ar);
                                if (result != 1)
                                    return;

                                try
                                {
                                    Guide.ShowMarketplace(Microsoft.Xna.Framework.PlayerIndex.One);
                                }
                                catch { }
                            }, null);

                        }
                    }
                }
            });

            // Skipped in trial mode, so a later non-trial instance still starts the fetch.
            if (allowOnline && !hasUpdatedLevels)
            {
                LevelDirectory.BeginGettingData(0, null);
                hasUpdatedLevels = true;
            }
        }

        public override void Update(GameTime gameTime)
        {
            
            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            // Draw character.
            Model hero = Game.Content.Load<Model>("LevelMenuHero");

            // Each effect is cast to BasicEffect and set to white every frame; any other effect
            // type would throw.
            foreach (ModelMesh mesh in hero.Meshes)
                foreach (Effect effect in mesh.Effects)
                    ((BasicEffect)effect).DiffuseColor = new Vector3(1, 1, 1);
                        
            // The hero is turned 108 degrees about Y, tilted 30 degrees about X, placed at (0.5,
            // -0.5, -1.5) and then multiplied by the camera matrix.
            Renderer.DrawModel(hero, Matrix.CreateRotationY(MathHelper.Pi * 0.6f)*Matrix.CreateRotationX(MathHelper.Pi / 6) * Matrix.CreateTranslation(0.5f, -0.5f, -1.5f) * Renderer.Camera);

            SpriteBatch sb = Renderer.BeginSpriteBatch();
            sb.DrawString(Game.Content.Load<SpriteFont>("Fonts/Large"), "Level Source", new Vector2(10, 80), Color.White);
            SpriteFont font = Game.Content.Load<SpriteFont>("Fonts/Normal");
            for (int i = 0; i < buttons.Length; i++)
            {
                // Disallowed buttons draw at half opacity. Each button gets a 2-pixel underline 42
                // pixels below its position, as wide as its text.
                sb.DrawString(font, buttons[i].Text, buttons[i].Position, Color.White * (buttons[i].Allowed() ? 1f : 0.5f));
                sb.Draw(Renderer.WhiteTexture, new Rectangle((int)buttons[i].Position.X, (int)buttons[i].Position.Y + 42, (int)font.MeasureString(buttons[i].Text).X, 2), Color.White);
            }
            Renderer.EndSpriteBatch();

            base.Draw(gameTime);
        }

        struct Button
        {
            public Vector2 Position;
            public string Text;
            public Func<bool> Allowed;
        }
    }
}
