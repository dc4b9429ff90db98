/*
 * Implements the play state, which drives a World and adds touch controls and overlays.
 * LoadContent hooks the level-load callback, which saves progress, frames the camera, and switches
 * to an ending state when no level comes back. It also registers two virtual-joystick gestures:
 * touches on the left half move the player, and touches on the right half aim and shoot. Draw
 * layers the world, a message banner, a damage vignette, control hints and the pause menu.
 * SFadeToBlack is a transparent overlay that fades to black, and PauseGUI is the pause menu with
 * its tap handling.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.IO.IsolatedStorage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Portal_2D.States
{
	public class SGame : State
	{
		/// <summary>
		/// These properties forward to World, so they are only usable after LoadContent has created
		/// it.
		/// </summary>
		public Action OnComplete { get { return World.OnComplete; } set { World.OnComplete = value; } }
		public Objects.Player Player { get { return World.Player; } }
		public Level Level { get { return World.Level; } }
		public Func<int, XElement> LevelProvider { get { return World.LevelProvider; } set { World.LevelProvider = value; } }
		public int CurrentLevel { get { return World.CurrentLevel; } set { World.CurrentLevel = value; } }

		/// <summary>
		/// The banner's share of screen height, also used to offset the camera.
		/// </summary>
		const float MessageHeight = 0.09f;

		Cameras.CamWorld camera;
		public override Cameras.Camera Camera { get { return camera; } }

		Gesture moveGesture, shootGesture;

		public World World;
		PauseGUI pauseGUI;

		/// <summary>
		/// A value of -1 means no damage effect. Otherwise it is the seconds since the effect
		/// started.
		/// </summary>
		float damageVignetteLerp = -1f;

		public SGame() : base(Game1.Game) { }

		protected override void LoadContent()
		{
			camera = new Cameras.CamWorld();

			World = new World();
			// Progress is saved only for the built-in level sequence (no LevelProvider). Storage
			// failures are swallowed so the level still loads.
			World.OnLevelLoad = (Level) => {
				if (World.LevelProvider == null) {
					try {
						IsolatedStorageSettings.ApplicationSettings["ContinueLevel"] = World.CurrentLevel;
						IsolatedStorageSettings.ApplicationSettings.Save();
					} catch { }
				}

				// A null level means there are no more levels. The state before this one is made
				// active and the ending state is pushed on top of it.
				if (Level == null) {
					var ending = new SMoreComingSoon();
					StateManager.ActiveState = StateManager.GetStateBefore(this);
					StateManager.PushState(ending);
					return;
				}

				var width = (float)Renderer.Width;
				var height = (float)Renderer.Height;
				float reduction = 0.91f;
				if (Level.Message != null) height *= reduction;
				// The camera height fits the whole level on screen. For example, an 800x480 screen
				// with a message gives height 436.8 and an aspect of 0.546, so a 20x12 level gives
				// max(20, 21.98) * 0.71 ≈ 15.6.
				var cameraOff = new Vector3(0, Math.Max(Level.Width, Level.Height / (height / width)) * 0.71f, 0);

				// Moves the camera along +Z, which is screen-down because Up is -Z, by half the
				// level height times MessageHeight.
				if (Level.Message != null) cameraOff.Z += Level.Height / 2f * MessageHeight;

				camera.Translation = cameraOff;
				// Looking straight down -Y maps the world's X/Z plane onto the screen.
				camera.Forward = new Vector3(0, -1, 0);
				camera.Up = new Vector3(0, 0, -1);

				// Damage starts the vignette only if it is not already running, so repeated hits
				// do not restart it.
				if (World.Player != null) World.Player.OnDamage += () => {
					if (damageVignetteLerp < 0) damageVignetteLerp = 0;
				};
			};

			Vector2 joystickMiddle = Vector2.Zero;
			moveGesture = new Gesture();
			// Scores 0 if any touch is on the right half, so this gesture only takes left-half
			// touches. The shoot gesture mirrors it.
			moveGesture.Score = (performance) => {
				for (int i = 0; i < performance.Touches.Count; i++)
					if (performance.Touches[i].Position.X > Renderer.Width / 2)
						return 0;
				return 0.5f;
			};
			moveGesture.BeginPerformance = (performance) => {
				joystickMiddle = performance.Touches[0].Position;
			};
			moveGesture.Perform = (performance) => {
				// Input is ignored during level transitions (levelInOutTimer >= 0) or when there
				// is no player.
				if (World.levelInOutTimer >= 0 || Player == null) return;

                Vector2 fingerPos = performance.Touches[0].Position;
				float deltaTime = performance.LastFrameDeltaTime;

				// A non-identity inputTransform re-maps the anchor offset once. The offset is
				// transformed, the anchor is placed at the finger plus the result, and the
				// transform is reset so it does not apply again.
				if (Player.inputTransform != Matrix.Identity)
				{
					var delta = joystickMiddle - fingerPos;
					var deltaConv = new Vector3(delta.X, 0, delta.Y);
					deltaConv = Vector3.TransformNormal(deltaConv, Player.inputTransform);
					joystickMiddle = fingerPos + deltaConv.XZ();

					Player.inputTransform = Matrix.Identity;
				}

				var joyDelta = joystickMiddle - fingerPos;
				float joyDeltaSqrMag = joyDelta.LengthSquared();
				// An anchor more than 64 px away is pulled toward the finger. The new distance is
				// d + (64 - d) * dt * 3, so d = 100 at dt = 1/30 gives 96.4.
				if (joyDeltaSqrMag > 64 * 64)
				{
					float joyDeltaMag = (float)Math.Sqrt(joyDeltaSqrMag);
					float joyNewMag = joyDeltaMag + (64 - joyDeltaMag) * deltaTime * 3;
					joystickMiddle = fingerPos + joyDelta * (joyNewMag / joyDeltaMag);
				}

				// The offset is capped at 50 px and divided by 50, giving a vector of length at
				// most 1. For example, 25 px to the right gives (0.5, 0).
				joyDelta = fingerPos - joystickMiddle;
				if (joyDelta.LengthSquared() > 50 * 50)
					joyDelta *= 50 / joyDelta.Length();
				joyDelta /= 50;

				Player.SendInput(joyDelta * 3 / 3);
			};

			Vector2 shootJoyCentre = Vector2.Zero;
			float timeShootActive = 0;
			Vector2 oldShootVector = Vector2.Zero;
			shootGesture = new Gesture();
			shootGesture.Score = (performance) => {
				for (int i = 0; i < performance.Touches.Count; i++)
					if (performance.Touches[i].Position.X < Renderer.Width / 2)
						return 0;
				return 0.5f;
			};
			shootGesture.BeginPerformance = (performance) => {
				// The centre is where the touch began (ClickPosition), not where the finger is
				// now.
				shootJoyCentre = performance.Touches[0].ClickPosition;
				timeShootActive = 0;
				oldShootVector = Vector2.Zero;
			};
			shootGesture.Perform = (performance) => {
				if (World.levelInOutTimer >= 0 || Player == null) return;

				// The player first gets the previous frame's aim.
				Player.ShootVector = oldShootVector;
				Vector2 fingerPos = performance.Touches[0].Position;

				var shootDir = fingerPos - shootJoyCentre;
				var shootMag = shootDir.Length();
				// Under 32 px is a dead zone with no aim. Between 32 and 100 px, during the first
				// 0.7 s, the centre is pushed away from the finger by (100 - mag) * 0.2. For
				// example, 50 px pushes it back 10 px, so short flicks lengthen.
				if (shootMag > 32)
				{
					oldShootVector = shootDir;

					if (shootMag < 100)
					{
						if(timeShootActive < 0.7f)
							shootJoyCentre -= shootDir / shootMag * (100 - shootMag) * 0.2f;
					}
				}
				else
				{
					oldShootVector = Vector2.Zero;
				}

				// After the first frame the player keeps the value set above unless it was zero,
				// so the aim lags one frame.
				if (timeShootActive == 0 || Player.ShootVector == Vector2.Zero)
					Player.ShootVector = oldShootVector;

				// The timer starts once the aim leaves the dead zone and then keeps running.
				if (timeShootActive != 0 || oldShootVector != Vector2.Zero)
					timeShootActive += performance.LastFrameDeltaTime;
			};
			shootGesture.EndPerformance = (performance) => {
				if (World.levelInOutTimer >= 0 || Player == null) return;

				// Releasing fires only if the aim is over 32 px. Either way the aim is then
				// cleared.
				if (Player.ShootVector.LengthSquared() > 32 * 32)
					Player.Shoot(Player.ShootVector);
				Player.ShootVector = Vector2.Zero;
			};

			gestures.Add(moveGesture);
			gestures.Add(shootGesture);

			pauseGUI = new PauseGUI(this);

			base.LoadContent();
		}

		public override void Update(GameTime gameTime)
		{
			// The world is frozen while paused, but the pause menu still updates so it can fade.
			if (!pauseGUI.Active)
				World.Update(gameTime);
			pauseGUI.Update(gameTime);

			base.Update(gameTime);
		}

		float joyAlpha;
		float joyShootAlpha;
		public override void Draw(GameTime gameTime)
		{
			World.Draw(gameTime);

			if (Level != null && World.levelMessage != null) {
				float vt = MessageHeight;
				// During transitions the banner scales by cos(t * 2π) * 0.5 + 0.5. That gives full
				// height at t = 0 and t = 1, and nothing at t = 0.5.
				if (World.levelInOutTimer >= 0) vt *= (float)(Math.Cos(World.levelInOutTimer * MathHelper.TwoPi) * 0.5 + 0.5);

				var SB = Renderer.BeginSpriteBatch();
				SB.Draw(Renderer.WhiteTexture, new Rectangle(0, (int)(Renderer.Height * (1f - vt)), Renderer.Width, (int)(Renderer.Height * vt)), Color.Black * 0.8f);
				
				var fnt = Game.Content.Load<SpriteFont>("Fonts/Normal");
				SB.DrawString(fnt, World.levelMessage, new Vector2(0, Renderer.Height * (1f - vt)), Color.White);
				
				Renderer.EndSpriteBatch();
			}

			if (damageVignetteLerp >= 0) {
				damageVignetteLerp += gameTime.ElapsedSeconds();
				// The effect lasts 4 seconds, then returns to -1.
				if (damageVignetteLerp > 4) damageVignetteLerp = -1;

				var vigLerp = damageVignetteLerp >= 0 ? damageVignetteLerp : 0;
				vigLerp -= (float)(Math.Floor(vigLerp / 4) * 4);
				// Strength rises quickly from 0 and falls back to 0 at 4 s. At t = 1 it is 1/1.05
				// * 3/4 ≈ 0.71. The offset goes from -50 px at t = 0, through 0 at t = 2, to 90 px
				// at t = 4.
				var vignettePow = vigLerp / (vigLerp + 0.05f) * ((4 - vigLerp) / (4 - vigLerp + 1));
				var vigScale = (vigLerp + 0.5f) / (vigLerp + 0.52f);
				var vigOff = vigLerp * (vigLerp + 3) * 5 - 50;

				// Nothing is drawn once the vignette is nearly invisible.
				if (vignettePow > 0.01f) {
					GraphicsDevice.DepthStencilState = DepthStencilState.None;

					var SB = Renderer.BeginSpriteBatch(BlendState.Additive);
					var vignette1 = Game.Content.Load<Texture2D>("GUI/BloodVignette1");
					var vignette3 = Game.Content.Load<Texture2D>("GUI/BloodVignette3");

					// Four source pieces of the first texture are drawn additively. Each piece's
					// origin is the texture centre shifted by the piece's corner, so the pieces
					// reassemble around the screen centre, scaled to the screen.
					Rectangle[] rects = { new Rectangle(0, 0, 140, 480), new Rectangle(630, 0, 170, 480), new Rectangle(140, 0, 490, 135), new Rectangle(140, 115, 490, 365) };

					for (int i = 0; i < rects.Length; ++i)
					{
						var vecScale = new Vector2(vigScale * Renderer.Width / vignette1.Width, vigScale * Renderer.Height / vignette1.Height);
						SB.Draw(vignette1, new Vector2(Renderer.Width / 2, Renderer.Height / 2 + vigOff), rects[i], Color.White * vignettePow, 0, new Vector2(vignette1.Width / 2 - rects[i].X, vignette1.Height / 2 - rects[i].Y), vecScale, 0, 0);
					}

					Renderer.EndSpriteBatch();

					// The second texture is drawn full-screen with the default blend.
					SB = Renderer.BeginSpriteBatch();
					SB.Draw(vignette3, new Rectangle(0, 0, Renderer.Width, Renderer.Height), Color.White * vignettePow);
					Renderer.EndSpriteBatch();
				}
			}

			if (LevelProvider == null) {
				var elapsed = gameTime.ElapsedSeconds();
				// Control hints show on levels up to 4 or when the setting forces them. They fade
				// in or out at 2 per second, so 0.5 s. The shoot hint also needs EnableGun.
				bool show = Settings.AlwaysShowControls || CurrentLevel <= 4;
				joyAlpha = MathHelper.Clamp(joyAlpha + elapsed * (show ? 2 : -2), 0, 1);
				if (Player != null) {
					joyShootAlpha = MathHelper.Clamp(joyShootAlpha + elapsed * (show && Player.EnableGun ? 2 : -2), 0, 1);
					if (joyAlpha > 0)
						DrawJoystick(new Vector2(110, 335), Player.inputThisFrame, 0.5f * joyAlpha);
					if (joyShootAlpha > 0)
						DrawJoystick(new Vector2(690, 335), Player.ShootVector / 64f, 0.5f * joyShootAlpha);
				}
			}

			pauseGUI.Draw(gameTime);
			base.Draw(gameTime);
		}

		/// <summary>
		/// The back key toggles pause. It returns true when opening the menu and false when closing
		/// it.
		/// </summary>
		public override bool OverrideBackKey()
		{
			if (pauseGUI.Active) {
				pauseGUI.Active = false;
				return false;
			}
			else {
				pauseGUI.Active = true;
				return true;
			}
		}

		Texture2D joystickTex, joystickBackTex;
		public void DrawJoystick(Vector2 position, Vector2 delta, float alpha)
		{
			// Deflection is capped at length 1, which moves the knob up to a quarter of its
			// texture width. The textures are loaded on first use.
			if (delta.LengthSquared() > 1) delta.Normalize();

			if (joystickTex == null)
				joystickTex = Game.Content.Load<Texture2D>("GUI/Joystick");
			if (joystickBackTex == null)
				joystickBackTex = Game.Content.Load<Texture2D>("GUI/JoystickBack");

			var SB = Renderer.BeginSpriteBatch();
			SB.Draw(joystickBackTex, position, null, Color.White * 0.8f * alpha, 0, new Vector2(joystickBackTex.Width / 2, joystickBackTex.Height / 2), 1.5f, 0, 0);
			SB.Draw(joystickTex, position + delta * (joystickTex.Width * 0.25f), null, Color.White * alpha, 0, new Vector2(joystickTex.Width / 2, joystickTex.Height / 2), 1, 0, 0);
			Renderer.EndSpriteBatch();
		}

		public void Restart()
		{
			World.Reload();
		}

		public override void Deactivate(NavigationDirection direction)
		{
			// Navigating forward (another state on top) keeps the world loaded. Any other
			// direction unloads it.
			if(direction != NavigationDirection.Forward)
				World.Unload();

			if (pauseGUI != null) pauseGUI.Active = false;

			base.Deactivate(direction);
		}
	}

	/// <summary>
	/// A transparent overlay that fades to black over 0.5 s. When fully black, it either calls
	/// OnFadeComplete or goes back, depending on how it was last activated.
	/// </summary>
	public class SFadeToBlack : State
	{
		State.NavigationDirection lastDirection;

		public Action OnFadeComplete;
		public float visLerp;

		public override bool Transparent { get { return true; } }

		public SFadeToBlack() : base(Renderer.Game)
		{
			DrawOrder = 2;
		}

		public override void Update(GameTime gameTime)
		{
			var oldVL = visLerp;
			visLerp = MathHelper.Clamp(visLerp + gameTime.ElapsedSeconds() * (Active ? 2 : -2), 0, 1);
			// Fires only on the frame visLerp first reaches 1.
			if (oldVL < 1 && visLerp >= 1) {
				if(lastDirection == NavigationDirection.Forward) {
					if(OnFadeComplete != null)
						OnFadeComplete();
				} else {
					StateManager.SendBack();
				}
			}

			base.Update(gameTime);
		}

		public override void Draw(GameTime gameTime)
		{
			var SB = Renderer.BeginSpriteBatch(BlendState.AlphaBlend);
			SB.Draw(Renderer.WhiteTexture, new Rectangle(0, 0, Renderer.Width, Renderer.Height), Color.Black * visLerp);
			Renderer.EndSpriteBatch();

			base.Draw(gameTime);
		}

		public override void Activate(State.NavigationDirection direction)
		{
			lastDirection = direction;

			base.Activate(direction);
		}
	}

	/// <summary>
	/// The pause menu. Its tap gesture is registered with InputManager only while it is active.
	/// </summary>
	public class PauseGUI
	{
		struct Button
		{
			public Vector2 Position;
			public string Text;
		}

		bool active;
		Button[] buttons = { new Button { Position = new Vector2(161, 225), Text = "continue" }, new Button { Position = new Vector2(161, 290), Text = "restart" }, new Button { Position = new Vector2(161, 355), Text = "quit" } };
		Gesture gesture;

		public bool Active
		{
			get { return active; }
			set {
				// Unchanged values return early, so the gesture is never added or removed twice.
				if (active == value) return;

				if (active)
					InputManager.RemoveGesture(gesture);
				active = value;
				if (active)
					InputManager.AddGesture(gesture);
			}
		}

		public PauseGUI(SGame game)
		{
			// Score 5 is higher than the 0.5 the joystick gestures return.
			gesture = new Gesture { Score = (performance) => 5, EndPerformance = (performance) => {
				// A drag under 30 px counts as a tap. The chosen button is the one whose text-line
				// middle is vertically closest, under 50 px, within -10 to 200 px horizontally.
				// For example, with LineSpacing 40, a tap at (200, 300) picks restart, which is 10
				// px away.
				if(performance.DragDistance.LengthSquared() < 30 * 30) {
					var fnt = Game1.Game.Content.Load<SpriteFont>("Fonts/Normal");
					int btnOver = -1;
					var position = performance.Touches[0].Position;
					float closest = 50;
					for (int i = 0; i < buttons.Length; i++) {
						var button = buttons[i];
						var delta = position - button.Position;
						if (delta.X > -10 && delta.X < 200) {
							var distance = Math.Abs(delta.Y - fnt.LineSpacing / 2);
							if (distance < closest) {
								closest = distance;
								btnOver = i;
							}
						}
					}
					// Continue closes the menu. Restart reloads the world and closes it. Quit goes
					// back a state.
					switch (btnOver)
					{
						case 0:
							Active = false;
							break;
						case 1:
							game.Restart();
							Active = false;
							break;
						case 2:
							StateManager.SendBack();
							break;
					}
				}
			} };
		}

		float visLerp;
		public void Update(GameTime gameTime)
		{
			// Fades at 4 per second, so 0.25 s. Draw dims the screen up to 80 % black.
			visLerp = MathHelper.Clamp(visLerp + gameTime.ElapsedSeconds() * (Active ? 4 : -4), 0, 1);
		}

		public void Draw(GameTime gameTime)
		{
			if (visLerp > 0) {
				var SB = Renderer.BeginSpriteBatch();
				SB.Draw(Renderer.WhiteTexture, new Rectangle(0, 0, Renderer.Width, Renderer.Height), Color.Black * (0.8f * visLerp));

				var fnt = Renderer.Game.Content.Load<SpriteFont>("Fonts/Normal");

				SB.DrawString(fnt, "PAUSED", new Vector2(120, 155), Color.White);
				for (int i = 0; i < buttons.Length; i++) {
					SB.DrawString(fnt, buttons[i].Text, buttons[i].Position, Color.White);
				}

				Renderer.EndSpriteBatch();
			}
		}
	}
}
