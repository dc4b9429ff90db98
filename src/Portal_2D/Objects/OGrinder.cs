/*
 * Grinder object that draws two counter-spinning blade meshes and animates swallowed objects as
 * they shrink, wobble and sink over about one second. SwallowObject queues an object with a
 * progress of zero. Update advances each progress by frame time and drops it once it passes 1.
 * Draw redraws each queued object through a transform built from that progress and throws dust
 * while the progress is under 0.5.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.ParticleSystem;

namespace Portal_2D.Objects
{
    public class OGrinder : GameObject
    {
        /// <summary>
        /// Static, so all grinders share the blade meshes, loaded by the first instance's
        /// LoadContent.
        /// </summary>
        static ModelMesh blade1;
        static ModelMesh blade2;

        protected override void LoadContent()
        {
            if (blade1 == null)
                blade1 = TileTemplate.GetLevelMesh("grinder_blade1");

            if (blade2 == null)
                blade2 = TileTemplate.GetLevelMesh("grinder_blade2");

            base.LoadContent();
        }

        ParticleSystem dustParticles;

        public override void Load(World world)
        {
            base.Load(world);

            try
            {
                // If the lookup throws, dustParticles stays null and Draw skips the dust.
                dustParticles = World.GetParticleSystem("Particles/Dust");
            }
            catch { }
        }

        /// <summary>
        /// Created on the first swallow, so null means nothing has been swallowed yet.
        /// </summary>
        List<ShrinkingObject> shrinkingObjects;

        public override void Update(GameTime gameTime)
        {
            float dt = gameTime.ElapsedSeconds();

            if (shrinkingObjects != null)
            {
                for (int i = 0; i < shrinkingObjects.Count; i++)
                {
                    ShrinkingObject shrinkingObject = shrinkingObjects[i];
                    // ShrinkingObject is a struct, so the changed copy is written back, and
                    // RemoveAt(i--) keeps the index on the entry that moved down.
                    shrinkingObject.Lerp += dt;

                    if (shrinkingObject.Lerp > 1)
                        shrinkingObjects.RemoveAt(i--);
                    else
                        shrinkingObjects[i] = shrinkingObject;
                }
            }

            base.Update( gameTime );
        }

        public void PreDraw(GameTime gameTime)
        {
            if (blade1 != null && blade2 != null)
            {
                float totalSeconds = (float)gameTime.TotalGameTime.TotalSeconds;

                // Both blades are drawn in the grinder's own transform. blade2 turns at 6.5
                // radians a second and blade1 at 4.5 the other way, and each push is matched by a
                // pop.
                Renderer.PushWorld(Transform);

                Renderer.PushWorld(Matrix.CreateRotationY(totalSeconds * 6.5f));
                Renderer.DrawMesh(blade2);
                Renderer.PopWorld();

                Renderer.PushWorld(Matrix.CreateRotationY(totalSeconds * -4.5f));
                Renderer.DrawMesh(blade1);
                Renderer.PopWorld();

                Renderer.PopWorld();
            }
        }

        public override void Draw(GameTime gameTime)
        {
            if (shrinkingObjects != null)
            {
                foreach (ShrinkingObject shrinkingObject in shrinkingObjects)
                {
                    // Read left to right: move into the object's local frame, shrink to 1 - 0.9 *
                    // Lerp, add a small random wobble, move back, then sink by 3 * Lerp squared
                    // with slight sideways jitter. Example: Lerp 0.5 gives scale 0.55 and a drop
                    // of 0.75.
                    Matrix mat = Matrix.Invert(shrinkingObject.Object.Transform) * 
                        Matrix.CreateScale(1 - shrinkingObject.Lerp * 0.9f) *

                        Matrix.CreateFromYawPitchRoll((float)(rand.NextDouble()-0.5) * 0.4f, (float)(rand.NextDouble() - 0.5) * 0.2f, (float)(rand.NextDouble() - 0.5) * 0.2f) *

                        shrinkingObject.Object.Transform *
                        Matrix.CreateTranslation((float)(rand.NextDouble() - 0.5) * 0.05f, -shrinkingObject.Lerp * shrinkingObject.Lerp * 3, (float)(rand.NextDouble() - 0.5) * 0.05f);

                    Renderer.PushWorld(mat);
                    shrinkingObject.Object.Draw(gameTime);
                    Renderer.PopWorld();

                    if (dustParticles != null && shrinkingObject.Lerp < 0.5f)
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            // Two particles per frame start half a unit out from the grinder's
                            // transformed position and move back inward and downward.
                            Vector3 vec = Vector3.Normalize(Vector3Extension.Random) * 0.5f;
                            dustParticles.AddInstance(Vector3.Transform(Translation, Renderer.World) + vec, -vec + Vector3.Down, rand.Next(16), (float)(rand.NextDouble() - 0.5) * 20f);
                        }
                    }
                }
            }

            base.Draw( gameTime );
        }

        static Random rand = new Random();

        public void SwallowObject(MoveableObject obj)
        {
            if (shrinkingObjects == null)
                shrinkingObjects = new List<ShrinkingObject>();

            shrinkingObjects.Add(new ShrinkingObject()
            {
                Object = obj
            });

            if (Settings.EnableSounds)
                Game.Content.Load<SoundEffect>("Sounds/BlockCrush").Play();
        }

        struct ShrinkingObject
        {
            public MoveableObject Object;
            public float Lerp;
        }
    }
}
