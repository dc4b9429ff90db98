/*
 * Grid object that occupies a tile and can be pushed one cell at a time. Load marks its sector
 * solid through SolidOverride, and Unload clears that mark. Move moves Transform to the new cell
 * at once, which also moves the tile mark, and queues two half-step Movements that Update plays
 * back on drawPosition. CanMove checks in advance whether a push can go through, following chains
 * of pushed objects. When the animation ends over a fillable tile, the object fills the hole or is
 * fed to a nearby OGrinder, and it is then removed from the world.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Audio;

namespace Portal_2D.Objects
{
	public class MoveableObject : GameObject
	{
		public MoveableObject()
		{
		}
		public bool CanBePushed = true;

		protected Matrix drawPosition;
		/// <summary>
		/// While movements are queued this returns the animated drawPosition. Otherwise it returns
		/// the logical Transform, which already holds the destination.
		/// </summary>
		public Matrix DrawTransform
		{
			get
			{
				if (movementsToApply.Count == 0)
					return Transform;
				return drawPosition;
			}
		}

		public Vector3 DrawPosition { get { return DrawTransform.Translation; } }

		protected struct Movement
		{
			public Matrix Transform;
			public Vector3 Delta;
		}
		protected List<Movement> movementsToApply = new List<Movement>();
		public bool IsMoving { get { return movementsToApply.Count > 0; } }

		public override void Load(World world)
		{
			base.Load(world);

			int x, y;
			this.World.WorldToSector(this.Translation, out x, out y);
			this.World.Level.Tiles[x, y].SolidOverride = true;
		}

		public override void Unload()
		{
			int x, y;
			this.World.WorldToSector(this.Translation, out x, out y);
			this.World.Level.Tiles[x, y].SolidOverride = false;

			base.Unload();
		}

		/// <summary>
		/// Returns an extra tilt-and-drop matrix only during the last queued half-step over a
		/// fillable tile whose template char is not 'O', and the identity otherwise. f is the
		/// fraction of that half-step already covered: progress projected on Delta divided by
		/// Delta's squared length, from 0 at its start to 1 at its end. The drop is 0.3·f, so at f
		/// = 0.5 it is 0.15. The added downward forward term is 1/(1−f)−1, which is 1 at f = 0.5
		/// and grows steeply as f nears 1.
		/// </summary>
		protected Matrix FallModifier()
		{
			if (movementsToApply.Count == 1 && this.World != null)
			{
				if (this.World != null)
				{
					bool rightKind = false;
					int x, y;
					World.WorldToSector(Translation, out x, out y);

					var tile = World.Level.GetTileAt(x, y);
					if (tile != null && tile.Template != null && tile.Template.Fillable)
						rightKind = (tile.Template.Char != 'O');

					if (rightKind)
					{
						Vector3 vector = movementsToApply[0].Delta;
						Vector3 oPos = movementsToApply[0].Transform.Translation;
						float f = Vector3.Dot(DrawPosition - oPos, vector) / vector.LengthSquared();

						Matrix tr = DrawTransform;
						tr.Translation = Vector3.Zero;

						tr = tr * Matrix.Invert(Matrix.CreateWorld(Vector3.Up * 0.3f, vector, Vector3.Up));
						return tr * Matrix.CreateWorld(Vector3.Down * f * 0.3f, Vector3.Forward + Vector3.Down * (1 / (1 - f) - 1), Vector3.Up) * Matrix.Invert(tr);
					}
				}
			}

			return Matrix.Identity;
		}

		public override void Update(GameTime gameTime)
		{
			// Frame time is capped at 0.1 s. Delta is normalised below, so drawPosition travels
			// one world unit per second of this budget.
			float timeLeft = gameTime.ElapsedSeconds() * 1;
			if (timeLeft > 0.1f)
				timeLeft = 0.1f;
			for (int i = 0; i < movementsToApply.Count; i++)
			{
				Vector3 delta = movementsToApply[i].Delta;
				var mtr = movementsToApply[i].Transform;
				var oPos = mtr.Translation;
				var newPos = oPos + delta;
				float deltaMag = delta.Length();
				delta /= deltaMag;

				// remaining is the distance still left along the half-step. For example, with a
				// 0.5 step of which 0.3 is done, remaining is 0.2. A budget of 0.1 advances 0.1
				// and stops. A budget of 0.25 finishes the step, and the spare 0.05 carries into
				// the next queued movement.
				var remaining = Vector3.Dot(newPos - DrawPosition, delta);
				if (timeLeft < remaining)
				{
					drawPosition.Translation += delta * timeLeft;
					break;
				}

				timeLeft -= remaining;
				movementsToApply.RemoveAt(i--);

				// The next half-step starts at its own stored Transform, which lets the second
				// half begin from a different place or orientation than where the first one ended.
				if (movementsToApply.Count > 0)
					drawPosition = movementsToApply[0].Transform;
				else
					drawPosition.Translation += delta;

				if (movementsToApply.Count == 0)
				{
					drawPosition = this.Transform;

					int x, y;
					this.World.WorldToSector(this.DrawPosition, out x, out y);
					var tile = this.World.Level.GetTileAt(x, y);
					// Only fillable tiles consume the object. An 'O' tile hands it to any OGrinder
					// within half a cell. Any other fillable tile becomes the ' ' template, and
					// the level batch cache is rebuilt so the change is drawn.
					if (tile != null && tile.Template != null && tile.Template.Fillable)
					{
						if (tile.Template.Char == 'O')
						{
							for (int z = 0; z < this.World.Objects.Count; z++)
							{
								var other = this.World.Objects[z];
								if ((other is OGrinder) && Vector2.DistanceSquared(other.Translation.XZ(), new Vector2(x, y)) < 0.25f)
									(other as OGrinder).SwallowObject(this);
							}
						}
						else
						{
							this.World.Level.Tiles[x, y].Template = TileTemplate.Templates[' '];
							this.World.Level.InvalidateBatchCache();
						}
						this.World.RemoveObject(this);

						if (Settings.EnableSounds)
							Game.Content.Load<SoundEffect>("Sounds/FillHole").Play();
					}
				}
			}

			if (movementsToApply.Count == 0)
				drawPosition = Transform;

			base.Update(gameTime);
		}

		private bool isPartOfMovementChain;


		/// <summary>
		/// Any push is refused while an animation is still queued. isPartOfMovementChain stays set
		/// during the check, so a chain of pushes that loops back to this object returns false
		/// instead of recursing without end. It is reset in finally, and any exception ends in
		/// false.
		/// </summary>
		public bool CanMove(Vector2 movement, bool ignorePlayer)
		{
			if (movementsToApply.Count > 0)
				return false;
			isPartOfMovementChain = true;
			try
			{
				var movementVector = new Vector3(movement.X, 0, movement.Y);

				// Get the transform matrix. Assume it'll be a single transform/rotation
				var movementMat = World.GetMovementTransform(Translation, movementVector);
				Vector3 newPos = Vector3.Transform(Translation, movementMat);

				int x, y;
				World.WorldToSector(Translation, out x, out y);

				int newX, newY;
				World.WorldToSector(newPos, out newX, out newY);

				if (!ignorePlayer)
				{
					int pX, pY;
					World.WorldToSector(World.Player.Translation, out pX, out pY);
					if ((pX == newX) && (pY == newY))
						return false;
				}

				var tile = World.Level.GetTileAt(newX, newY);
				// The target is free if the tile exists, is not marked by another object, and is
				// either non-solid or fillable.
				if (tile != null && !tile.SolidOverride && tile.Template != null && ((!tile.Template.Solid) || tile.Template.Fillable))
					return true;


				// The push direction is carried through the movement transform, so a blocking
				// object is asked to move in the direction this object would leave in.
				var newMovement = Vector3.TransformNormal(movementVector, movementMat).XZ();
				var obj = GetObjectBlocking(movement);
				if ((obj is Laser) && !tile.SolidOverride)
					return true;
				if ((obj is MoveableObject) && !((obj as MoveableObject).isPartOfMovementChain) && (obj as MoveableObject).CanMove(newMovement, ignorePlayer))
					return true;

				return false;
			}
			catch (Exception) { }
			finally
			{
				isPartOfMovementChain = false;
			}
			return false;
		}
		/// <summary>
		/// Move does no blocking check of its own. A blocking MoveableObject is pushed first, with
		/// the direction carried through the movement transform, so its tile is released before
		/// this object reloads on the new cell.
		/// </summary>
		public void Move(Vector2 movement)
		{
			var movementVector = new Vector3(movement.X, 0, movement.Y);

			bool loaded = this.World != null;

			var world = this.World;
			var obj = GetObjectBlocking(movement) as MoveableObject;
			var movementTransform = this.World.GetMovementTransform(this.Translation, new Vector3(movement.X, 0, movement.Y));
			if (obj != null)
			{
				var newMovement = Vector3.TransformNormal(movementVector, movementTransform).XZ();
				obj.Move(newMovement);
			}

			// A fresh animation starts from the current pose, so drawPosition cannot hold a stale
			// value from an earlier move.
			if (movementsToApply.Count == 0)
				drawPosition = Transform;

			if (loaded)
				Unload();

			movementsToApply.Add(
				new Movement()
				{
					Delta = movementVector * 0.5f,
					Transform = this.Transform
				}
			);

			// Unload before this line and Load after it move the SolidOverride mark from the old
			// sector to the new one.
			Transform *= movementTransform;

			Vector3 transformedNormal = Vector3.TransformNormal(movementVector, movementTransform);
			movementsToApply.Add(
				new Movement()
				{
					Delta = transformedNormal * 0.5f,
					Transform = this.Transform * Matrix.CreateTranslation(-transformedNormal * 0.5f)
				}
			);

			if (loaded)
				Load(world);
		}
	}
}
