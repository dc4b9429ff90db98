/*
 * Holds a tile grid built from an XML level or from Create, and spawns game objects for marker
 * characters through RequestGameObjectCreated. Draw pushes every tile mesh and any needed wall
 * mesh into one MeshCache per effect, then flushes them. Each cache reuses last frame's geometry
 * until InvalidateBatchCache forces a rebuild. Ambient occlusion from GetAOAt is baked into vertex
 * colors every few frames. CastRay tests a segment against the unit box of every tile.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.IO;
using System.Globalization;
using Portal_2D.Objects;

namespace Portal_2D {
	public class Level : DrawableGameComponent {
		/// <summary>
		/// Indexed [column, row] as the text map reads; a tile at (x, y) sits at world (x, 0, y).
		/// </summary>
		public Tile[,] Tiles;
		private List<MeshCache> caches = new List<MeshCache>();
		/// <summary>
		/// Called for each object that Load or SetTile spawns.
		/// </summary>
		public Action<GameObject> RequestGameObjectCreated;
		public string Message;

		public Level() : base(Game1.Game) {
			Initialize();
		}

		/// <summary>
		/// Returns 0 with no grid, so the loops in Draw and CastRay do nothing before Load or
		/// Create.
		/// </summary>
		public int Width {
			get {
				if (Tiles == null) return 0;
				return Tiles.GetLength(0);
			}
		}
		public int Height {
			get {
				if (Tiles == null) return 0;
				return Tiles.GetLength(1);
			}
		}

		/// <summary>
		/// Cells outside the grid, cells with SolidOverride and cells with no template all count as
		/// solid.
		/// </summary>
		public bool IsSolid(int tx, int ty) {
			if (tx < 0 || ty < 0 || tx >= Width || ty >= Height) return true;
			if (Tiles[tx, ty].SolidOverride) return true;

			TileTemplate tile = Tiles[tx, ty].Template;
			if (tile == null) return true;
			return tile.Solid;
		}
		/// <summary>
		/// Unlike IsSolid, returns null outside the grid rather than treating it as a wall.
		/// </summary>
		public Tile GetTileAt(int tx, int ty) {
			if (tx < 0 || ty < 0 || tx >= Width || ty >= Height) return null;
			return Tiles[tx, ty];
		}

		/// <summary>
		/// Order +X, -X, +Y, -Y must match wallMeshes, because Draw uses one index for both arrays.
		/// </summary>
		static Point[] dirs = new Point[] { new Point(1, 0), new Point(-1, 0), new Point(0, 1), new Point(0, -1) };
		static ModelMesh[] wallMeshes = new ModelMesh[] {
			TileTemplate.GetLevelMesh("left_wall"), TileTemplate.GetLevelMesh("right_wall"), TileTemplate.GetLevelMesh("front_wall"), TileTemplate.GetLevelMesh("back_wall")
		};

		/// <summary>
		/// Builds a '#' border around ' ' cells; for example, size (3,3) leaves only (1,1) open. It
		/// spawns no objects and does not touch the caches.
		/// </summary>
		public void Create(Point size) {
			Tiles = new Tile[size.X, size.Y];
			for (int x = 0; x < size.X; x++) {
				for (int y = 0; y < size.Y; y++) {
					TileTemplate template = (x == 0 || y == 0 || x == size.X - 1 || y == size.Y - 1) ? TileTemplate.Templates['#'] : TileTemplate.Templates[' '];
					Tiles[x, y] = new Tile(template);
				}
			}
		}


		/// <summary>
		/// padLeft adds columns and rows before the grid and padRight after it, so old tile (ox,
		/// oy) moves to (ox + padLeft.X, oy + padLeft.Y). For example, a 5x4 grid with padLeft
		/// (1,0) and padRight (0,2) becomes 6x6. A negative value crops that side, since only
		/// in-range cells are copied.
		/// </summary>
		public void Resize(Point padLeft, Point padRight) {
			Point size = new Point(Tiles.GetLength(0) + padLeft.X + padRight.X, Tiles.GetLength(1) + padLeft.Y + padRight.Y);
			Tile[,] newtiles = new Tile[size.X, size.Y];
			for (int x = 0; x < newtiles.GetLength(0); x++) {
				for (int y = 0; y < newtiles.GetLength(1); y++) {
					int ox = x - padLeft.X, oy = y - padLeft.Y;
					if (ox >= 0 && oy >= 0 && ox < Tiles.GetLength(0) && oy < Tiles.GetLength(1)) {
						newtiles[x, y] = Tiles[ox, oy];
					}
					else {
						newtiles[x, y] = new Tile(TileTemplate.Templates[' ']);
					}
				}
			}
			Tiles = newtiles;
			InvalidateBatchCache();
		}
		public void SetTile(int tx, int ty, TileTemplate template) {

			// A new Tile replaces the old one, so any SolidOverride on that cell is lost.
			Tiles[tx, ty] = new Tile(template);
			InvalidateBatchCache();
			AddObjectForTemplate(tx, ty, template.Char, obj => { if (RequestGameObjectCreated != null) RequestGameObjectCreated(obj); });
		}
		/// <summary>
		/// Maps a marker character to a new object at the tile's position, using a per-type height.
		/// </summary>
		void AddObjectForTemplate(int tx, int ty, char c, Action<GameObject> onObject) {
			if (c == '|' || c == '-') {
				//put portal in world
				Portal p = new Portal();
				p.Opened = true;
				p.LinkId = 1;

				// '|' looks along X and '-' along the row axis. The portal sits halfway toward a
				// solid neighbour and faces back into this cell. For example, '|' at (4,2) with a
				// wall at (5,2) gives normal (-1,0,0) and position (4.5, 0.3, 2). If both sides
				// are solid, the negative side wins because it is checked last.
				Point axis = (c == '|') ? new Point(1, 0) : new Point(0, 1);
				for (int i = 0; i < 2; i++) {
					Point dir = axis; if (i == 1) { dir.X *= -1; dir.Y *= -1; }

					if (IsSolid(tx + dir.X, ty + dir.Y)) {
						Vector3 normal = new Vector3(-dir.X, 0, -dir.Y);
						p.Transform = Matrix.CreateWorld(new Vector3(tx, 0.3f, ty) - normal * 0.5f, normal, Vector3.Up);
					}
				}
				if (onObject != null) onObject(p);

			}

			if (c == 'S') {
				//start position
				onObject(new Player() { Transform = Matrix.CreateTranslation(tx, 0.4f, ty) });
			}

			if (c == 'B') {
				onObject(new Block() { Transform = Matrix.CreateTranslation(tx, 0f, ty) });
			}

			if (c == 'L') {
				// Turned a quarter turn about Y before moving it to the tile.
				onObject(new Laser() { Transform = Matrix.CreateRotationY(-MathHelper.PiOver2) * Matrix.CreateTranslation(tx, 0.5f, ty) });
			}

			if (c == 'G') {
				onObject(new GunPickup() { Transform = Matrix.CreateTranslation(tx, 0.5f, ty) });
			}

			if (c == 'D') {
				onObject(new EndLights() { Transform = Matrix.CreateTranslation(tx, 0.02f, ty) });
			}

			if (c == 'R') {
				onObject(new ORobot() { Transform = Matrix.CreateTranslation(tx, 0f, ty) });
			}

			if (c == 'O') {

				onObject(new OGrinder() { Transform = Matrix.CreateTranslation(tx, 0f, ty) });
			}

			if (c == 'd') {
				onObject(new ODoor() { Transform = Matrix.CreateTranslation(tx, 0f, ty), ShouldBeClosed = true });
			}

			if (c == 's') {
				onObject(new OSwitch() { Transform = Matrix.CreateTranslation(tx, 0f, ty) });
			}

		}

		/// <summary>
		/// Reads optional settings, then the character map, then explicit objects. Tiles are built
		/// before any object is spawned.
		/// </summary>
		public void Load(XElement levelXml) {

			List<string> lines = new List<string>();
			bool enablePortalGun = true;

			XElement settings = levelXml.Element("settings");
			if (settings != null) {
				// A missing element throws inside the try and keeps the default true; any value
				// other than "true" disables the gun.
				try { enablePortalGun = settings.Element("portal_gun").Value == "true"; }
				catch { }
				try { Message = settings.Element("message").Value; }
				catch { }
				if (string.IsNullOrWhiteSpace(Message)) Message = null;
			}

			//Read data as simple strings
			XElement data = levelXml.Element("data");
			if (data != null) {
				using (StringReader reader = new StringReader(data.Value)) {
					// A line is kept only if it is at least as long as every line kept before it,
					// and at least 2 characters long. This skips the short lines that XML
					// indentation leaves around the text. At most 100 lines are read. For example,
					// "####", "#  #", "##" keeps the first two.
					int length = 2;
					for (int i = 0; i < 100; i++) {
						string line = reader.ReadLine();
						if (line == null) break;
						if (line.Length >= length) {
							if (line.Length > length) length = line.Length;
							lines.Add(line);
						}
					}
				}
			}

			//Convert to tile template arrays.
			Tiles = new Tile[lines[0].Length, lines.Count];
			for (int y = 0; y < lines.Count; y++) {
				string line = lines[y];
				// The width comes from lines[0], which is the shortest kept line, so longer later
				// lines are cut to that width.
				for (int x = 0; x < Tiles.GetLength(0); x++) {
					char c = line[x];
					// Unknown characters become ' '; the empty Tile branch is reached only if ' '
					// itself has no template.
					if (!TileTemplate.Templates.ContainsKey(c)) c = ' ';
					if (TileTemplate.Templates.ContainsKey(c)) {
						Tiles[x, y] = new Tile(TileTemplate.Templates[c]);
					}
					else {
						Tiles[x, y] = new Tile();
					}
				}
			}
			//Add objects
			for (int y = 0; y < lines.Count; y++) {
				string line = lines[y];
				for (int x = 0; x < Tiles.GetLength(0); x++) {
					// A second pass, so that portal placement's IsSolid checks see the finished
					// grid, including cells to the right and below.
					AddObjectForTemplate(x, y, line[x], obj => {
						// Applies the settings flag to the player spawned from 'S'.
						if (obj is Player) (obj as Player).EnableGun = enablePortalGun;
						if (RequestGameObjectCreated != null) RequestGameObjectCreated(obj);
					});
				}
			}

			XElement objects = levelXml.Element("objects");
			if (objects != null) {
				foreach (XNode node in objects.Nodes()) {
					XElement element = node as XElement;
					if (element == null) continue;

					GameObject obj = null;

					// Unknown element names leave obj null and are skipped. For each type, a
					// missing or unparsable attribute keeps the default set here.
					switch (element.Name.LocalName) {
						case "portal":
							Portal portal = new Portal();
							portal.Opened = true;
							portal.LinkId = 1;
							portal.Translation = new Vector3(0, 0.3f, 0);
							try { portal.LinkId = int.Parse(element.Attribute("link_id").Value, CultureInfo.InvariantCulture); }
							catch { }

							obj = portal;
							break;
						case "robot":
							ORobot robot = new ORobot();
							robot.Translation = new Vector3(0, 0.3f, 0);
							obj = robot;
							break;
						case "zombie":
							Zombie zombie = new Zombie();
							zombie.Translation = new Vector3(0, 0.4f, 0);
							try { zombie.Speed = float.Parse(element.Attribute("speed").Value, CultureInfo.InvariantCulture); }
							catch { }
							obj = zombie;
							break;
						case "door":
							ODoor door = new ODoor();
							door.Translation = new Vector3(0, 0, 0);
							door.ShouldBeClosed = true;
							try { door.LinkId = int.Parse(element.Attribute("link_id").Value, CultureInfo.InvariantCulture); }
							catch { }
							try { door.ShouldBeClosed = bool.Parse(element.Attribute("closed").Value); }
							catch { }
							obj = door;
							break;
						case "switch":
							OSwitch theSwitch = new OSwitch();
							theSwitch.Translation = new Vector3(0, 0, 0);
							try { theSwitch.LinkId = int.Parse(element.Attribute("link_id").Value, CultureInfo.InvariantCulture); }
							catch { }
							obj = theSwitch;
							break;
					}

					if (obj != null) {
						// Only the coordinates given override the translation, so the per-type
						// default height stays when "y" is absent.
						Vector3 t = obj.Translation;
						try { t.X = float.Parse(element.Attribute("x").Value, CultureInfo.InvariantCulture); }
						catch { }
						try { t.Y = float.Parse(element.Attribute("y").Value, CultureInfo.InvariantCulture); }
						catch { }
						try { t.Z = float.Parse(element.Attribute("z").Value, CultureInfo.InvariantCulture); }
						catch { }
						obj.Translation = t;

						try { obj.Rotation = float.Parse(element.Attribute("rot").Value, CultureInfo.InvariantCulture); }
						catch { }
						RequestGameObjectCreated(obj);
					}
				}
			}

			// The grid was replaced, so the cached geometry must be rebuilt.
			InvalidateBatchCache();
		}

		/// <summary>
		/// Releases each cache's GPU buffers but keeps the caches in the list.
		/// </summary>
		public void Unload() {
			//unload caches
			for (int i = 0; i < caches.Count; i++) {
				caches[i].Unload();
			}
		}

		/// <summary>
		/// Caches are matched by effect reference. The first use of an effect creates a cache and
		/// allocates its vertex and index buffers.
		/// </summary>
		MeshCache GetMeshCache(Effect effect) {
			for (int i = 0; i < caches.Count; i++) {
				if (caches[i].lastUsedEffect == effect) return caches[i];
			}
			//this means we're rendering a new effect for the first time
			//(if we knew in advance, we could load these caches on setup!)
			MeshCache cache = new MeshCache(effect, this);
			caches.Add(cache);
			return cache;
		}

		/// <summary>
		/// Each flush first draws what is pending, then resets the counts and marks the cache for a
		/// full geometry and AO refresh.
		/// </summary>
		public void InvalidateBatchCache() {
			for (int i = 0; i < caches.Count; i++) {
				caches[i].FlushBatchCache(true);
			}
		}

		/// <summary>
		/// Don't bother updating mesh caches
		/// </summary>
		public void IgnoreCacheChanges() {
			// Pushes the next AO recompute far off; the next invalidation or overflow flush resets
			// the counter to 0.
			for (int i = 0; i < caches.Count; i++) {
				caches[i].frameTillAORefresh = 100000;
			}
		}



		void DrawMeshWithAO(ModelMesh mesh, int tx, int ty) {
			// Keeps the bone's rotation and scale but replaces its translation with the tile
			// position.
			Matrix transform = mesh.ParentBone.Transform;
			transform.Translation = new Vector3(tx, 0, ty);
			for (int j = 0; j < mesh.MeshParts.Count; j++) {
				ModelMeshPart part = mesh.MeshParts[j];
				GetMeshCache(part.Effect).PushMesh(part, ref transform);
			}
		}

		public override void Draw(GameTime gameTime) {
			if (caches.Count == 0) GetMeshCache(TileTemplate.Templates['O'].Mesh.Effects[0]);

			//generate meshes
			for (int x = 0; x < Width; x++) {
				for (int y = 0; y < Height; y++) {
					TileTemplate tile = Tiles[x, y].Template;
					if (tile != null && tile.Mesh != null) {
						DrawMeshWithAO(tile.Mesh, x, y);
						// A template with AOHeight below -0.1 is a lowered floor. It gets a wall
						// on each side whose neighbour is higher, and off-grid neighbours count as
						// height 2, so edge floors are always walled.
						if (tile.AOHeight < -0.1f) {
							//floor, need to draw walls
							for (int i = 0; i < 4; i++) {
								Point p = dirs[i];
								int ntx = x + p.X;
								int nty = y + p.Y;
								Tile nei = GetTileAt(ntx, nty);
								float nAOH = 2;
								if (nei != null && nei.Template != null) nAOH = nei.Template.AOHeight;
								if (nAOH > tile.AOHeight) {
									DrawMeshWithAO(wallMeshes[i], x, y);
								}
							}
						}
					}
				}
			}
			//flush mesh caches
			for (int i = 0; i < caches.Count; i++) {
				// Flushing without invalidation draws and resets the counts but keeps the
				// geometry. This relies on the same meshes being pushed in the same order each
				// frame.
				caches[i].FlushBatchCache(false);
			}
			base.Draw(gameTime);
		}

		/// <summary>
		/// Samples the 2x2 tiles around the point; each adds a quarter of how far its AOHeight
		/// rises above pos.Y. For example, pos (3.2, 0, 5.7) checks (3,5) to (4,6); one tile of
		/// height 1 gives 0.25, which becomes 1 - 0.75 * 0.65 = 0.5125 when pos.Y is below -0.3.
		/// </summary>
		public float GetAOAt(Vector3 pos) {
			Point min = new Point((int)Math.Round(pos.X - 0.5f), (int)Math.Round(pos.Z - 0.5f));
			Point max = new Point(min.X + 1, min.Y + 1);

			float addAO = 0f;
			for (int x = min.X; x <= max.X; x++) {
				for (int y = min.Y; y <= max.Y; y++) {
					Tile t = GetTileAt(x, y);
					if (t != null) {
						float ao = t.Template.AOHeight;
						// A tile with SolidOverride counts as height 0.8 whatever its template
						// says.
						if (t.SolidOverride) ao = 0.8f;
						addAO += Math.Max(ao - pos.Y, 0) / 4f;
					}
				}
			}
			if (pos.Y < -0.3f) {
				//in a hole!
				addAO = 1 - (1 - addAO) * 0.65f;
			}

			return MathHelper.Clamp(addAO, 0, 1);
		}

		/// <summary>
		/// Tests every included tile's box, spanning y 0 to 1, and keeps the nearest hit that lies
		/// within the segment. The normal is taken from whichever of the local X or Z offsets is
		/// larger; a hit at local (0.5, _, 0.2) gives (1, 0, 0).
		/// </summary>
		public Tile CastRay(Vector3 from, Vector3 to, out Vector3 normal, out Vector3 hit, IncludeDel include) {
			float dist = Vector3.Distance(to, from);
			Ray ray = new Ray(from, (to - from) / dist);
			float fraction = dist;
			normal = hit = Vector3.Zero;
			Tile hittile = null;

			for (int x = 0; x < Width; x++) {
				for (int y = 0; y < Height; y++) {

					TileTemplate tile = Tiles[x, y].Template;
					if (tile == null) continue;
					if (include != null && !include(Tiles[x, y], x, y)) continue;

					BoundingBox box = new BoundingBox(
						new Vector3(x - 0.5f, 0, y - 0.5f), new Vector3(x + 0.5f, 1, y + 0.5f)
					);
					float? intersect = ray.Intersects(box);
					if (intersect != null) {
						// Keeps only hits nearer than the segment end or nearer than a previous
						// hit.
						if (intersect.Value >= fraction) continue;
						hittile = Tiles[x, y];
						hit = ray.Position + ray.Direction * intersect.Value;
						Vector3 local = hit - new Vector3(x, 0, y);
						if (Math.Abs(local.X) < Math.Abs(local.Z)) {
							normal = new Vector3(0, 0, Math.Sign(local.Z));
						}
						else {
							normal = new Vector3(Math.Sign(local.X), 0, 0);
						}
						fraction = intersect.Value;
					}
				}
			}

			return hittile;
		}

		/// <summary>
		/// Returning false excludes that tile from CastRay.
		/// </summary>
		public delegate bool IncludeDel(Tile tile, int tx, int ty);

		/// <summary>
		/// CPU arrays mirrored into GPU buffers that batch every mesh part sharing one effect.
		/// There is room for 2408 vertices, but aoCache smooths only the first 2048.
		/// </summary>
		class MeshCache {
			VertexBuffer vertBuffer;
			IndexBuffer indBuffer;
			public int usedVerts;
			public int usedInds;
			public Effect lastUsedEffect;
			Level level;
			/// <summary>
			/// When true, PushMesh rewrites geometry and DrawCache re-uploads it; when false, the
			/// arrays are reused as they are.
			/// </summary>
			bool needsFullRefresh;
			bool hasOverflowed;

			public VertexPositionColorTexture[] vertCache = new VertexPositionColorTexture[2048 + 360];
			float[] aoCache = new float[2048];
			public short[] indCache = new short[2048 + 360];
			/// <summary>
			/// AO is recomputed when this reaches 0 and then reset to 4, so about every fifth drawn
			/// frame.
			/// </summary>
			public int frameTillAORefresh;

			public MeshCache(Effect effect, Level _level) {
				lastUsedEffect = effect;
				// Vertex colors must be enabled for the baked AO to show with a BasicEffect.
				if (lastUsedEffect is BasicEffect) (lastUsedEffect as BasicEffect).VertexColorEnabled = true;
				level = _level;
				needsFullRefresh = true;
				vertBuffer = new VertexBuffer(_level.GraphicsDevice, typeof(VertexPositionColorTexture), vertCache.Length, BufferUsage.WriteOnly);
				indBuffer = new IndexBuffer(_level.GraphicsDevice, IndexElementSize.SixteenBits, indCache.Length, BufferUsage.WriteOnly);
			}

			public void Unload() {
				if (vertBuffer != null) {
					vertBuffer.Dispose();
					vertBuffer = null;
				}
				if (indBuffer != null) {
					indBuffer.Dispose();
					indBuffer = null;
				}
			}

			public void DrawCache() {
				if (usedVerts == 0) return;

				//setup dynamic shadowing!
				bool vertsDirty = needsFullRefresh, indsDirty = needsFullRefresh;
				if (frameTillAORefresh <= 0) {
					for (int i = 0; i < usedVerts; i++) {
						Vector3 pos = vertCache[i].Position;
						float ao = level.GetAOAt(pos);
						if (i < aoCache.Length) {
							if (needsFullRefresh) {
								aoCache[i] = ao;
							}
							else {
								float difference = ao - aoCache[i];
								if (difference != 0) {
									// AO moves at most 0.05 per refresh; for example, a cached 0.2
									// with a target of 0.5 becomes 0.25.
									if (Math.Abs(difference) < 0.05f) aoCache[i] = ao;
									else aoCache[i] += difference < 0 ? -0.05f : 0.05f;
									vertsDirty = true;
									ao = aoCache[i];
								}
							}
						}
						// An ao of 0 gives white and 1 gives black.
						vertCache[i].Color = Color.Lerp(Color.White, Color.Black, ao);
					}
					frameTillAORefresh = 4;
				}
				else {
					frameTillAORefresh--;
				}

				GraphicsDevice device = level.GraphicsDevice;
				if (vertsDirty) vertBuffer.SetData(vertCache, 0, usedVerts);
				if (indsDirty) indBuffer.SetData(indCache, 0, usedInds);

				Renderer.SetEffectStates(lastUsedEffect, false);
				lastUsedEffect.CurrentTechnique.Passes[0].Apply();

				device.SetVertexBuffer(vertBuffer);
				device.Indices = indBuffer;
				device.BlendState = BlendState.AlphaBlend;
				device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, usedVerts, 0, usedInds / 3);
				needsFullRefresh = false;

				device.SetVertexBuffer(null);
				device.Indices = null;
			}

			public void FlushBatchCache(bool invalidate) {
				DrawCache();
				usedVerts = 0;
				usedInds = 0;
				// An overflow flush sets hasOverflowed, so the end-of-frame flush forces another
				// full refresh. A cache that overflows every frame is therefore rebuilt every
				// frame.
				if (invalidate || hasOverflowed) { needsFullRefresh = true; frameTillAORefresh = 0; }
				if (invalidate) hasOverflowed = true;
				else hasOverflowed = false;
			}

			public void PushMesh(ModelMeshPart mesh, ref Matrix world) {

				VertexPositionColorTexture[] verts = mesh.GetVerts();
				short[] inds = mesh.GetInds();

				// A full batch is drawn and restarted from zero before this part is added.
				if (usedVerts + verts.Length >= vertCache.Length || usedInds + inds.Length > indCache.Length) FlushBatchCache(true);

				if (needsFullRefresh) {
					// Indices are offset by the current vertex count so they point into the shared
					// vertex array; this must run before usedVerts advances.
					for (int i = 0; i < inds.Length; i++) indCache[usedInds++] = (short)(inds[i] + usedVerts);
					for (int i = 0; i < verts.Length; i++) {
						vertCache[usedVerts].TextureCoordinate = verts[i].TextureCoordinate;
						Vector3.Transform(ref verts[i].Position, ref world, out vertCache[usedVerts].Position);
						usedVerts++;
					}
				}
				else {
					// The arrays already hold this part from the last full refresh, so only the
					// counters advance.
					usedVerts += verts.Length;
					usedInds += inds.Length;
				}
			}
		}
	}
}
