/*
 * Animates a sliding door and keeps its level tile's solidity in step with a requested state.
 * Callers set ShouldBeClosed, and Update copies it to the tile's SolidOverride and to
 * isSolidOverride only while the player is outside the door's sector. The slide follows that
 * applied state, not the request. Draw offsets the door mesh by the slide value and adds a pulsing
 * light in the linked switch colour.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

namespace Portal_2D.Objects
{
    public class ODoor : GameObject
    {
        public int LinkId;
        private static ModelMesh doorMesh = null;
        private static ModelMesh doorLightMesh = null;
        private bool closed;
        /// <summary>
        /// The closed state last written to the tile. It differs from closed while a change waits
        /// for the player to leave.
        /// </summary>
        private bool isSolidOverride;
        public bool ShouldBeClosed
        {
            get { return closed; }
            set
            {
                if (closed == value)
                    return;
                closed = value;
            }
        }
        public bool IsClosed
        {
            get { return isSolidOverride; }
        }

        /// <summary>
        /// NaN until the first Update sets it. Until then CloseLerp reports the target, so a new
        /// door draws fully open or shut.
        /// </summary>
        private float closeLerp = float.NaN;
        public float CloseLerp
        {
            get
            {
                if(!float.IsNaN(closeLerp))
                    return closeLerp;

                return ((ShouldBeClosed)?1f:0f);
            }
        }

        public ODoor()
        {
        }

        protected override void LoadContent()
        {
            if(doorMesh == null)
                doorMesh = TileTemplate.GetLevelMesh("door");
            if(doorLightMesh == null)
                doorLightMesh = TileTemplate.GetLevelMesh("door_light");

            base.LoadContent();
        }

        public override void Load(Portal_2D.World world)
        {
            base.Load(world);
        }

        public override void Unload()
        {
            ShouldBeClosed = false;

            base.Unload();
        }

        public override void Update(GameTime gameTime)
        {
            if (float.IsNaN(closeLerp))
                closeLerp = (ShouldBeClosed) ? 1f : 0f;

            // Moves 2 units per second toward the applied state, so a full open or close takes 0.5
            // s. The clamp keeps the value between 0 and 1.
            closeLerp = MathHelper.Clamp(closeLerp + gameTime.ElapsedSeconds() * ((isSolidOverride) ? 2f : -2f), 0f, 1f);
            
            if (ShouldBeClosed != isSolidOverride)
            {
                int sectorX, sectorY;
                World.WorldToSector(Translation, out sectorX, out sectorY);

                bool playerHere = false;
                if (World.Player != null)
                {
                    int playerSectorX, playerSectorY;
                    World.WorldToSector(World.Player.Translation, out playerSectorX, out playerSectorY);
                    playerHere = sectorX == playerSectorX && sectorY == playerSectorY;
                }

                // Waits while the player shares the sector, so the tile never turns solid or
                // passable under them. The check repeats each frame until it can apply.
                if (!playerHere && World.Level.Tiles[sectorX, sectorY].SolidOverride != closed)
                {
                    World.Level.Tiles[sectorX, sectorY].SolidOverride = closed;
                    isSolidOverride = closed;
                }
            }

            base.Update(gameTime);
        }

        /// <summary>
        /// Applies the tint and alpha, draws, then resets the effects to white, opaque and
        /// vertex-coloured. White, or an alpha of 1 or more, is left as it is.
        /// </summary>
        private void DrawMesh(ModelMesh mesh, Color colour, float alpha)
        {
            for (int i = 0; i < mesh.Effects.Count; i++)
            {
                BasicEffect effect = mesh.Effects[i] as BasicEffect;

                effect.VertexColorEnabled = false;
                if (colour != Color.White)
                    effect.DiffuseColor = colour.ToVector3();
                if (alpha < 1f)
                    effect.Alpha = alpha;
            }

            Renderer.DrawMesh(mesh);

            for (int i = 0; i < mesh.Effects.Count; i++)
            {
                BasicEffect effect = mesh.Effects[i] as BasicEffect;

                effect.VertexColorEnabled = true;
                if (colour != Color.White)
                    effect.DiffuseColor = Vector3.One;
                if (alpha < 1f)
                    effect.Alpha = 1f;
            }
        }

        public override void Draw(GameTime gameTime)
        {
            if (doorMesh != null)
            {
                // SmoothStep eases the door from 0.619 units below its position when open
                // (CloseLerp 0) to its position when closed (CloseLerp 1).
                Renderer.PushWorld(this.Transform * Matrix.CreateTranslation(0f, MathHelper.SmoothStep(-0.619f, 0f, CloseLerp), 0f));
                DrawMesh(doorMesh, Color.White, 1f);

                GraphicsDevice.BlendState = BlendState.Additive;
                // The alpha pulses with a 2 s period between 0.6 and 1.4. At 1.5 s the sine is -1,
                // the clamp gives 0 and the alpha is 0.6. At 1 or above, DrawMesh leaves the alpha
                // unchanged.
                DrawMesh(doorLightMesh, OSwitch.LinkColours[LinkId], 0.6f + MathHelper.Clamp(0.5f + (float)Math.Sin(gameTime.TotalGameTime.TotalSeconds * MathHelper.Pi), 0f, 1f) * 0.8f);
                GraphicsDevice.BlendState = BlendState.AlphaBlend;

                Renderer.PopWorld();
            }

            base.Draw(gameTime);
        }
    }
}
