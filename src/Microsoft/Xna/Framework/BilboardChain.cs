using System;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Visually represents a motion trail following an object.
    /// </summary>
    public class BilboardChain : DrawableGameComponent
    {
        private static Random rand = new Random();

        /// <summary>
        /// Defines a row of the chain.
        /// </summary>
        public struct Node
        {
            /// <summary>
            /// The position relative to the node's creation and velocity.
            /// </summary>
            public Vector3 Position;

            /// <summary>
            /// The colour of the node.
            /// </summary>
            /// <remarks>
            /// This is currently unused.
            /// </remarks>
            public Color Colour;

            /// <summary>
            /// The node's velocity; affects the chain's curve over time.
            /// </summary>
            public Vector3 Velocity;

            /// <summary>
            /// The width of the node.
            /// </summary>
            public float Size;

            /// <summary>
            /// When this node was created.
            /// </summary>
            public float TimeCreated;

            /// <summary>
            /// Returns the absolute position of a node in a perticular chain.
            /// </summary>
            /// <param name="chain"></param>
            /// <returns></returns>
            public Vector3 GetPosition(BilboardChain chain)
            {
                float time = chain.currentTime - this.TimeCreated;

                // The absolute position is the start offset plus velocity times age plus half
                // Gravity times age squared, as Draw places it. For example, age 0.1 s and Gravity
                // (0,-10,0) give a drop of 0.05 on Y.
                return Position + Velocity * time + chain.Gravity * time * time / 2;
            }

            public void SetPosition(BilboardChain chain, Vector3 position)
            {
                Position += position - GetPosition(chain);
            }

            public void SetVelocity(BilboardChain chain, Vector3 velocity)
            {
                float time = chain.currentTime - this.TimeCreated;

                // Shifts the stored offset by the change in velocity times age, so the node's
                // position at the current time does not change. Only later motion follows the new
                // velocity, so the trail does not jump.
                Position = Position
                    + Velocity * time - velocity * time;

                Velocity = velocity;
            }
        }

        /// <summary>
        /// The nodes form a ring buffer. One slot always stays empty so that firstNode == lastNode
        /// can mean empty, which allows at most NODECOUNT - 1 (63) live nodes.
        /// </summary>
        public const int NODECOUNT = 64;

        /// <summary>
        /// Quads in the list that are rendered are defined by nodes between
        /// firstNode and lastNode
        /// </summary>
        protected int firstNode = 0, lastNode = 0;

        /// <summary>
        /// How long until deleting old nodes
        /// </summary>
        public float Duration { get; set; }

        /// <summary>
        /// Which way to have the chains accelerating.
        /// </summary>
        public Vector3 Gravity { get; set; }

        /// <summary>
        /// Defines transformations of the Bilboard to be drawn.
        /// If one of the matrix's M44 values is 1 (custom) it will surpress Renderer.Camera as default.
        /// </summary>
        public Matrix Orientation = new Matrix();

        protected Node[] nodes = new Node[NODECOUNT];
        /// <summary>
        /// Each node gives two vertices, one for each edge of the ribbon, and four slots are spare.
        /// </summary>
        protected VertexPositionColorTexture[] verticies = new VertexPositionColorTexture[NODECOUNT * 2 + 4];
        protected int activeVCount;

        /// <summary>
        /// This is the chain's own clock, advanced in Update. Node ages are measured against it,
        /// not against game time.
        /// </summary>
        protected float currentTime;

        protected BasicEffect effect;

            /// <summary>
            /// All child chains will share an effect, in order to batch the draws.
            /// </summary>
        public void LeachEffect(BilboardChain other)
        {
            // Both chains then use the same BasicEffect instance, so Texture and Diffuse changes
            // on either chain affect both.
            effect = other.effect;
        }

        public Texture2D Texture
        {
            set
            {
                effect.Texture = value;
                // Texturing is turned off when the texture is set to null.
                effect.TextureEnabled = value != null;
            }
        }
        public Vector3 Diffuse
        {
            get
            {
                return effect.DiffuseColor;
            }
            set
            {
                effect.DiffuseColor = value;
            }
        }


        /// <summary>
        /// Copies an existing chain's effect.
        /// </summary>
        /// <param name="chain"></param>
        public BilboardChain(BilboardChain chain)
            : base(chain.Game)
        {
            // With the effect already set, LoadContent skips creating a new one.
            effect = chain.effect;
            Setup();
        }

        public BilboardChain(Game game)
            : base(game)
        {
            Setup();
        }

        void Setup()
        {
            DrawOrder = 10;
            Duration = 0.5f;
            Gravity = new Vector3(0, -10, 0);

            // repeat texture for each row
            int i = 0;
            // Every row repeats the full texture: the even vertex gets UV (0,0) and the odd vertex
            // gets (1,1).
            for (short n = 0; n < NODECOUNT; n++)
            {
                verticies[i++].TextureCoordinate = new Vector2(0, 0);
                verticies[i++].TextureCoordinate = new Vector2(1, 1);
            }

            base.Initialize();
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        protected override void LoadContent()
        {
            // A new effect is created only when none was inherited from another chain.
            if (effect == null)
            {
                effect = new BasicEffect(GraphicsDevice);
                effect.VertexColorEnabled = true;
            }

            base.LoadContent();
        }

        public override void Update(GameTime gameTime)
        {
            float elapsedSeconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
            currentTime += elapsedSeconds;

            // orientation
            var ori = Renderer.Camera;
            // A new Matrix() is all zeros, so the camera is used unless Orientation is set with a
            // non-zero M44.
            if (Orientation.M44 != 0)
            {
                ori = Orientation;
            }

            int i = 0;
            Vector3 last = Vector3.Zero;

            // remove old nodes and get oldest time
            int jn;
            float firstTime = 0;
            // Walks from the oldest node and moves firstNode past every expired node. It stops at
            // the first live node and records its creation time. If no node is live, firstTime
            // stays 0.
            for (int j = firstNode;
                j != lastNode;
                j = jn)
            {
                jn = j < NODECOUNT - 1 ? j + 1 : 0;

                // remove if too old
                float time = currentTime - nodes[j].TimeCreated;
                if (time > Duration)
                {
                    firstNode = j + 1;
                    if (firstNode >= NODECOUNT)
                    {
                        firstNode -= NODECOUNT;
                    }
                }
                else
                {
                    firstTime = nodes[j].TimeCreated;
                    break;
                }
            }

            // calculate chain length
            float lastTime = -1;
            
            // The newest node sits in the slot just before lastNode, wrapping to the last slot
            // when lastNode is 0.
            if (lastNode == 0)
            {
                lastTime = nodes[NODECOUNT - 1].TimeCreated;
            }
            else
            {
                lastTime = nodes[lastNode - 1].TimeCreated;
            }
            float length = lastTime - firstTime;
            
            // draw nodes that remain
            for (int j = firstNode;
                j != lastNode;
                j = jn)
            {
                jn = j < NODECOUNT - 1 ? j + 1 : 0;

                // calculate time alive
                float deltaTime = currentTime - nodes[j].TimeCreated;
                // Age as a fraction of Duration: 0 at creation, reaching 1 when the node expires.
                float alpha = deltaTime / Duration;

                // calculate 3D position
                Vector3 pos = nodes[j].Position +
                    nodes[j].Velocity * deltaTime +
                    Gravity * deltaTime * deltaTime / 2;

                // next pos for oldest row
                Vector3 next = pos;
                // Only the newest row has no next node. For that row, next equals pos.
                if (jn != lastNode)
                {
                    float nextTime = currentTime - nodes[jn].TimeCreated;

                    next = nodes[jn].Position + nodes[jn].Velocity * nextTime +
                        Gravity * nextTime * nextTime / 2;
                }

                // edge case for end of list
                if (j == firstNode)
                {
                    // the end node that will be deleted
                    int lastJ = j == 0 ? NODECOUNT - 1 : j - 1;
                    // The tail slides toward the next row between the expiry of the previous
                    // slot's node and this node's own expiry, so the trail end shrinks smoothly
                    // rather than popping.
                    float endTime = nodes[lastJ].TimeCreated + Duration;
                    float lastEndTime = nodes[j].TimeCreated + Duration;

                    last = pos;

                    if (currentTime > endTime)
                    {
                        // The weight is 1 at endTime, which leaves pos, and falls to 0 at
                        // lastEndTime, which moves the row onto next.
                        pos = Vector3.Lerp(next, pos, 
                            (lastEndTime - currentTime) / (lastEndTime - endTime));
                    }
                }

                // fading
                float chainAlpha = (nodes[j].TimeCreated - firstTime) / length;
                // t(1-t)/0.25 is 0 at both ends and 1 at t = 0.5, and t = 0.25 gives 0.75. The
                // lower of the fade by age and the fade by place along the chain is used.
                float alp = Math.Min(chainAlpha * (1f - chainAlpha) / .5f / .5f,
                    alpha * (1f - alpha) / .5f / .5f);
                // All four channels get the same value, so colour and opacity fade together.
                Color colour = new Color(alp, alp, alp, alp);

                // 3D vector orthogonal to direction and camera
                Vector3 vDirNorm = next - last,
                    vOrt = Vector3.Normalize(Vector3.Cross(vDirNorm, ori.Forward));

                float size = nodes[j].Size;

                // The two vertices sit at ±size from the centre, so the ribbon is 2 * size wide.
                verticies[i].Color = colour;
                verticies[i++].Position = -vOrt * size + pos;

                verticies[i].Color = colour;
                verticies[i++].Position = vOrt * size + pos;

                last = pos;
            }
            
            // The vertexbuffer is maintained in its entirety (NODECOUNT*2 vertices) even
            // if the chain is shorter. As a result, we draw a portion of the buffer.
            activeVCount = i;

            base.Update(gameTime);
        }

        public static Vector3 RandomVector3
        {
            get
            {
                // Each component lies in [-0.5, 0.5), so spread scales a random offset of at most
                // half its value per axis.
                return new Vector3(
                    (float)rand.NextDouble() - 0.5f,
                    (float)rand.NextDouble() - 0.5f,
                    (float)rand.NextDouble() - 0.5f);
            }
        }

        public void AddChain(Vector3 position)
        {
            AddChain(position, Vector3.Zero);
        }
        public void AddChain(Vector3 position, float spread)
        {
            AddChain(position, RandomVector3 * spread);
        }
        public void AddChain(Vector3 position, Vector3 velocity)
        {
            AddChain(position, velocity, 1);
        }
        public void AddChain(Vector3 position, Vector3 velocity, float size)
        {
            // The slot index wraps past the end of the array back to 0.
            int newN = lastNode + 1;
            if (newN >= NODECOUNT)
            {
                newN -= NODECOUNT;
            }

            nodes[lastNode].Position = position;
            nodes[lastNode].Velocity = velocity;
            nodes[lastNode].TimeCreated = currentTime;
            nodes[lastNode].Colour = Color.White;
            nodes[lastNode].Size = size;

            // try add
            lastNode = newN;

            // check for saturation, and remove eldest if it occurs
            if (firstNode == newN)
            {
                firstNode++;
                if (firstNode >= NODECOUNT)
                {
                    firstNode -= NODECOUNT;
                }
            }
        }

        /// <summary>
        /// Gets the number of nodes in the chain.
        /// </summary>
        public int ChainCount
        {
            get
            {
                if (lastNode < firstNode)
                {
                    // For a wrapped range, firstNode 60 and lastNode 2 give 64 - 60 + 2 = 6.
                    return NODECOUNT - firstNode + lastNode;
                }
                else
                {
                    return lastNode - firstNode;
                }
            }
        }

        /// <summary>
        /// Returns the n'th value in the array.
        /// </summary>
        public Node GetChain(int n)
        {
            // n counts from the oldest live node and wraps around the array.
            n += firstNode;
            if (n >= NODECOUNT)
            {
                n -= NODECOUNT;
            }

            return nodes[n];
        }

        public void SetChain(int n, ref Node node)
        {
            // n is indexed from the oldest node in the same way as GetChain.
            n += firstNode;
            if (n >= NODECOUNT)
            {
                n -= NODECOUNT;
            }

            nodes[n] = node;
        }

        public override void Draw(GameTime gameTime)
        {
            Renderer.PrepareEffect(effect, false);

            effect.CurrentTechnique.Passes[0].Apply();

            // cannot draw if it only has one vertex!  Except test if it has ever got beyond that with Count=2
            if (activeVCount > 2)
            {
                // Stop it writing to the depth buffer or else it gets obscured in a silly way
                GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;

                // A triangle strip of N vertices draws N - 2 triangles.
                GraphicsDevice.DrawUserPrimitives(
                    PrimitiveType.TriangleStrip,
                    verticies, 0, activeVCount-2);

                Renderer.DrawCalls++;

                // The default depth state is put back so later draws write depth again.
                GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            }

            base.Draw(gameTime);
        }

        public bool IsEmpty { get { return lastNode == firstNode; } }
    }
}
