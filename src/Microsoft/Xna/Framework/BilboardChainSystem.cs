using System;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
    #region Vertex Defintion

    /// <summary>
    /// This is the vertex defintion for a vertex with normal
    /// </summary>
    public struct VertexPositionColorNormalTexture : IVertexType
    {
        /// <summary>
        /// The normal vector
        /// </summary>
        public Vector3 Normal;

        /// <summary>
        /// The position vector
        /// </summary>
        public Vector3 Position;

        /// <summary>
        /// The color of the vertex
        /// </summary>
        public Color Color;

        /// <summary>
        /// The texture cooridnate of the vertex
        /// </summary>
        public Vector2 TextureCoordinate;

        /// <summary>
        /// Creates a new vertex with color, normal and texture
        /// </summary>
        /// <param name="position">Position</param>
        /// <param name="color">Color</param>
        /// <param name="normal">Normal</param>
        /// <param name="textureCoordinate">texture cooridnate</param>
        public VertexPositionColorNormalTexture(Vector3 position, Color color, 
                                                Vector3 normal, Vector2 textureCoordinate)
        {
            Position = position;
            Color = color;
            Normal = normal;
            TextureCoordinate = textureCoordinate;
        }

        #region IVertexType Members

        /// <summary>
        /// The underlying vertex declaration
        /// <value>VertexDeclaration</value>
        /// </summary>
        VertexDeclaration IVertexType.VertexDeclaration
        {
            get
            {
                return VertexDeclaration;
            }
        }

        #endregion

        /// <summary>
        /// The vertex declaration
        /// <value>VertexDeclaration</value>
        /// </summary>
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
            new VertexElement[]
            {
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
                new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Position, 0), 
                new VertexElement(24, VertexElementFormat.Color, VertexElementUsage.Color, 0),
                new VertexElement(28, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0)
            });
    }

    #endregion

    /// <summary>
    /// A component that can be used to render blibboard chains.
    /// Essentially a series of connected segments that are always facing the
    /// camera.
    /// </summary>
    public class BilboardChainSystem : DrawableGameComponent
    {
        /// <summary>
        /// How many chains this system contains
        /// </summary>
        public const int CHAINCOUNT = 16;

        /// <summary>
        /// How many nodes per chain the system can handle
        /// </summary>
        public const int NODECOUNT = 8;

        /// <summary>
        /// Used internally to store chains
        /// </summary>
        private struct IntlChain
        {
            /// <summary>
            /// Is the chain active
            /// </summary>
            /// <value>Is the chain active</value>
            public bool Active
            {
                get
                {
                    // Nodes live in a ring, so equal first and last indices mean empty; this also
                    // means a chain can hold at most NODECOUNT - 1 nodes.
                    return FirstNode != LastNode;
                }
            }

            /// <summary>
            /// The first node of this chain within the nodes array
            /// </summary>
            public int FirstNode;
            /// <summary>
            /// The last node of this chain with in the nodes array
            /// </summary>
            public int LastNode;
        }

        /// <summary>
        /// A node within a chain, that represents a location
        /// </summary>
        public struct Node
        {
            /// <summary>
            /// The position of the node
            /// </summary>
            public Vector3 Position;
            /// <summary>
            /// The color of the node
            /// </summary>
            public Color Colour;
            /// <summary>
            /// The nodes velocity, if its unmoving its zero
            /// </summary>
            public Vector3 Velocity;
            /// <summary>
            /// The size of the node
            /// </summary>
            public float Size;
            /// <summary>
            /// The time the node was created
            /// </summary>
            public float TimeCreated;

            /// <summary>
            /// Gets the position of this node on a specific chain
            /// </summary>
            /// <param name="chain">The chain</param>
            /// <returns>The nodes position</returns>
            public Vector3 GetPosition(BilboardChainSystem chain)
            {
                // Uses g*t*t/2, as Update draws the node.
                float time = chain.currentTime - TimeCreated;

                return Position + (Velocity * time) + (chain.Gravity * time * time / 2f);
            }

            /// <summary>
            /// Sets the position of this node on a specific chain
            /// </summary>
            /// <param name="chain">The chain</param>
            /// <param name="position">The position</param>
            public void SetPosition(BilboardChainSystem chain, Vector3 position)
            {
                // Shifts the base position by the gap between the target and the node's current
                // evaluated position.
                Position += position - GetPosition(chain);
            }

            /// <summary>
            /// Sets the position of this node on a specific chain with the assumption
            /// that the node is moving with the given velocity
            /// </summary>
            /// <param name="chain">The chain</param>
            /// <param name="velocity">The nodes velocity</param>
            public void SetVelocity(BilboardChainSystem chain, Vector3 velocity)
            {
                float time = chain.currentTime - TimeCreated;

                // Shifts the base position so the evaluated position at the current time stays
                // unchanged while the velocity switches from Velocity to velocity.
                Position = Position + Velocity * time - velocity * time;
                Velocity = velocity;
            }
        }

        /// <summary>
        /// Each chain's nodes form a ring in one row of nodes; FirstNode is the oldest live slot
        /// and LastNode the next slot to write.
        /// </summary>
        private IntlChain[] chains = new IntlChain[BilboardChainSystem.CHAINCOUNT];
        private Node[,] nodes = new Node[BilboardChainSystem.CHAINCOUNT, BilboardChainSystem.NODECOUNT];

        /// <summary>
        /// The next chain slot to be saved to.
        /// </summary>
        private int lastChain = 0;

        /// <summary>
        /// The number of verticies being rendered
        /// </summary>
        protected int activeVCount;

        /// <summary>
        /// Verticies used for rendering the chains
        /// </summary>
        protected VertexPositionColorTexture[] verticies = new VertexPositionColorTexture[2048];

        /// <summary>
        /// The accumlated time of the system that is used for measuring when
        /// segments should be removed
        /// </summary>
        protected float currentTime;
        
        /// <summary>
        /// How the alpha of the segments changes
        /// </summary>
        public enum FadeModes
        {
            /// <summary>
            /// Chains fade from the middle
            /// </summary>
            Both,
            /// <summary>
            /// Chains fade from the start
            /// </summary>
            Start,
            /// <summary>
            /// Chains fade from the end
            /// </summary>
            End,
            /// <summary>
            /// No fading of chains
            /// </summary>
            None
        };

        /// <summary>
        /// The textures to be applied to the chains
        /// </summary>
        public Texture2D Texture
        {
            // A null texture turns texturing off, so the chains draw with vertex colour only.
            set
            {
                effect.Texture = value;
                effect.TextureEnabled = (value != null);
            }
        }

        /// <summary>
        /// The ammount to fade the chains of the given type
        /// </summary>
        public FadeModes FadeMode;

        /// <summary>
        /// Wether the system should be additive or stick with alpha blending
        /// </summary>
        public bool Additive;

        /// <summary>
        /// How long a chain lasts for
        /// </summary>
        public float Duration;

        /// <summary>
        /// The width of a node in a chain
        /// </summary>
        public float Width;

        /// <summary>
        /// The gravity applied to the nodes
        /// </summary>
        public Vector3 Gravity;

        /// <summary>
        /// The basic effect used to render the chains
        /// </summary>
        protected BasicEffect effect;

        /// <summary>
        /// The camera orientation. If its M44 is non-zero, this 4x4 matrix is used to determine the orientation.
        /// Otherwise it's calculated from the camera.
        /// </summary>
        public Matrix Orientation;

        /// <summary>
        /// The global color of the system, each chain is drawn in white which then multiplied by this color
        /// </summary>
        public Vector4 Diffuse
        {
            get { return new Vector4(effect.DiffuseColor.X, effect.DiffuseColor.Y, effect.DiffuseColor.Z, effect.Alpha); }
            set
            {
                effect.DiffuseColor = new Vector3(value.X, value.Y, value.Z);
                effect.Alpha = value.W;
            }
        }

        public BilboardChainSystem(Game game)
            : base(game)
        {
            Setup();
        }
        private void Setup()
        {
            // We draw the system late
            DrawOrder = 10;

            // Set the Duration, width and gravity
            Width = 1;
            Duration = 0.5f;
            Gravity = new Vector3(0, -10, 0);

            // All chains must have UV coordinates that are constant throughout the system
            // So we set the UV coordinates now
            int i = 0;
            for (short n = 0; n < BilboardChainSystem.CHAINCOUNT; n++)
            {
                // Every vertex pair alternates UV (0,0) and (1,1); Update only rewrites position
                // and colour, so these stay fixed.
                for (short c = 0; c < 64; c++)
                {
                    verticies[i++].TextureCoordinate = new Vector2(0, 0);

                    verticies[i++].TextureCoordinate = new Vector2(1, 1);
                }
            }

            // Initilise the component
            this.Initialize();
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        protected override void LoadContent()
        {
            // If there is no effect then create it
            if (effect == null)
            {
                // Create a new basic effect and enable vertex colouring
                effect = new BasicEffect(GraphicsDevice);
                effect.VertexColorEnabled = true;
            }

            base.LoadContent();
        }

        public override void Update(GameTime gameTime)
        {
            // Find the update
            float update = (float)gameTime.ElapsedGameTime.TotalSeconds;

            // Update the current time
            currentTime += update;

            // Work out the inverse view matrix
            Matrix invView = Renderer.Camera;
            // A non-zero M44 marks Orientation as set; an all-default matrix has M44 zero and
            // falls back to the camera.
            if (Orientation.M44 != 0)
                invView = Orientation;

            // The index of the next vertex to write
            int n = 0;

            // For each chain
            for (int c = 0; c < chains.Length; c++)
            {
                // If this chain is active
                if (chains[c].Active)
                {
                    // Cache the nodes count of a single chain
                    int nodesCount = nodes.GetLength(1);

                    int next = -1;

                    // Cache information about this chain
                    int firstNode = chains[c].FirstNode;
                    int lastNode = chains[c].LastNode;

                    // First loop through all the nodes and see which ones are old
                    for (int k = firstNode; k != lastNode; k = next)
                    {
                        // Steps forward around the ring, wrapping from NODECOUNT - 1 back to 0.
                        next = k < nodesCount - 1 ? k + 1 : 0;

                        // If the first node is still within the duration we don't need
                        // to scan the rest so we can break out, but if its expired
                        // we need to scan the rest so we update the firstNode then loop again
                        if (currentTime - nodes[c, k].TimeCreated <= Duration)
                            break;

                        firstNode = next;
                    }

                    // Update the chain
                    chains[c].FirstNode = firstNode;

                    if (firstNode != lastNode)
                    {
                        float startTime = nodes[c, firstNode].TimeCreated;
                        // LastNode is one past the newest node, so the newest sits at the slot
                        // before it, wrapping from 0 to NODECOUNT - 1.
                        float endTime = nodes[c, lastNode == 0 ? nodesCount - 1 : lastNode - 1].TimeCreated;
                        float timeLength = endTime - startTime;

                        // Cache the start node position
                        Vector3 startPosition = Vector3.Zero;

                        // Cache where this vertex started
                        int start = n;

                        // Leaves two slots for the degenerate join to the previous chain, filled
                        // in after this chain is written.
                        if (n > 0)
                        {
                            n += 2;
                        }

                        next = -1;

                        // For all the nodes of this segment
                        for (int k = firstNode; k != lastNode; k = next)
                        {
                            next = k < nodesCount - 1 ? k + 1 : 0;

                            // calculate offset from base time
                            float timeOffset = currentTime - nodes[c, k].TimeCreated;

                            // Calculate the alpha of the node
                            float alpha = timeOffset / Duration;

                            // Next we find the next 2 positions
                            Vector3 iPos = nodes[c, k].Position + (nodes[c, k].Velocity * timeOffset) +
                                            (Gravity * timeOffset * timeOffset / 2f);

                            Vector3 nextPosition = iPos;

                            // The newest node has no successor, so nextPosition stays at its own
                            // position.
                            if (next != lastNode)
                            {
                                float timeOffset2 = currentTime - nodes[c, next].TimeCreated;

                                nextPosition = nodes[c, next].Position + (nodes[c, next].Velocity * timeOffset2) +
                                            (Gravity * timeOffset2 * timeOffset2 / 2f);
                            }

                            // IF this is the first node
                            if (k == firstNode)
                            {
                                // Find the previous node
                                int prev = (k == 0 ? nodesCount - 1 : k - 1);

                                float prevExpiry = nodes[c, prev].TimeCreated + Duration;
                                float expiry = nodes[c, k].TimeCreated + Duration;

                                // Cache the new position
                                startPosition = iPos;

                                //  This just ensures that the very start of the chains
                                //  don't look odd or twitch at all.  This encorces the 'fiction' 
                                //  that, in the past, the chain was emitting the first few afterimages at the
                                //  same initial position, rather than a chronological stream.
                                if (currentTime > prevExpiry)
                                {
                                    // Once the previous slot's time plus Duration has passed, the
                                    // oldest node slides towards the next one. Mid-way between the
                                    // two expiry times the weight is 0.5, and at its own expiry it
                                    // reaches nextPosition, so the tail retracts smoothly instead of
                                    // jumping.
                                    iPos
                                        = Vector3.Lerp(nextPosition, iPos,
                                                       (expiry - currentTime) / (expiry - prevExpiry));

                                }
                            }

                            // Create the fade
                            float fade = timeLength > 0 ? (nodes[c, k].TimeCreated - startTime) / timeLength : 0.5f;
                            // A parabola over the chain's length: 0 at both ends and 1 in the
                            // middle, e.g. fade 0.25 gives 0.1875 / 0.25 = 0.75.
                            float fadeFac = (fade * (1 - fade)) / 0.5f / 0.5f;

                            // Calculate the wanted alpha
                            switch (FadeMode)
                            {
                                case FadeModes.Both:
                                    {
                                        // Keeps the dimmer of the position fade and the age fade;
                                        // alpha 0.5, half of Duration, gives 1.
                                        fadeFac = Math.Min(fadeFac, (alpha * (1 - alpha)) / 0.5f / 0.5f);
                                    }
                                    break;
                                case FadeModes.Start:
                                    {
                                        fadeFac = alpha;
                                    }
                                    break;
                                case FadeModes.End:
                                    {
                                        fadeFac = 1 - alpha;
                                    }
                                    break;
                                case FadeModes.None:
                                    {
                                        fadeFac = 1.0f;
                                    }
                                    break;
                            }

                            // Create the colour
                            Color nodeCol = nodes[c, k].Colour * fadeFac;

                            // work out the facing direction
                            Vector3 vPerp = Vector3.Normalize(Vector3.Cross(nextPosition - startPosition,
                                (Orientation.M44 != 0) ? invView.Forward : iPos - invView.Translation));

                            vPerp = vPerp * nodes[c, k].Size * Width;

                            // Now we store the verts
                            verticies[n].Color = verticies[n + 1].Color = nodeCol;

                            // Each node emits a left then right vertex; the triangle strip relies
                            // on that alternation staying the same for every node.
                            verticies[n++].Position = (-vPerp) + iPos;

                            verticies[n++].Position = vPerp + iPos;

                            // Cache the new position
                            startPosition = iPos;

                        } // next node

                        if (start > 0)
                        {
                            // The two joiner slots repeat the previous chain's last vertex and
                            // this chain's first vertex, giving zero-area triangles so one strip
                            // can draw every chain.
                            verticies[start].Position = verticies[start - 1].Position;

                            verticies[start + 1].Position = verticies[start + 2].Position;
                        }
                    }
                } // Active tests
            } // next chain

            // Vertices past this count are stale from earlier frames and are not drawn.
            activeVCount = n;

            base.Update(gameTime);
        }
        private static Random rand = new Random();

        public static Vector3 RandomVector3
        {
            get
            {
                return new Vector3((float)rand.NextDouble() - 0.5f, (float)rand.NextDouble() - 0.5f,
                            (float)rand.NextDouble() - 0.5f);
            }
        }

        /// <summary>
        /// Gets a new chain ID
        /// </summary>
        /// <returns>A new Chain</returns>
        public Chain NewChain()
        {
            var chain = new Chain(this);

            // Ids hand out slots round-robin across CHAINCOUNT, so the seventeenth chain reuses
            // slot 0 without clearing what is already in it.
            chain.Id = lastChain++;

            if (lastChain >= BilboardChainSystem.CHAINCOUNT)
                lastChain -= BilboardChainSystem.CHAINCOUNT;

            return chain;
        }

        /// <summary>
        /// Removes a chain from the system
        /// </summary>
        /// <param name="id">The id of the chain</param>
        public void RemoveChain(int id)
        {
            // Making the indices equal empties the chain without touching its node data.
            chains[id].FirstNode = chains[id].LastNode;
        }

        /// <summary>
        /// Adds a node to a chain
        /// </summary>
        /// <param name="chainId">The ID of the chain</param>
        /// <param name="position">The position of the node</param>
        /// <returns>The internal indx of the node</returns>
        public int AddNode(int chainId, Vector3 position)
        {
            return AddNode(chainId, position, Vector3.Zero);
        }

        /// <summary>
        /// Adds a node to a chain with some spread
        /// </summary>
        /// <param name="chainId">The ID of the chain</param>
        /// <param name="position">The position of the node</param>
        /// <param name="spread">The spread</param>
        /// <returns>The internal indx of the node</returns>
        public int AddNode(int chainId, Vector3 position, float spread)
        {
            return AddNode(chainId, position, RandomVector3 * spread);
        }

        /// <summary>
        /// Adds a node to a chain with a velocity
        /// </summary>
        /// <param name="chainId">The ID of the chain</param>
        /// <param name="position">The position of the node</param>
        /// <param name="velocity">The velocity of the node</param>
        /// <returns>The internal indx of the node</returns>
        public int AddNode(int chainId, Vector3 position, Vector3 velocity)
        {
            return AddNode(chainId, position, velocity, 1);
        }

        /// <summary>
        /// Adds a node to a chain with a velocity and size
        /// </summary>
        /// <param name="chainId">The ID of the chain</param>
        /// <param name="position">The position of the node</param>
        /// <param name="velocity">The velocity of the node</param>
        /// <param name="size">The size of the node</param>
        /// <returns>The internal indx of the node</returns>
        public int AddNode(int chainId, Vector3 position, Vector3 velocity, float size)
        {
            return AddNode(chainId, position, velocity, size, Color.White);
        }

        /// <summary>
        /// Adds a node to a chain with a velocity and size and Colour
        /// </summary>
        /// <param name="chainId">The ID of the chain</param>
        /// <param name="position">The position of the node</param>
        /// <param name="velocity">The velocity of the node</param>
        /// <param name="size">The size of the node</param>
        /// <param name="col">The colour of the node</param>
        /// <returns>The internal indx of the node</returns>
        public int AddNode(int chainId, Vector3 position, Vector3 velocity, float size, Color col)
        {
            int prevLastNode = chains[chainId].LastNode;

            // Wraps within the ring, e.g. slot 7 moves on to 0 when NODECOUNT is 8.
            int newLastNode = prevLastNode + 1;

            if (newLastNode >= BilboardChainSystem.NODECOUNT)
                newLastNode -= BilboardChainSystem.NODECOUNT;

            nodes[chainId, prevLastNode].Position = position;
            nodes[chainId, prevLastNode].Velocity = velocity;
            nodes[chainId, prevLastNode].TimeCreated = currentTime;
            nodes[chainId, prevLastNode].Colour = col;
            nodes[chainId, prevLastNode].Size = size;

            chains[chainId].LastNode = newLastNode;

            // Once the ring is full the oldest node is dropped so FirstNode never equals LastNode
            // for a non-empty chain.
            if (chains[chainId].FirstNode == newLastNode)
            {
                chains[chainId].FirstNode++;
                if (chains[chainId].FirstNode >= BilboardChainSystem.NODECOUNT)
                    chains[chainId].FirstNode -= BilboardChainSystem.NODECOUNT;
            }

            // Returns the new node's position counted from the oldest live node, the same index
            // that GetNode and SetNode take.
            int retVal = prevLastNode - chains[chainId].FirstNode;

            if (retVal < 0)
                retVal += BilboardChainSystem.NODECOUNT;

            return retVal;
        }

        /// <summary>
        /// Gets the count of chains active
        /// </summary>
        public int ChainCount
        {
            get
            {
                int count = 0;

                for (int n = 0; n < chains.Length; n++)
                {
                    if (chains[n].Active)
                        count++;
                }

                return count;
            }
        }

        /// <summary>
        /// Gets a count of nodes on a chain
        /// </summary>
        /// <param name="chainId">The id of the chain</param>
        /// <returns>The number of nodes on the given chain</returns>
        public int GetNodeCount(int chainId)
        {
            // Counts across the ring wrap, e.g. first 6 and last 2 with NODECOUNT 8 gives 4.
            if (chains[chainId].LastNode < chains[chainId].FirstNode)
                return BilboardChainSystem.NODECOUNT - chains[chainId].FirstNode + chains[chainId].LastNode;

            return chains[chainId].LastNode - chains[chainId].FirstNode;
        }

        /// <summary>
        /// Gets the node at the given index
        /// </summary>
        /// <param name="chainId">The id of the chain</param>
        /// <param name="n">The node index</param>
        /// <returns>The nodes data</returns>
        public Node GetNode(int chainId, int n)
        {
            // The index is relative to the oldest node and is not checked against the node count,
            // so values past the live range read stale or out-of-range slots.
            n += chains[chainId].FirstNode;

            if (n >= BilboardChainSystem.NODECOUNT)
                n -= BilboardChainSystem.NODECOUNT;

            return nodes[chainId, n];
        }

        /// <summary>
        /// Sets the node at the given index
        /// </summary>
        /// <param name="chainId">The id of the chain</param>
        /// <param name="n">The node index</param>
        /// <param name="node">The new data of the node</param>
        public void SetNode(int chainId, int n, ref Node node)
        {
            n += chains[chainId].FirstNode;

            if (n >= BilboardChainSystem.NODECOUNT)
                n -= BilboardChainSystem.NODECOUNT;

            nodes[chainId, n] = node;
        }

        public override void Draw(GameTime gameTime)
        {
            // Prepare the effect
            Renderer.PrepareEffect(effect, false);

            // Apply the effects current technique
            effect.CurrentTechnique.Passes[0].Apply();

            // If there are any verticies draw them
            if (activeVCount > 2)
            {
                // Set the blending mode
                if (Additive)
                    GraphicsDevice.BlendState = BlendState.Additive;
                else
                    GraphicsDevice.BlendState = BlendState.AlphaBlend;

                // No writting to depth buffer but reads are fine
                GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;

                // Draw the particle system
                GraphicsDevice.DrawUserPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleStrip, verticies, 0, activeVCount - 2);
                Renderer.DrawCalls++;

                // Set writting to depth back on
                GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            }

            base.Draw(gameTime);
        }

        /// <summary>
        /// Is the system empty of chains
        /// <value>Is the system empty of chains</value>
        /// </summary>
        public bool IsEmpty
        {
            get { return ChainCount == 0; }
        }

        public void Unload()
        {
            effect.Dispose();
        }
    }
}
