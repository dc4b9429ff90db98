using System;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.ParticleSystem
{
    /// <summary>
    /// A handle to one particle of a system, so its colour can be set after it is added.
    /// </summary>
    public struct ParticleRef
    {
        ParticleSystem system;
        int index;

        public ParticleRef(ParticleSystem system, int index)
        {
            this.system = system;
            this.index = index;
        }

        public Color Colour
        {
            set { system.SetColour(index, value); }
        }
    }

    /// <summary>
    /// Camera-facing textured quads that move with a velocity and gravity, grow from StartSize to
    /// EndSize and fade over their Duration.
    /// </summary>
    public class ParticleSystem : DrawableGameComponent
    {
        /// <summary>
        /// The particles form a ring buffer; once it is full the oldest particle is replaced.
        /// </summary>
        public const int PARTICLECOUNT = 512;

        public struct Particle
        {
            public Vector3 Position;
            public Vector3 Velocity;
            public Color Colour;
            public float Rotation;
            public float Spin;
            public float TimeCreated;
        }

        /// <summary>
        /// How the alpha of a particle changes over its life
        /// </summary>
        public enum FadeModes
        {
            /// <summary>
            /// Particles fade in and out, brightest half way through their life
            /// </summary>
            Both,
            /// <summary>
            /// Particles fade in from their start
            /// </summary>
            Start,
            /// <summary>
            /// Particles fade out towards their end
            /// </summary>
            End,
            /// <summary>
            /// No fading of particles
            /// </summary>
            None
        };

        public FadeModes FadeMode;

        /// <summary>
        /// Wether the system should be additive or stick with alpha blending
        /// </summary>
        public bool Additive;

        /// <summary>
        /// How long a particle lasts for
        /// </summary>
        public float Duration;

        /// <summary>
        /// The size of every particle is Size times the lerp from StartSize to EndSize over its life
        /// </summary>
        public float Size, StartSize, EndSize;

        public Vector3 Gravity;

        /// <summary>
        /// The camera orientation. If its M44 is non-zero, this matrix orients the quads;
        /// otherwise they face the camera.
        /// </summary>
        public Matrix Orientation;

        protected BasicEffect effect;

        private Particle[] particles = new Particle[PARTICLECOUNT];
        private int firstParticle = 0, lastParticle = 0;
        private VertexPositionColorTexture[] verticies = new VertexPositionColorTexture[PARTICLECOUNT * 6];
        protected int activeVCount;
        protected float currentTime;

        /// <summary>
        /// Two triangles a quad, clockwise as the camera sees them.
        /// </summary>
        private static readonly Vector2[] corners = new Vector2[] {
            new Vector2(-1, -1), new Vector2(-1, 1), new Vector2(1, 1),
            new Vector2(-1, -1), new Vector2(1, 1), new Vector2(1, -1) };

        public Texture2D Texture
        {
            set
            {
                effect.Texture = value;
                effect.TextureEnabled = (value != null);
            }
        }

        public ParticleSystem(Game game)
            : base(game)
        {
            DrawOrder = 10;
            Duration = 1;
            Size = StartSize = EndSize = 1;
            Gravity = Vector3.Zero;

            for (int i = 0; i < verticies.Length; i++)
                verticies[i].TextureCoordinate = (corners[i % 6] + Vector2.One) * 0.5f;

            this.Initialize();
        }

        protected override void LoadContent()
        {
            if (effect == null)
            {
                effect = new BasicEffect(GraphicsDevice);
                effect.VertexColorEnabled = true;
            }

            base.LoadContent();
        }

        public ParticleRef AddInstance(Vector3 position)
        {
            return AddInstance(position, Vector3.Zero, 0, 0);
        }

        /// <summary>
        /// Adds a particle moving with velocity, turned by rotation and turning by spin radians a second.
        /// </summary>
        public ParticleRef AddInstance(Vector3 position, Vector3 velocity, float rotation, float spin)
        {
            int index = lastParticle;
            particles[index] = new Particle()
            {
                Position = position,
                Velocity = velocity,
                Colour = Color.White,
                Rotation = rotation,
                Spin = spin,
                TimeCreated = currentTime
            };

            lastParticle = (lastParticle + 1) % PARTICLECOUNT;
            if (lastParticle == firstParticle)
                firstParticle = (firstParticle + 1) % PARTICLECOUNT;

            return new ParticleRef(this, index);
        }

        public void SetColour(int index, Color colour)
        {
            particles[index].Colour = colour;
        }

        /// <summary>
        /// Gets the number of live particles.
        /// </summary>
        public int ParticleCount
        {
            get { return (lastParticle - firstParticle + PARTICLECOUNT) % PARTICLECOUNT; }
        }

        public override void Update(GameTime gameTime)
        {
            currentTime += (float)gameTime.ElapsedGameTime.TotalSeconds;

            Matrix invView = Renderer.Camera;
            if (Orientation.M44 != 0)
                invView = Orientation;

            // Expired particles are the oldest, so they are dropped from the start of the ring.
            while (firstParticle != lastParticle && currentTime - particles[firstParticle].TimeCreated > Duration)
                firstParticle = (firstParticle + 1) % PARTICLECOUNT;

            int n = 0;
            for (int p = firstParticle; p != lastParticle; p = (p + 1) % PARTICLECOUNT)
            {
                float age = currentTime - particles[p].TimeCreated;
                float alpha = age / Duration;

                Vector3 position = particles[p].Position + particles[p].Velocity * age + Gravity * age * age / 2f;
                float size = Size * MathHelper.Lerp(StartSize, EndSize, alpha);

                float fade = 1;
                switch (FadeMode)
                {
                    case FadeModes.Both: fade = alpha * (1 - alpha) / 0.5f / 0.5f; break;
                    case FadeModes.Start: fade = alpha; break;
                    case FadeModes.End: fade = 1 - alpha; break;
                }
                Color colour = particles[p].Colour * fade;

                float angle = particles[p].Rotation + particles[p].Spin * age;
                float cos = (float)Math.Cos(angle) * size, sin = (float)Math.Sin(angle) * size;
                Vector3 right = invView.Right * cos + invView.Up * sin;
                Vector3 up = invView.Up * cos - invView.Right * sin;

                for (int c = 0; c < 6; c++)
                {
                    verticies[n].Color = colour;
                    verticies[n++].Position = position + right * corners[c].X + up * corners[c].Y;
                }
            }
            activeVCount = n;

            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            Renderer.PrepareEffect(effect, false);
            effect.CurrentTechnique.Passes[0].Apply();

            if (activeVCount > 0)
            {
                GraphicsDevice.BlendState = Additive ? BlendState.Additive : BlendState.AlphaBlend;
                GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;

                GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, verticies, 0, activeVCount / 3);
                Renderer.DrawCalls++;

                GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            }

            base.Draw(gameTime);
        }

        public void Unload()
        {
            effect.Dispose();
        }
    }
}
