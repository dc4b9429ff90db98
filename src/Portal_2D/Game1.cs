/*
 * Sets up an 800x480 full-screen game with 16-bit buffers and an unthrottled variable time step,
 * then builds its components in an order that decides update and draw order. Each Update counts
 * frames to start the level download on the fifth frame and show messages on the tenth. It also
 * runs any actions queued on OnFrame once and turns a fresh Back or Escape press into
 * StateManager.SendBack. Level directory state is saved when the game exits.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Portal_2D.Cameras;
using Portal_2D.States;

namespace Portal_2D
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class Game1 : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Set in the constructor so other code, such as SMenu's base constructor, can reach the
        /// running game without a reference.
        /// </summary>
        public static Game1 Game;
        GraphicsDeviceManager graphics;
        int curFrame;

        /// <summary>
        /// Handlers queued here run once at the start of the next Update and are then dropped,
        /// since Update swaps the field to null before invoking.
        /// </summary>
        public event Action OnFrame;

        public Game1()
        {
            Game = this;
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";

            // Bgr565 and Depth16 keep both buffers at 16 bits per pixel.
            graphics.PreferredBackBufferFormat = Microsoft.Xna.Framework.Graphics.SurfaceFormat.Bgr565;
            graphics.PreferredDepthStencilFormat = Microsoft.Xna.Framework.Graphics.DepthFormat.Depth16;

            graphics.PreferredBackBufferWidth = 800;
            graphics.PreferredBackBufferHeight = 480;
            graphics.PreparingDeviceSettings += new EventHandler<PreparingDeviceSettingsEventArgs>((s, e) =>
            {
                // Immediate presents frames without waiting for vertical sync.
                e.GraphicsDeviceInformation.PresentationParameters.PresentationInterval = PresentInterval.Immediate;
            });
            graphics.IsFullScreen = true;

            // 166666 ticks is about 16.67 ms, one 60 Hz frame, but with IsFixedTimeStep false
            // Update runs once per frame at whatever rate results.
            TargetElapsedTime = TimeSpan.FromTicks(166666);
            IsFixedTimeStep = false;
        }
        protected override void Initialize()
        {
            Renderer.Initialise(this);

            base.Initialize();
        }
        protected override void LoadContent()
        {
            // Add input component
            InputManager inputComp = new InputManager();
            // Components update in the order added, so input is read before the camera and state
            // manager use it.
            this.Components.Add(inputComp);

            // Add state manager
            StateManager smgr = new StateManager(this);
            // Add camera manager
            CameraManager cmgr = new CameraManager(smgr);
            this.Components.Add(cmgr);
            // Add the menu state
            SMenu menu = new SMenu();
            // The menu is pushed before the state manager joins Components, so it is already the
            // top state on the first update.
            StateManager.PushState(menu);
            // Add the state manager at the very end
            // This will cause it to get updated last, and drawn first
            this.Components.Add(smgr);
        }

        protected override void OnExiting(object sender, ExitingEventArgs args)
        {
            Online.LevelDirectory.SaveState();
            base.OnExiting(sender, args);
        }

        private bool old_back = false;
        protected override void Update(GameTime gameTime)
        {
            curFrame++;
            // curFrame only grows, so each of these calls runs once, a few frames after start-up
            // rather than during loading.
            if (curFrame == 5)
            {
                if (Settings.DownloadLevels)
                    Online.LevelDownloader.QueryNewLevels();
            }
            if (curFrame == 10)
            {
                ObmeZa.Util.MessageGetter.DisplayMessagesFor("Portals2D");
            }
            // Taking the whole delegate out first means handlers added while these run wait for
            // the next frame instead of running now.
            Action tmp = System.Threading.Interlocked.Exchange(ref OnFrame, null);
            if (tmp != null)
                tmp();
            bool back = GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed;
            back = back || 
                Keyboard.GetState().IsKeyDown(Keys.Escape);
            // Comparing with the previous frame sends back once per press; holding Back or Escape
            // does not repeat it.
            if(back && !old_back)
            {
                StateManager.SendBack();
            }
            old_back = back;

            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Black);
            base.Draw(gameTime);

            // Called after all components have drawn, so it closes the frame's rendering.
            Renderer.EndRender();
        }
    }
}
