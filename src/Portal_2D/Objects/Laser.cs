/*
 * A laser that draws a four-node billboard chain from its position along its forward direction and
 * marks its own tile as solid. Each Update scans up to 14 tiles along the sector x axis for the
 * first solid, non-fillable tile and stores that distance in ReachDistance. Draw eases the drawn
 * length reachDist toward ReachDistance and moves the chain nodes. Load must run before Draw or
 * Unload, because both use the chain it creates.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace Portal_2D.Objects
{
    public class Laser : GameObject
    {
        Chain laserChain;

        Model laserModel;

        /// <summary>
        /// Rewritten on every Update; 15 is also the result when nothing blocks the beam.
        /// </summary>
        public int ReachDistance = 15;

        /// <summary>
        /// The drawn beam length. It starts at 0 and is moved toward ReachDistance during Draw.
        /// </summary>
        float reachDist;

        protected override void LoadContent()
        {
            laserModel = Game.Content.Load<Model>("Laser");

            base.LoadContent();
        }

        public override void Load(World world)
        {
            base.Load(world);

            // The chain has four nodes: the start, the end of a 0.2 lead-in, the start of a 0.2
            // end segment, and the tip. Draw rewrites all four each frame, so these positions are
            // only a starting point.
            laserChain = World.GetBilboardChainSystem("Particles/Laser").NewChain();
            laserChain.AddNode(Transform.Translation, Vector3.Zero, 1);
            laserChain.AddNode(Transform.Translation + Transform.Forward * .2f, Vector3.Zero, 1);
            laserChain.AddNode(Transform.Translation + Transform.Forward * 10, Vector3.Zero, 1);
            laserChain.AddNode(Transform.Translation + Transform.Forward * 10.2f, Vector3.Zero, 1);

            int tx, ty;
            World.WorldToSector(Translation, out tx, out ty);
            Tile tile = World.Level.GetTileAt(tx, ty);
            // The laser's own tile is forced solid through SolidOverride, which the reach scan in
            // Update also honours.
            if(tile != null)
                tile.SolidOverride = true;
        }

        public override void Unload()
        {
            laserChain.Remove();
            
            base.Unload();
        }

        public override void Update(GameTime gameTime)
        {
            int tx, ty;
            World.WorldToSector(Translation, out tx, out ty);
            // 15 means nothing blocked the beam within the 14 scanned tiles.
            int reach = 15;
            for (int i = 1; i < 15; i++)
            {
                Tile test = World.Level.GetTileAt(tx + i, ty);
                if (test != null)
                {
                    // Fillable tiles never stop the beam, even if they are solid; a tile with no
                    // template stops it only through SolidOverride.
                    bool fillable = test.Template != null && test.Template.Fillable;
                    if (fillable == false)
                    {
                        if (test.SolidOverride || (test.Template != null && test.Template.Solid))
                        {
                            reach = i;
                            break;
                        }
                    }
                }
            }

            ReachDistance = reach;

            base.Update(gameTime);
        }

        public void DrawModel(Matrix matrix)
        {
            Renderer.DrawModel(laserModel, matrix);
        }

        public override void Draw(GameTime gameTime)
        {
            if (laserChain.IsValid)
            {
                // Node positions are in world space, so the local position and forward direction
                // go through the renderer's current world matrix.
                Vector3 abs = Vector3.Transform(Transform.Translation, Renderer.World);
                Vector3 forward = Vector3.TransformNormal(Transform.Forward, Renderer.World);

                BilboardChainSystem.Node node = laserChain.GetNode(0);
                node.Position = abs;
                laserChain.SetNode(0, ref node);
                node.Position = abs + forward * .2f;
                laserChain.SetNode(1, ref node);
                // The chain is written before reachDist is updated below, so it shows the previous
                // frame's length.
                node.Position = abs + forward * (reachDist - .2f);
                laserChain.SetNode(2, ref node);
                node.Position = abs + forward * reachDist;
                laserChain.SetNode(3, ref node);
            }

            // Large gaps snap to within 0.5 of the target, then close at 1 unit per second. With
            // reachDist 0 and ReachDistance 5, it jumps to 4.5 and then takes about 0.5 s more.
            if (Math.Abs(reachDist - ReachDistance) > .5f)
            {
                reachDist = ReachDistance + Math.Sign(reachDist - ReachDistance) * .5f;
            }
            else
            {
                float dif = ReachDistance - reachDist, delta = gameTime.ElapsedSeconds();
                if (dif < -delta)
                {
                    reachDist -= delta;
                }
                else if (dif > delta)
                {
                    reachDist += delta;
                }
                else
                {
                    // Within one frame's step it lands exactly on the target instead of
                    // overshooting.
                    reachDist = ReachDistance;
                }
            }

            DrawModel(Transform);
            
            base.Draw(gameTime);
        }

        public Vector2 GetKnockback(Vector3 pos)
        {
            // Pushes along y by 10, negative when pos has a lower z than the laser.
            if (pos.Z < Translation.Z)
                return new Vector2(0, -10);
            return new Vector2(0, 10);
        }
    }
}
