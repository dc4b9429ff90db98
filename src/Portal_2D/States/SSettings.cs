using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

namespace Portal_2D.States
{
    /// <summary>
    /// Options screen with three toggle entries; a tap picks the entry whose text line is
    /// vertically nearest and flips that setting.
    /// </summary>
    public class SSettings : State
    {
        /// <summary>
        /// Screen Y of the first entry; each later entry sits ButtonHeight lower, so entry n is at
        /// 190 + 75n.
        /// </summary>
        public const int ButtonStart = 190;
        public const int ButtonHeight = 75;

        // A helper struct to define a button on the menu
        private struct Button
        {
            public Vector2 Position;
            public string Text;
            public SelectedDel Selected;
            public delegate bool SelectedDel();
        }

        /// <summary>
        /// Array order sets the index that the tap handler's switch maps to a setting, so
        /// reordering entries here means reordering the switch cases too.
        /// </summary>
        private Button[] buttons =
        {
            new Button
            {
                Position = new Vector2(61, ButtonStart),
                Text = "always show on-screen controls",
                Selected = () => Settings.AlwaysShowControls
            },
            new Button
            {
                Position = new Vector2(61, ButtonStart + 1 * ButtonHeight),
                Text = "automatically download new levels",
                Selected = () => Settings.DownloadLevels
            },
            new Button
            {
                Position = new Vector2(61, ButtonStart + 2 * ButtonHeight),
                Text = "enable sounds",
                Selected = () => Settings.EnableSounds
            },
        };

        public SSettings()
            : base(Renderer.Game)
        {
            // A basic gesture that lets the user click on the buttons
            gestures.Add(new Gesture
            {
                Score = a => 0.5f,
                EndPerformance = performance =>
                {
                    // If we only moved a little bit it was a wander not a drag so its a click
                    if (performance.DragDistance.LengthSquared() < 30 * 30)
                    {
                        // Load the font and work out where the user clicked
                        SpriteFont font = Game.Content.Load<SpriteFont>("Fonts/Normal");

                        int button = -1;
                        Vector2 position = performance.Touches[0].Position;
                        // Starting value is the largest accepted vertical miss; a tap more than 50
                        // pixels from every entry's text centre leaves button at -1 and changes
                        // nothing.
                        float distance = 50;

                        // Find the closest button
                        for (int n = 0; n < buttons.Length; n++)
                        {
                            var but = buttons[n];

                            // Work out the vector between the click and the buttons text
                            Vector2 compare = position - but.Position;

                            // If we're horizontally within the button's range then
                            if (compare.X > -10 && compare.X < 600)
                            {
                                // Measures from the vertical centre of the text line, so a tap at
                                // Position.Y + LineSpacing/2 scores zero.
                                float length = Math.Abs(compare.Y - font.LineSpacing / 2);

                                // Strict less-than means that on an exact tie the earlier entry
                                // keeps the tap.
                                if (length < distance)
                                {
                                    distance = length;
                                    button = n;
                                }
                            }
                        }

                        // Based upon which button was clicked, edit a setting
                        switch (button)
                        {
                            // Cases follow the array order of buttons; -1 matches no case, so a
                            // miss is ignored.
                            case 0:
                                Settings.AlwaysShowControls = !Settings.AlwaysShowControls;
                                break;
                            case 1:
                                Settings.DownloadLevels = !Settings.DownloadLevels;
                                break;
                            case 2:
                                Settings.EnableSounds = !Settings.EnableSounds;
                                break;
                        }
                    }
                }
            });
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            // Load the gear model and draw it spinning
            Model gear = Game.Content.Load<Model>("Gear");
            // Spins about Y at one radian per second of total game time, then tips the model
            // upright and slightly turned before placing it to the right of the menu text.
            Renderer.DrawModel(gear, Matrix.CreateRotationY((float)gameTime.TotalGameTime.TotalSeconds) *
                Matrix.CreateRotationX((float)Math.PI / 2) *
                Matrix.CreateRotationY((float)Math.PI / 20) *
                Matrix.CreateTranslation(3.5f, 0.5f, -5.5f) * Renderer.Camera);

            // Begin a sprite batch
            var sprite = Renderer.BeginSpriteBatch();
            {
                // Draw a small heading
                sprite.DrawString(Game.Content.Load<SpriteFont>("Fonts/Large"), "Options",
                    new Vector2(10, 80), Color.White);

                // Must match the font used for hit-testing in the constructor, since the tap
                // centre is worked out from its LineSpacing.
                var font = Game.Content.Load<SpriteFont>("Fonts/Normal");

                // Loop through the buttons on the menu
                for (int n = 0; n < buttons.Length; n++)
                {
                    // Draw the button
                    sprite.DrawString(font, buttons[n].Text, buttons[n].Position,
                        Color.White * (buttons[n].Selected() ? 1 : 0.5f));

                    // And a line underneath the text
                    sprite.Draw(Renderer.WhiteTexture, new Rectangle((int)buttons[n].Position.X,
                        (int)buttons[n].Position.Y + 42, (int)font.MeasureString(buttons[n].Text).X, 2), Color.White);
                }
            }
            Renderer.EndSpriteBatch();

            base.Draw(gameTime);
        }
    }
}
