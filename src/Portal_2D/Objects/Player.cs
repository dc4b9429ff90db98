/*
 * Runs the player character, each Update in a fixed order: it consumes the input summed through
 * SendInput, counts damage, latches onto or releases portals, and applies forced pushes, knockback
 * or walking velocity through AttemptMovement. It then teleports the player when they cross a
 * latched portal's plane. AttemptMovement clips motion against the level, pushes blocks and
 * applies laser knockback and damage, and these feed back into ForceMove and Knockback for the
 * next Update. Draw advances the animation, draws the skinned model and keeps a four-node laser
 * chain along the aim direction while ShootVector is non-zero.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Animation;

namespace Portal_2D.Objects
{
    public class Player : GameObject
    {
        /// <summary>
        /// When false, the "gun" mesh is skipped, no aim laser is drawn and Shoot does nothing.
        /// </summary>
        public bool EnableGun = true;
        public	const float				MoveSpeed		=	0.7f;
		/// <summary>
		/// Distance in front of a portal, along its normal, that counts as being inside it; it is
		/// also the X/Z half-extent of the collision box in AttemptMovement.
		/// </summary>
		public	const float				PortalReachDist	= 0.25f;
		/// <summary>
		/// Half-width of the portal opening along its Right axis, used only when first latching
		/// onto a portal.
		/// </summary>
		public	const float				PortalReachDistX	= 0.35f;
		public	Vector2					Velocity		=	Vector2.Zero;
        public Vector2 Knockback = Vector2.Zero;
		/// <summary>
		/// Accumulates portal transforms so held input keeps its direction after a crossing; Update
		/// resets it to identity on any frame with no input.
		/// </summary>
		public	Matrix					inputTransform	=	Matrix.Identity;
		/// <summary>
		/// While set, the player is locked to this portal: sideways offset is pulled toward its
		/// centre and only movement along its normal is allowed.
		/// </summary>
		private	Portal					enteringPortal	=	null;
		private Portal					comingOutOf		=	null;
		public	Matrix	InToOutPortalTransform
		{	get	{	return	enteringPortal.GetTransformToPortal(comingOutOf);	}	}
		private AnimatedModel animatedModel;
        private AnimationPlayer animationPlayer;
        private AnimationState idleAnimation;
        private AnimationState walkAnimation;
        private AnimationState pushAnimation;
        private AnimationState aimAnimation;
        private AnimationState shootAnimation;
		/// <summary>
		/// Remaining displacement of a push in progress, used up at one unit per second in Update.
		/// </summary>
		public	Vector2					ForceMove		=	Vector2.Zero;
		private	Chain					laserChain		= new Chain();
		private bool					damagedThisFrame;
		/// <summary>
		/// Consecutive Updates in which damage was taken; more than 30 reloads the world.
		/// </summary>
		private int						framesDamaged;
		/// <summary>
		/// Invoked on every laser contact in AttemptMovement; LoadContent adds a handler that sets
		/// damagedThisFrame.
		/// </summary>
		public	Action					OnDamage;
		public	Vector2					ShootVector;

		protected override void LoadContent()
		{
			animatedModel = Game.Content.Load<AnimatedModel>("Player");
            animationPlayer = new AnimationPlayer(animatedModel.Animation);
            idleAnimation = new AnimationState()
            {
                Sequence = animatedModel.Animation.Animations.FirstOrDefault(a => a.Name == "idle"),
                PlayMode = AnimationState.PlayModeE.Loop
            };
            walkAnimation = new AnimationState()
            {
                Sequence = animatedModel.Animation.Animations.FirstOrDefault(a => a.Name == "walk"),
                PlayMode = AnimationState.PlayModeE.Loop,
                Importance = 2,
            };
            // Step sounds fire at frames 1 and 6 of the walk cycle, counting 4/60 s per frame, so
            // at about 0.067 s and 0.4 s.
            walkAnimation.OnTimeElapsed.Add(new AnimationState.TimedEvent()
            {
                Time = 1 * (4f / 60),
                Callback = (AnimationPlayer.AnimationPlay play) =>
                {
                    if (Settings.EnableSounds && !(this is Zombie))
                        Game.Content.Load<SoundEffect>(@"Sounds/Step1").Play();
                }
            });
            walkAnimation.OnTimeElapsed.Add(new AnimationState.TimedEvent()
            {
                Time = 6 * (4f / 60),
                Callback = (AnimationPlayer.AnimationPlay play) =>
                {
                    if (Settings.EnableSounds && !(this is Zombie))
                        Game.Content.Load<SoundEffect>(@"Sounds/Step2").Play();
                }
            });
            pushAnimation = new AnimationState()
            {
                Sequence = animatedModel.Animation.Animations.FirstOrDefault(a => a.Name == "push"),
                PlayMode = AnimationState.PlayModeE.Loop,
                Importance = 3,
            };
            aimAnimation = new AnimationState()
            {
                Sequence = animatedModel.Animation.Animations.FirstOrDefault(a => a.Name == "aim"),
                PlayMode = AnimationState.PlayModeE.Loop,
                Importance = 2,
            };
            shootAnimation = new AnimationState()
            {
                Sequence = animatedModel.Animation.Animations.FirstOrDefault(a => a.Name == "shoot"),
                PlayMode = AnimationState.PlayModeE.Once,
                Importance = 3,
            };

			OnDamage += () => { damagedThisFrame = true; };
			
			base.LoadContent();
		}
		
		private bool updateInDraw = false;
		
		public	override	void		Update			(GameTime gameTime)
		{
			updateInDraw = true;
			float elapsed = gameTime.ElapsedSeconds();
			
			// Idle is requested every frame as the baseline; walk, push, aim and shoot requests
			// made later in the same frame carry Importance values.
			animationPlayer.RequestAnimation(idleAnimation);

			// Input collected since the last Update is taken for this frame and the buffer
			// cleared, so several SendInput calls in a frame add up.
			inputThisFrame = pendingInput;

			if (inputThisFrame == Vector2.Zero)
			{
				inputTransform = Matrix.Identity;
			}

			pendingInput = Vector2.Zero;

			// One undamaged Update resets the counter, so only 31 damaged Updates in a row trigger
			// the reload, which also skips the rest of the Update.
			if (damagedThisFrame)
			{
				framesDamaged++;

				damagedThisFrame = false;

				if (framesDamaged > 30)
				{
					World.Reload();
					return;
				}
			}
			else
			{
				framesDamaged = 0;
			}

			// If either latched portal has left the world, the player is moved halfway out toward
			// the reach edge along the entry normal and released; e.g. at dist 0.05 they move
			// (0.25 - 0.05) / 2 = 0.1.
			if (comingOutOf != null && enteringPortal != null)
			{
				if (enteringPortal.World == null || comingOutOf.World == null)
				{
					var transform = enteringPortal.Transform;
					
					var f = transform.Forward;

					float dist = Vector3.Dot(f, Translation - enteringPortal.Translation);

					Translation += f * (PortalReachDist - dist) / 2;

					enteringPortal = null;
					
					comingOutOf = null;
				}
			}

			if (enteringPortal != null)
			{
				var transform = enteringPortal.Transform;
				
				var r = transform.Right;

				// Snaps onto the portal's centre line, then puts back a shrinking sideways offset
				// whose square root drops by elapsed each second; e.g. offset 0.25 (root 0.5) with
				// elapsed 0.1 becomes 0.4² = 0.16.
				float dist = Vector3.Dot(r, enteringPortal.Translation - Translation);
				
				Translation += r * dist;

				float push = (float)Math.Pow(Math.Abs(dist), 0.5f);
				push -= elapsed;
				if (push < 0)
					push = 0;
				push = Math.Sign(dist) * (float)Math.Pow(push, 2);

				Translation -= r * push;
			}
			else
			{
				// Latches onto the first opened portal found with the player in front of it,
				// within reach and within the opening width; a portal with no destination is
				// released at once and the scan still stops.
				for (int i = 0; i < World.Objects.Count; i++)
				{
					var obj = World.Objects[i];
					
					if (obj is Portal && (obj as Portal).Opened)
					{
						var portal = obj as Portal;
						
						var tNormal = portal.Transform.Forward;

						float tDist = Vector3.Dot(tNormal, Translation - portal.Translation);
						
						float rDist = Vector3.Dot(portal.Transform.Right, Translation - portal.Translation);
						
						if (tDist >= 0 && tDist <= PortalReachDist + 0.001f && Math.Abs(rDist) < PortalReachDistX)
						{
							enteringPortal = portal;

							comingOutOf = portal.DestinationPortal;
							
							if (comingOutOf != null)
								break;
							else
							{
								enteringPortal = null;
								break;
							}
						}
					}
				}
			}

			// Pushing overrides normal movement: the player faces the push and moves directly,
			// without collision, by at most one unit per second, reducing ForceMove by the same
			// amount.
			if (ForceMove.LengthSquared() > 0.01f)
			{
				Transform = Matrix.CreateWorld(Translation, new Vector3(ForceMove.X, 0, ForceMove.Y), Vector3.Up);

				animationPlayer.RequestAnimation(pushAnimation);

				float move = gameTime.ElapsedSeconds() * 1.0f;

				Vector3 forceMove = new Vector3(ForceMove.X, 0, ForceMove.Y);
				float forceLength = forceMove.Length();
				if (move > forceLength) move = forceLength;
				Translation += forceMove * move / forceLength;
				ForceMove -= ForceMove * move / forceLength;
				
				Velocity = Vector2.Zero;
			}
			else
			{
				ForceMove = Vector2.Zero;

				// Knockback goes through collision and decays by (1 - 10 × elapsed) per Update,
				// about 0.84 at 60 fps. The early return skips the portal-crossing check and
				// base.Update.
				if (Knockback.LengthSquared() > 0.01f)
				{
					AttemptMovement(Knockback * elapsed);

					Knockback *= MathHelper.Clamp(1.0f - elapsed * 10.0f, 0, 1);
					
					Velocity = Vector2.Zero;
					
					return;
				}
				else
					Knockback = Vector2.Zero;

				Vector3 worldDir = Vector3.Zero;

				// Aiming takes priority over velocity for facing.
				if (ShootVector != Vector2.Zero)
				{
					worldDir = new Vector3(ShootVector.X, 0, ShootVector.Y);

					animationPlayer.RequestAnimation(aimAnimation);
				}
				else if (Velocity.LengthSquared() > 0.0001f)
				{
					worldDir = new Vector3(Velocity.X,0,Velocity.Y);
				}

				if (worldDir != Vector3.Zero)
				{
					Transform = Matrix.CreateWorld(Translation, worldDir, Vector3.Up);
				}

				// Velocity damping uses 2E-06^elapsed so it does not depend on frame rate: about
				// 0.80 per frame at 60 fps, leaving 2E-06 of the speed after one second.
				SendInput_Internal(inputThisFrame);

				AttemptMovement(Velocity * elapsed);
				
				Velocity *= MathHelper.Clamp((float)Math.Pow(2E-06, elapsed), 0, 1);
			}

			if (enteringPortal != null)
			{
				var portalTransform = enteringPortal.Transform;
				
				var portalNormal = portalTransform.Forward;

                var dist = Vector3.Dot(portalNormal, Translation - enteringPortal.Translation);

				// Leaving the reach zone releases the latch. Crossing the plane (dist < 0) moves
				// the transform and every motion vector through the portal pair and swaps the
				// pair, so the player stays latched to the exit portal.
				if (dist > PortalReachDist + 0.001f)
				{
					enteringPortal = null;
				}
				else if (dist < 0 && comingOutOf != null)
				{
					Matrix transform = InToOutPortalTransform;

					Transform *= transform;
					
					Velocity = Vector3.TransformNormal(new Vector3(Velocity.X, 0, Velocity.Y), transform).XZ();
					
					ForceMove = Vector3.TransformNormal(new Vector3(ForceMove.X, 0, ForceMove.Y), transform).XZ();
					
					Knockback = Vector3.TransformNormal(new Vector3(Knockback.X, 0, Knockback.Y), transform).XZ();
					
					inputTransform *= transform;
					
					var tmp = enteringPortal;
					
					enteringPortal = comingOutOf;
					
					comingOutOf = tmp;
				}
			}
			
			base.Update(gameTime);
		}

		/// <summary>
		/// Draws every mesh under the given world matrix, leaving out the "gun" mesh when the gun
		/// is disabled.
		/// </summary>
		public void DrawModel(Matrix world)
		{
			var meshes = animatedModel.Model.Meshes;

			Renderer.PushWorld(world);

			for (int i = 0; i < meshes.Count; i++)
			{
				var mesh = meshes[i];

				if (mesh.Name == "gun" && !EnableGun)
					continue;

				Renderer.DrawMesh(mesh);
			}

			Renderer.PopWorld();
		}
		
		public	override	void		Draw			(GameTime gameTime)
		{
			// The animation advances only once Update has run at least once; the flag is never
			// cleared.
			if (updateInDraw)
			{
				animationPlayer.Update(gameTime.ElapsedSeconds());
			}

			var bones = animationPlayer.GetSkinningMatrices(Matrix.CreateScale(1.5f));

			Renderer.SetBones(animatedModel.Model, bones);

			DrawModel(Transform);

			// Clears the bone state set above once the model has been drawn.
			Renderer.SetBones((Model)null, null);

			if (ShootVector != Vector2.Zero && EnableGun && World != null && World.Level != null)
			{
				var shootVec = new Vector3(ShootVector.X, 0, ShootVector.Y);

				Vector3 gunPos = Translation + Vector3.Up * 0.3f + Transform.Forward * 0.5f;

				Vector3 hitPos, hitNormal;

				// Casts up to 15 units along the aim, passing a predicate that selects tiles whose
				// template is a PortalWall. On no hit, the end point is 15 units along the model's
				// facing.
				if (World.Level.CastRay(gunPos, gunPos + Vector3.Normalize(shootVec) * 15, out hitNormal, out hitPos, (Tile tile, int tx, int ty) => tile != null && tile.Template != null && tile.Template.PortalWall) == null)
					hitPos = gunPos + Transform.Forward * 15;

				// The chain is created with four nodes only when none is valid, and is removed
				// when aiming stops.
				if (!laserChain.IsValid)
				{
					laserChain = World.GetBilboardChainSystem("Particles/Laser").NewChain();

					laserChain.AddNode(gunPos, Vector3.Zero, 0.1f);
					laserChain.AddNode(gunPos, Vector3.Zero, 0.1f);
					laserChain.AddNode(gunPos, Vector3.Zero, 0.1f);
					laserChain.AddNode(gunPos, Vector3.Zero, 0.1f);
				}

				// Node positions are offset by the renderer's current world translation.
				Vector3 translation = Renderer.World.Translation;

				var node = laserChain.GetNode(0);
				// One node copy is reused, so its colour and width carry over to all four nodes.
				node.Colour = Color.White * 0.45f;
				node.Position = Vector3.Lerp(gunPos, hitPos, 0) + translation;
				laserChain.SetNode(0, ref node);

				node.Position = Vector3.Lerp(gunPos, hitPos, 0.33f) + translation;
				laserChain.SetNode(1, ref node);

				node.Position = Vector3.Lerp(gunPos, hitPos, 0.66f) + translation;
				laserChain.SetNode(2, ref node);

				node.Position = Vector3.Lerp(gunPos, hitPos, 1) + translation;
				laserChain.SetNode(3, ref node);
			}
			else if (laserChain.IsValid)
			{
				laserChain.Remove();
			}

			base.Draw(gameTime);
		}

		/// <summary>
		/// Only fires when no push or knockback is in progress, spawning a Portal at the player's
		/// position moving at 10 units per second.
		/// </summary>
		public void Shoot(Vector2 direction)
		{
			if (EnableGun && ForceMove == Vector2.Zero && Knockback == Vector2.Zero)
			{
				World.AddObject
					(
						new Portal()
						{
							Translation = Translation,

							Velocity = Vector2.Normalize(direction) * 10
						}
					);

				animationPlayer.RequestAnimation(shootAnimation);
				
				if (Settings.EnableSounds)
					Game.Content.Load<SoundEffect>(@"Sounds/PortalShoot").Play();
			}
		}

		public void SendInput(Vector2 input)
		{
			pendingInput += input;
		}
		
		public Vector2 inputThisFrame = Vector2.Zero;
		public Vector2 pendingInput = Vector2.Zero;
		
		/// <summary>
		/// Rotates raw input by inputTransform so directions stay consistent after portal
		/// crossings.
		/// </summary>
		private void	SendInput_Internal	(Vector2 input)
		{
			Vector3 v3 = new Vector3(input.X, 0, input.Y);
			
			v3 = Vector3.TransformNormal(v3, inputTransform);

			input = new Vector2(v3.X, v3.Z);

			SendInputNoTransform(input);
		}

		/// <summary>
		/// Adds input × 0.7 to Velocity. Walking starts above a squared input length of 0.05
		/// (length about 0.224), with play speed 0.45 × current speed.
		/// </summary>
		protected      void	SendInputNoTransform	(Vector2 input)
		{
			Velocity += input * MoveSpeed;

			if (input.LengthSquared() > 0.05f)
			{
				animationPlayer.RequestAnimation(walkAnimation);

				walkAnimation.PlaySpeed = Velocity.Length() * 0.45f;
			}
		}

		/// <summary>
		/// Outside portals, movement is resolved on X and then Z separately, so blocking on one
		/// axis still allows sliding along the other.
		/// </summary>
		private Vector3[] axes = new Vector3[]
		{
			new Vector3(1, 0, 0),
			new Vector3(0, 0, 1),
		};

		/// <summary>
		/// Returns the displacement actually applied, in X/Z.
		/// </summary>
		public Vector2 AttemptMovement(Vector2 amount)
		{
			var v3 = new Vector3(amount.X, 0, amount.Y);

			Vector3 forwardMove = Vector3.Zero;

			//Movement based around portals
			if (enteringPortal != null)
			{
				// Inside a portal only the component along its normal is kept. Moving toward the
				// plane is checked at a point 0.5 in front, mapped by World.GetMovementTransform;
				// a solid cell there stops the move.
				var normal = enteringPortal.Transform.Forward;
				
				var movement = Vector3.Dot(v3, normal);
				
				var normalMove = normal * movement;

				bool move = true;
				
				if (movement < 0)
				{
					var pushPoint = enteringPortal.Translation + normal * 0.5f;
					var backNormal = -normal;

					var pushTransform = World.GetMovementTransform(pushPoint, backNormal);

					var antiPushPoint = Vector3.Transform(pushPoint + normal, pushTransform);

					var pushPointT = Vector3.Transform(pushPoint, pushTransform);

					int ptx, pty;

					World.WorldToSector(pushPointT, out ptx, out pty);

					if (World.Level.IsSolid(ptx, pty))
					{
						move = false;
					}

					// A laser on the far side gives knockback mapped back through the inverse
					// transform. A movable block is pushed only if it can move and input was given
					// this frame; otherwise the player stays put.
					var blocking = GetObjectBlocking(pushPoint, backNormal.XZ());

					if (blocking is Laser)
					{
						Vector2 dir = (blocking as Laser).GetKnockback(antiPushPoint);
						
						var localKnockback = Vector3.TransformNormal(new Vector3(dir.X, 0, dir.Y), Matrix.Invert(pushTransform));

						Knockback = localKnockback.XZ();
						
						if (OnDamage != null)
							OnDamage();
						
						if (Settings.EnableSounds)
							Game.Content.Load<SoundEffect>(@"Sounds/LaserShock").Play();
					}
					else if (blocking is MoveableObject)
					{
						var block = blocking as MoveableObject;

						Vector3 pullSpot = Vector3.TransformNormal(backNormal, pushTransform);
						
						if (!block.CanMove(pullSpot.XZ(), true))
							move = false;
						else
						{
							if (IsLaserBlockingMove(ptx, pty, pullSpot.XZ()))
							{
								if (Settings.EnableSounds)
									Game.Content.Load<SoundEffect>(@"Sounds/LaserShock").Play();
								
								Knockback = -backNormal.XZ() * 3;

								if (OnDamage != null)
									OnDamage();
							}
							
							else if (inputThisFrame.LengthSquared() > 0)
							{
								move = true;

								block.Move(pullSpot.XZ());
								ForceMove = backNormal.XZ();
								
								PlaySlideSound();
							}
							else
								move = false;
						}
					}
				}

				if (move)
				{
					transform.Translation += normalMove;

					forwardMove = normalMove;
				}
			}
			else
			{
				foreach (var axis in axes)
				{
					Vector3 other = axis == axes[0] ? axes[1] : axes[0];

					var dist = Vector3.Dot(v3, axis);

					if (Math.Abs(dist) < 0.000000001f)
						continue;

					// GetPossibleMovement uses a box of half-extents (0.25, 0.3, 0.25) around the
					// player and scales the move on this axis.
					Vector3 world = v3 * axis;

					float possibleMove = World.GetPossibleMovement(transform.Translation, world, new Vector3(PortalReachDist, 0.3f, PortalReachDist), out Vector3 hitPoint);

					var blocking = GetObjectBlocking(transform.Translation + world * possibleMove, (v3 * axis).XZ());
					
					if (blocking is Laser)
					{
						// Moving against the knockback cancels this axis's move.
						Knockback = (blocking as Laser).GetKnockback(Translation);

						if (Vector2.Dot(v3.XZ(), Knockback) < 0)
							possibleMove = 0;

						if(Settings.EnableSounds)
							Game.Content.Load<SoundEffect>(@"Sounds/LaserShock").Play();
						
						if (OnDamage != null)
							OnDamage();
					}
					else if (possibleMove == 0 && Math.Abs(dist) > Math.Abs(Vector3.Dot(v3, other)))
					{
						//can we push any boxes or npcs?

						int sign = Math.Sign(dist);

						int tx, ty;

						World.WorldToSector(Translation + sign * axis, out tx, out ty);
						if (IsLaserBlockingMove(tx, ty, (sign*axis).XZ()))
						{
							if(Settings.EnableSounds)
								Game.Content.Load<SoundEffect>(@"Sounds/LaserShock").Play();
							
							Knockback = -(sign * axis).XZ() * 3;

							if (OnDamage != null)
								OnDamage();
						}
						else if (World.PushAnyBlocks(transform.Translation, sign * axis, new Vector3(PortalReachDist, 0.3f, PortalReachDist)))
						{
							ForceMove += sign * axis.XZ();
							
							PlaySlideSound();
						}
					}

					transform.Translation += v3 * axis * possibleMove;
					forwardMove += v3 * new Vector3(axis.X, 0, axis.Z) * possibleMove;
				}
			}

			return new Vector2(forwardMove.X, forwardMove.Z);
		}
		
		/// <summary>
		/// The first laser whose area contains the cell decides: X from laser.X - 0.5 to laser.X +
		/// ReachDistance + 0.5, Z within ±0.5. It reports blocking only when the move is mostly
		/// along Z; e.g. a laser at (2, 5) with reach 3 covers tx 1.5 to 5.5 and ty 4.5 to 5.5.
		/// </summary>
		public	bool	IsLaserBlockingMove	(int tx, int ty, Vector2 mov)
		{
			for (int i = 0; i < World.Objects.Count; i++)
			{
				var laser = World.Objects[i] as Laser;

				if (laser != null)
				{
					if (laser.Translation.Z - 0.5f <= ty && laser.Translation.Z + 0.5f >= ty && laser.Translation.X - 0.5f <= tx && laser.Translation.X + laser.ReachDistance + 0.5f >= tx)
					{
                        return Math.Abs(mov.Y) > Math.Abs(mov.X);
					}
				}
			}

			return false;
		}

		private void PlaySlideSound()
		{
			SoundManager.TriggerSlideSound();
		}

		static SoundEffectInstance walkingSound = null;
	}
}
