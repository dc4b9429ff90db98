/*
 * A portal game object that flies across the XZ plane until it ray-casts into a wall. On a portal
 * wall it snaps onto the tile face and opens; on a no-stick tile it removes itself. Once opened,
 * its partner is looked up on every use through DestinationPortal, by matching LinkId. PreDraw
 * writes the cutout into the depth buffer. Draw then renders what lies in front of the partner
 * through the link transform, along with the tile behind the partner, the coloured cutout and
 * spray particles. While flying, Draw extends a stream trail instead.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.ParticleSystem;

namespace Portal_2D.Objects;

public class Portal : GameObject
{
	/// <summary>
	/// LinkId indexes this array directly, so it must stay in 0..3.
	/// </summary>
	public static Color[] PortalColours = new Color[4]
	{
		new Color(174, 219, 247),
		Color.Orange,
		new Color(174, 247, 219),
		Color.Yellow
	};

	private ModelMesh cutoutMesh;

	private int linkId;

	public int LinkId
	{
		get
		{
			return linkId;
		}
		set
		{
			linkId = value;
		}
	}

	public Color LinkColour => PortalColours[linkId];

	public Vector2 Velocity;

	public bool Opened;

	/// <summary>
	/// Scans every world object on each access and returns the last opened portal with the same
	/// LinkId other than this one, or null if there is none.
	/// </summary>
	public Portal DestinationPortal => World.Objects.LastOrDefault((GameObject o) => o is Portal && (o as Portal).Opened && o != this && (o as Portal).LinkId == LinkId) as Portal;

	/// <summary>
	/// Shared by all portals. The depth test always passes and depth is written, so the cutout
	/// replaces whatever depth was there.
	/// </summary>
	private static DepthStencilState depthWriteOnly;

	private BilboardChainSystem streamSystem;

	private Chain streamChain;

	private Chain streamLeft;

	private Chain streamRight;

	private float expandLerp;

	private float oldPartRot;

	public Portal()
	{
		base.DrawOrder = -1;
	}

	protected override void LoadContent()
	{
		// Draw and PreDraw recolour the cutout effect before each DrawMesh, so it must be set
		// right before every draw.
		if (cutoutMesh == null)
		{
			cutoutMesh = TileTemplate.GetLevelMesh("portal_cutout");
			(cutoutMesh.Effects[0] as BasicEffect).DiffuseColor = Vector3.Zero;
			(cutoutMesh.Effects[0] as BasicEffect).Alpha = 0.2f;
		}
		if (depthWriteOnly == null)
		{
			depthWriteOnly = new DepthStencilState();
			depthWriteOnly.DepthBufferEnable = true;
			depthWriteOnly.DepthBufferWriteEnable = true;
			depthWriteOnly.DepthBufferFunction = CompareFunction.Always;
		}
		base.LoadContent();
	}

	public override void Load(World world)
	{
		base.Load(world);
		streamSystem = World.GetBilboardChainSystem("Particles/PortalStream");
		streamChain = streamSystem.NewChain();
	}

	public override void Update(GameTime gameTime)
	{
		if (!Opened && World.Level != null)
		{
			Vector3 translation = Translation;
			// Velocity.Y drives world Z; the step is Velocity times the elapsed seconds.
			Vector3 target = translation + new Vector3(Velocity.X, 0f, Velocity.Y) * gameTime.ElapsedSeconds();
			// A tile whose template char is 'd' blocks the ray unless an open ODoor stands in that
			// sector, so the portal passes through open doors. Any other tile blocks only if its
			// template is a PortalWall.
			Level.IncludeDel includeTile = delegate(Tile tile, int tx, int ty) {
						if (tile.Template != null && tile.Template.Char == 'd')
						{
							for (int i = 0; i < World.Objects.Count; i++)
							{
								if (World.Objects[i] is ODoor && !(World.Objects[i] as ODoor).IsClosed)
								{
									int doorX;
									int doorY;
									World.WorldToSector((World.Objects[i] as ODoor).Translation, out doorX, out doorY);
									if (doorX == tx && doorY == ty)
									{
										return false;
									}
								}
							}
							return true;
						}
						else
						{
							return tile.Template.PortalWall;
						}
			};

			Tile tile = World.Level.CastRay(translation, target, out var normal, out var hit, includeTile);
			// A hit on a PortalNoStick tile plays the deny sound and removes the portal. Any other
			// hit opens it in place.
			if (tile != null && tile.Template != null && tile.Template.PortalNoStick)
			{
				if (Settings.EnableSounds)
				{
					Game.Content.Load<SoundEffect>("Sounds/PortalDeny").Play();
				}
				World.RemoveObject(this);
			}
			else if (tile != null)
			{
				if (Settings.EnableSounds)
				{
					Game.Content.Load<SoundEffect>("Sounds/PortalExpand").Play();
				}
				Opened = true;
				Velocity = Vector2.Zero;
				// Rounds X and Z to the grid, then slides back onto the wall plane along the
				// normal. Hit (3.5, 0, 2.4) with normal (1, 0, 0) rounds to (4, 0, 2), and the dot
				// of -0.5 returns X to 3.5, giving (3.5, 0, 2).
				Vector3 position = new Vector3((float)System.Math.Round(hit.X), hit.Y, (float)System.Math.Round(hit.Z));
				position += normal * Vector3.Dot(hit - position, normal);
				Transform = Matrix.CreateWorld(position, normal, Vector3.Up);
				int sideFromDirection = Tile.GetSideFromDirection(normal);
				// Marks the side of the hit tile that faces the normal as open.
				tile.IsOpen[sideFromDirection] = true;
			}
			else
			{
				Translation = target;
			}
		}
		base.Update(gameTime);
	}

	/// <summary>
	/// Only an opened portal with a partner is drawn here.
	/// </summary>
	public void PreDraw(GameTime gameTime)
	{
		if (!Opened)
		{
			return;
		}
		Portal destinationPortal = DestinationPortal;
		if (destinationPortal == null)
		{
			return;
		}
		base.GraphicsDevice.DepthStencilState = depthWriteOnly;
		Matrix m = Matrix.Identity;
		m *= Matrix.CreateTranslation(0f, 0.2f, -0.03f);
		m *= Transform;
		m *= Renderer.World * Renderer.View;
		// The scale is applied after the view, so this depth-only cutout is 1.4 times the coloured
		// one drawn in Draw.
		m *= Matrix.CreateScale(1.4f);
		m *= Renderer.Camera * Matrix.Invert(Renderer.World);
		Renderer.PushWorld(m);
		(cutoutMesh.Effects[0] as BasicEffect).DiffuseColor = Vector3.Zero;
		Renderer.DrawMesh(cutoutMesh);
		Renderer.PopWorld();
		// Restores normal depth testing for later draws.
		base.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
	}

	public override void Draw(GameTime gameTime)
	{
		if (World == null)
		{
			return;
		}
		if (Opened)
		{
			Portal destinationPortal = DestinationPortal;
			if (destinationPortal != null)
			{
				base.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
				Matrix transform = destinationPortal.Transform;
				// Maps space in front of the partner onto this portal, so objects near the partner
				// appear through this one.
				Renderer.PushWorld(destinationPortal.GetTransformToPortal(this));
				for (int i = 0; i < World.Objects.Count; i++)
				{
					GameObject gameObject = World.Objects[i];
					if (!(gameObject is OGrinder))
					{
						continue;
					}
					Vector3 offset = gameObject.Translation - transform.Translation;
					float side = Vector3.Dot(offset, transform.Right);
					float depth = Vector3.Dot(offset, transform.Forward);
					// Only objects in a thin strip straight out from the partner (within 0.1
					// sideways, up to about half a unit deep) are drawn.
					if (System.Math.Abs(side) < 0.1f && depth > 0f && depth <= 0.501f)
					{
						(gameObject as OGrinder).PreDraw(gameTime);
					}
				}
				Renderer.PopWorld();
				// Samples the tile half a unit in front of the partner and draws it half a unit
				// behind this portal at Y = 0, scaled by 0.99, with vertex colours off during the
				// draw.
				World.WorldToSector(destinationPortal.Translation + destinationPortal.Forward * 0.5f, out var sx, out var sy);
				Tile tileAt = World.Level.GetTileAt(sx, sy);
				if (tileAt != null && tileAt.Template != null)
				{
					Vector3 position = Translation + Forward * -0.5f;
					position.Y = 0f;
					Renderer.PushWorld(Matrix.CreateScale(0.99f) * Matrix.CreateTranslation(position));
					(tileAt.Template.Mesh.Effects[0] as BasicEffect).VertexColorEnabled = false;
					Renderer.DrawMesh(tileAt.Template.Mesh);
					(tileAt.Template.Mesh.Effects[0] as BasicEffect).VertexColorEnabled = true;
					Renderer.PopWorld();
				}
				Renderer.PushWorld(destinationPortal.GetTransformToPortal(this));
				for (int j = 0; j < World.Objects.Count; j++)
				{
					GameObject gameObject2 = World.Objects[j];
					if (gameObject2 is Portal || gameObject2 == this)
					{
						continue;
					}
					Vector3 position = gameObject2.Translation;
					if (gameObject2 is MoveableObject)
					{
						position = (gameObject2 as MoveableObject).DrawPosition;
					}
					Vector3 offset = position - transform.Translation;
					float side = Vector3.Dot(offset, transform.Right);
					float depth = Vector3.Dot(offset, transform.Forward);
					if (System.Math.Abs(side) < 0.1f && depth > 0f && depth <= 0.501f)
					{
						// Players and lasers draw their model with their own transform, so the
						// pushed portal transform applies; other objects use their normal Draw.
						if (gameObject2 is Player)
						{
							(gameObject2 as Player).DrawModel(gameObject2.Transform);
						}
						else if (gameObject2 is Laser)
						{
							(gameObject2 as Laser).DrawModel(gameObject2.Transform);
						}
						else
						{
							gameObject2.Draw(gameTime);
						}
					}
				}
				Renderer.PopWorld();
				Matrix m = Matrix.Identity;
				m *= Matrix.CreateTranslation(0f, 0.2f, -0.03f);
				m *= Transform;
				Renderer.PushWorld(m);
				(cutoutMesh.Effects[0] as BasicEffect).DiffuseColor = LinkColour.ToVector3();
				Renderer.DrawMesh(cutoutMesh);
				Renderer.PopWorld();
			}
			// Advances a fixed 1/60 per Draw, so the angle grows by pi/3.3 (about 0.95 rad) per
			// call. Three particles spaced 0.66 pi apart trace an ellipse 0.3 wide and 0.45 tall,
			// raised by 0.2.
			oldPartRot += 1f / 60f;
			float angle = oldPartRot * 60f / 3.3f * MathHelper.Pi;
			Matrix matrix = Transform * Renderer.World;
			for (int k = 0; k < 3; k++)
			{
				ParticleRef particleRef = World.GetParticleSystem("Particles/Spray").AddInstance(Vector3.Transform(new Vector3((float)System.Math.Cos(angle) * 0.3f, (float)System.Math.Sin(angle) * 0.45f + 0.2f, -0.03f), matrix));
				particleRef.Colour = LinkColour;
				angle += MathHelper.Pi * 0.66f;
			}
		}
		else
		{
			Vector3 translation = Translation;
			// A flying portal looks only 0.2 s of velocity ahead and tests only PortalWall,
			// without the door rule used in Update.
			Vector3 target = translation + new Vector3(Velocity.X, 0f, Velocity.Y) * 0.2f;
			Tile tile = World.Level.CastRay(translation, target, out var normal, out var hit, delegate(Tile tile, int tx, int ty)
			{
					return tile.Template.PortalWall;
			});
			if (tile != null)
			{
				Vector3 position = new Vector3((float)System.Math.Round(hit.X), hit.Y, (float)System.Math.Round(hit.Z));
				Vector3 along = Vector3.Cross(Vector3.Up, normal);
				position += normal * Vector3.Dot(hit - position, normal);
				float distance = Vector3.Dot(normal, translation - hit);
				// As the portal nears a wall, the left stream reuses the flight chain and a right
				// chain is created once, so the trail splits toward the two edges of the opening.
				if (!streamLeft.IsValid)
				{
					streamLeft = streamChain;
				}
				if (!streamRight.IsValid)
				{
					streamRight = streamSystem.NewChain();
				}
				streamLeft.AddNode(Vector3.Transform(Vector3.Lerp(translation, position - along * 0.3f, expandLerp), Renderer.World), Vector3.Zero, 1f, LinkColour);
				streamRight.AddNode(Vector3.Transform(Vector3.Lerp(translation, position + along * 0.3f, expandLerp), Renderer.World), Vector3.Zero, 1f, LinkColour);
				// Sets the value for the next Draw: distance over the approach speed gives seconds
				// to impact, measured in 0.2 s units. Distance 1 at speed 10 gives 0.5, so
				// expandLerp is 1 - 0.5 - 0.1 = 0.4.
				expandLerp = MathHelper.Clamp(1f - distance / Vector2.Dot(Velocity, -normal.XZ()) / 0.2f - 0.1f, 0f, 1f);
			}
			else
			{
				Vector3 streamPosition = Vector3.Transform(Translation, Renderer.World);
				ParticleRef sprayRef = World.GetParticleSystem("Particles/Spray").AddInstance(streamPosition);
				sprayRef.Colour = LinkColour * 0.5f;
				// In open space, each Draw adds a half-bright spray particle and a stream node
				// tinted with the link colour.
				int nodeIndex = streamChain.AddNode(streamPosition, 0f);
				BilboardChainSystem.Node node = streamChain.GetNode(nodeIndex);
				node.Colour = LinkColour;
				streamChain.SetNode(nodeIndex, ref node);
			}
		}
		base.Draw(gameTime);
	}

	/// <summary>
	/// Under row-vector order, this takes a point into this portal's local space, turns it half a
	/// turn about Y, and places it relative to other, so things leave facing outward.
	/// </summary>
	public Matrix GetTransformToPortal(Portal other)
	{
		return Matrix.Invert(Transform) * Matrix.CreateRotationY((float)System.Math.PI) * other.Transform;
	}
}
