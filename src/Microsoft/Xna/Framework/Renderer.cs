namespace Microsoft.Xna.Framework
{
    using Microsoft.Xna.Framework.Graphics;

    using System;
    using System.Linq;
    using System.Collections.Generic;
    using Microsoft.Xna.Framework.Input;
    using Microsoft.Xna.Framework.Media;
    using Microsoft.Xna.Framework.Audio;

    /// <summary>
    /// Core rendering class of Conduit, provides a number of helper/wrapper functions
    /// to simplify the rendering process
    /// 
    /// Maintains it's own spritebatch and graphics.
    /// Currently mostly relies on a GraphicsDevice.BasicEffect and can support model world transforms.
    /// 
    /// Also provides camera/transformation matrices, projections and viewport resolutions
    /// GUI world is currently pixel-perfect as much as possible without scaling for a 480x800 viewport.
    /// GUI can be Updated for different resolutions.
    /// </summary>
    public static class Renderer
    {
        /// <summary>
        /// Maximum distance between the camera and any object in the scene, beyond this point objects are culled.
        /// </summary>
        public const float RenderDistance = 10000.0f;

        /// <summary>
        /// Instance of the XNA game object.
        /// </summary>
        public static Game Game;

        /// <summary>
        /// Instance of the spritebatch
        /// </summary>
        private static SpriteBatch spriteBatch = null;

        /// <summary>
        /// A 2x2 pixel white texture for prototyping or secondary textures.
        /// </summary>
        public static Texture2D WhiteTexture;

        /// <summary>
        /// Optional rendering bones overriding the model's own bone configuration.
        /// </summary>
        private static Matrix[] boneOverride;

        /// <summary>
        /// Optional overriding effect which replaces the meshes' effect
        /// </summary>
        private static Effect overrideEffect = null;

        /// <summary>
        /// Instance of BasicEffect for cheap rendering
        /// </summary>
        private static BasicEffect guiEffect;

        /// <summary>
        /// Gets a BasicEffect for pixel-perfect GUI rendering.
        /// Inverts the Y axis so that positive Y is "up", keeps Z depth at -1333.3333 so that 
        /// a standard 1px-wide cube is displayed as a 1px square.
        /// </summary>
        public static BasicEffect GUIEffect
        {
            // The GUI effect is built on first use and cached, so the viewport size must be final
            // before the first read.
            get
            {
                if (guiEffect == null)
                {
                    // The constants assume a 480x800 viewport. The visible half-extent at distance
                    // d is 0.3 * aspect * d horizontally and 0.3 * d vertically.
                    float aspect = (float)Renderer.Width / (float)Renderer.Height;
                    // The negative height flips the Y axis. The width is scaled by aspect so that
                    // pixels stay square.
                    Matrix proj = Matrix.CreatePerspective(aspect * 0.6f, -0.6f, 1f, 1500f);
                    // The view moves the origin to the centre of a 480x800 screen and pushes it
                    // back 1333.33 units. There the frustum spans 0.6 * 1333.33 = 800 units tall
                    // and 0.6 * 0.6 * 1333.33 = 480 wide, so one unit is one pixel.
                    guiEffect = new BasicEffect(GraphicsDevice) { TextureEnabled = true, VertexColorEnabled = true, Projection = proj, View = Matrix.CreateTranslation(-240, -400, -2000f*2/3f), World = Matrix.Identity};
                }
                return guiEffect;
            }
        }

        /// <summary>
        /// Takes an instance of the Game for initialisation, must be called before calling any other functions in Renderer.
        /// </summary>
        /// <param name="_game"></param>
        public static void Initialise(Game _game)
        {
            // Every other member reads Game.GraphicsDevice, so this must run first.
            Game = _game;

            spriteBatch = new SpriteBatch(Game.GraphicsDevice);

            // A 2x2 texture of solid white. It tints to any colour and stands in for meshes that
            // have no texture.
            WhiteTexture = new Texture2D(Game.GraphicsDevice, 2, 2);
            Color[] white = new Color[] { Color.White, Color.White, Color.White, Color.White };
            WhiteTexture.SetData<Color>(white);

            // The camera starts at z = 10 looking toward the origin.
            View = Matrix.CreateLookAt(new Vector3(0, 0, 10), Vector3.Forward, Vector3.Up);
            // The near plane is 0.1 and the far plane is RenderDistance. The Viewport setter
            // rebuilds this same projection when the viewport changes.
            Projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, (float)Game.GraphicsDevice.Viewport.Width / (float)Game.GraphicsDevice.Viewport.Height, 0.1f, Renderer.RenderDistance);
        }

        /// <summary>
        /// Parsers are cached per Effect instance and are never removed, so every effect ever
        /// passed in stays referenced.
        /// </summary>
        private static Dictionary<Effect, EffectParser> effectParsers = new Dictionary<Effect,EffectParser>();

        /// <summary>
        /// Gets the parser belonging to an Effect. If parser doesn't exist, creates one.
        /// </summary>
        /// <param name="effect"></param>
        /// <returns></returns>
        public static EffectParser GetEffectParser(Effect effect)
        {
            // The first call for an effect creates its parser. Later calls return the same
            // instance.
            if (!effectParsers.ContainsKey(effect))
            {
                effectParsers.Add(effect, new EffectParser(effect));
            }
            return effectParsers[effect];
        }

        /// <summary>
        /// Sets the rendering states on all effects in the provided model without lighting.
        /// </summary>
        /// <param name="effects"></param>
        public static void SetEffectStates(ModelEffectCollection effects)
        {
            SetEffectStates(effects, false);
        }

        /// <summary>
        /// Sets the rendering states on all effects in the provided model
        /// </summary>
        /// <param name="effects"></param>
        /// <param name="lighting">Enable lighting?</param>
        public static void SetEffectStates(ModelEffectCollection effects, bool lighting)
        {
            for(int i=0;i<effects.Count;i++)
            {
                SetEffectStates(effects[i], lighting);
            }
        }

        /// <summary>
        /// Activates an override effect
        /// To deactivate override, call SetOverrideEffect(null);
        /// </summary>
        /// <param name="effect"></param>
        public static void SetOverrideEffect(Effect effect)
        {
            overrideEffect = effect;
        }

        /// <summary>
        /// Sets the rendering parameters of an Effect.
        /// </summary>
        /// <param name="effect"></param>
        /// <param name="lighting">Enable lighting?</param>
        public static void SetEffectStates(Effect effect, bool lighting)
        {
            // An active override replaces whichever effect was passed in, so callers cannot set
            // states on the mesh's own effect while an override is set.
            if (overrideEffect != null)
            {
                effect = overrideEffect;
            }
            EffectParser parser = null;
            // A parser is only created when the effect lacks the standard matrix interface, or
            // when lighting is asked for without the standard light interface. It stays null
            // otherwise, and is only used in those same branches.
            if (!(effect is IEffectMatrices) || (!(effect is IEffectLights) && lighting))
            {
                parser = GetEffectParser(effect);
            }
            if (effect is IEffectLights)
            {
                IEffectLights light = effect as IEffectLights;
                if (lighting)
                {
                    // These ambient and directional values match the ones handed to the parser
                    // below and used in Lighting(). Change all of them together.
                    light.AmbientLightColor = new Vector3(0.35f, 0.35f, 0.6f);
                    light.DirectionalLight0.Direction = new Vector3(-0.4f, -0.8f, 0.6f);
                    light.DirectionalLight0.Enabled = true;
                    light.DirectionalLight0.DiffuseColor = new Vector3(0.2f, 0.2f, 0.3f);
                    light.DirectionalLight1.Direction = new Vector3(0.6f, -0.8f, -0.4f);
                    light.DirectionalLight1.Enabled = true;
                    light.DirectionalLight1.DiffuseColor = new Vector3(0.75f, 0.7f, 0.4f);
                    light.LightingEnabled = true;
                }
                else
                {
                    // SkinnedEffect keeps lighting on, so it is made to look unlit instead. Full
                    // white ambient light with both directional lights off gives that result.
                    if (light is SkinnedEffect)
                    {
                        light.DirectionalLight0.Enabled = false;
                        light.DirectionalLight1.Enabled = false;
                        light.AmbientLightColor = Vector3.One;
                    }
                    else
                    {
                        light.LightingEnabled = false;
                    }
                }
            }
            else if (lighting)
            {

                // Effects without light support get one flat colour, computed for the world's up
                // direction.
                Vector3 col = Lighting(World.Up);
                if (effect is BasicEffect)
                {
                    (effect as BasicEffect).DiffuseColor = col;
                }
                else if (effect is AlphaTestEffect)
                {
                    (effect as AlphaTestEffect).DiffuseColor = col;
                }
                else
                {
                    // For custom effects the same light rig is passed as raw vectors.
                    parser.SetLighting(new Vector3(0.35f, 0.35f, 0.6f), new Vector3(-0.4f, -0.8f, 0.6f), new Vector3(0.2f, 0.2f, 0.3f), new Vector3(0.6f, -0.8f, -0.4f), new Vector3(0.75f, 0.7f, 0.4f));
                }
            }
            if (effect is IEffectMatrices)
            {
                IEffectMatrices effectMatrices = effect as IEffectMatrices;
                effectMatrices.World = World;
                effectMatrices.View = View;
                effectMatrices.Projection = Proj;
            }
            else
            {
                // Ticks are 100 ns, so dividing by 100000 gives 10 ms steps. The modulo wraps
                // every 131072 steps (about 1311 s). The result runs from 0 to 131.071 and rises
                // 0.1 per second.
                parser.SetTime((DateTime.Now.Ticks / 100000) % 131072 / 1000.0f);
                parser.SetViewProj(ref view, ref proj);
                // The world matrix is only set when there is no bone override or the effect does
                // not accept the bones.
                if (boneOverride == null || !parser.SetBones(boneOverride))
                {
                    parser.SetWorld(World);
                }

                parser.SetLighting(new Vector3(0.35f, 0.35f, 0.6f), new Vector3(-0.4f, -0.8f, 0.6f), new Vector3(0.2f, 0.2f, 0.3f), new Vector3(0.6f, -0.8f, -0.4f), new Vector3(0.75f, 0.7f, 0.4f));
            }
        }

        /// <summary>
        /// Calculates lighting at a particular normal
        /// </summary>
        /// <param name="normal"></param>
        /// <returns></returns>
        public static Vector3 Lighting(Vector3 normal)
        {
            // The normal is taken into world space first, so the result follows the current world
            // transform.
            normal = Vector3.TransformNormal(normal, World);
            // This is ambient light plus two clamped Lambert terms. The light directions are
            // negated so that surfaces facing the light score positive. For an up normal (0,1,0)
            // both terms give 0.8, and the sum (1.11, 1.07, 1.16) clamps to white.
            Vector3 col = new Vector3(0.35f, 0.35f, 0.6f) +
                    MathHelper.Clamp(-Vector3.Dot(new Vector3(-0.4f, -0.8f, 0.6f), normal), 0, 1f) * new Vector3(0.2f, 0.2f, 0.3f) +
                    MathHelper.Clamp(-Vector3.Dot(new Vector3(0.6f, -0.8f, -0.4f), normal), 0, 1f) * new Vector3(0.75f, 0.7f, 0.4f);
            // Each channel is clamped to 1, because the ambient and diffuse terms can add up past
            // full intensity.
            if (col.X > 1) col.X = 1;
            if (col.Y > 1) col.Y = 1;
            if (col.Z > 1) col.Z = 1;
            return col;
        }

        /// <summary>
        /// Sets bones for overriding custom rendering bone structure
        /// </summary>
        /// <param name="model"></param>
        /// <param name="bones"></param>
        public static void SetBones(Model model, Matrix[] bones)
        {
            // The model argument is ignored. The override applies to the next DrawModel call,
            // which clears it afterwards.
            boneOverride = bones;
        }

        /// <summary>
        /// Sets bone on an individual effect
        /// </summary>
        /// <param name="effect"></param>
        /// <param name="bones"></param>
        /// <returns></returns>
        public static bool SetBones(Effect effect, Matrix[] bones)
        {
            EffectParser parser = GetEffectParser(effect);
            return parser.SetBones(bones);
        }

        /// <summary>
        /// Draws a model in it's default pose with the provided animation player
        /// Primarily used for SkinnedEffects, otherwise simply does DrawModel(model)
        /// </summary>
        /// <param name="model"></param>
        /// <param name="animation"></param>
        public static void DrawModel(Model model, object animation)
        {
            // The animation argument is ignored.
            DrawModel(model);
        }

        /// <summary>
        /// Draws a model in it's default pose in the provided world transform
        /// </summary>
        /// <param name="model"></param>
        /// <param name="world"></param>
        public static void DrawModel(Model model, Matrix world)
        {
            PushWorld(ref world);
            DrawModel(model);
            PopWorld();
        }

        public static void DrawModel(Model model, Matrix[] bones)
        {
            // bones[0] is used as the root world transform, so the array must not be empty.
            PushWorld(ref bones[0]);
            SetBones(model, bones);
            DrawModel(model);
            PopWorld();
        }

        /// <summary>
        /// Draws a model in it's default pose.
        /// </summary>
        /// <param name="model"></param>
        public static void DrawModel(Model model)
        {
            // The frustum is refreshed here so that MeshInFrustum sees the current view and
            // projection.
            if (frustumDirty)
            {
                frustum.Matrix = View * Proj;
            }
            frustumDirty = false;
            // A fresh array is allocated on every draw.
            var boneTransforms = new Matrix[model.Bones.Count];
            model.CopyAbsoluteBoneTransformsTo(boneTransforms);
            for (int i = 0; i < model.Meshes.Count; i++)
            {
                // Each mesh is drawn under its parent bone's absolute transform, combined with the
                // current world.
                PushWorld(ref boneTransforms[model.Meshes[i].ParentBone.Index]);
                Matrix? nil = null;
                DrawMesh(model.Meshes[i], ref nil);
                PopWorld();
            }

            // The bone override is cleared after one model, so it must be set again before every
            // draw that needs it.
            boneOverride = null;
        }

        /// <summary>
        /// Returns true if a model mesh intersects the viewport frustum when multiplied out by the provided world transform.
        /// </summary>
        /// <param name="world"></param>
        /// <param name="mesh"></param>
        /// <returns></returns>
        public static bool MeshInFrustum(Matrix world, ModelMesh mesh)
        {
            return MeshInFrustum(ref world, mesh);
        }

        /// <summary>
        /// Counts every indexed draw issued from DrawMesh. It is never reset here.
        /// </summary>
        public static int DrawCalls;

        /// <summary>
        /// Returns true if a model mesh intersects the viewport frustum when multiplied out by the provided world transform.
        /// </summary>
        /// <param name="world"></param>
        /// <param name="mesh"></param>
        /// <returns></returns>
        public static bool MeshInFrustum(ref Matrix world, ModelMesh mesh)
        {
            // This reads the cached frustum field directly. That field is only refreshed by
            // DrawModel or the Frustum getter, so it may reflect an older view or projection. A
            // sphere that touches the frustum counts as visible.
            return !(frustum.Contains(mesh.BoundingSphere.Transform(world)) == ContainmentType.Disjoint);
        }

        /// <summary>
        /// Draws an individual ModelMesh
        /// </summary>
        /// <param name="mesh"></param>
        public static void DrawMesh(ModelMesh mesh)
        {
            Matrix? nil = null;
            // The parent bone's local transform is pushed here, not its absolute transform.
            if (mesh.ParentBone != null)
            {
                nil = mesh.ParentBone.Transform;
            }
            DrawMesh(mesh, ref nil);
        }

        /// <summary>
        /// Draws an individual ModelMesh using an alternative world transform
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="mat"></param>
        public static void DrawMesh(ModelMesh mesh, ref Matrix? mat)
        {
            // The world stack is pushed only when a matrix is given, and popped at the end under
            // the same condition, so the stack stays balanced.
            if (mat.HasValue)
            {
                PushWorld(mat.Value);
            }
            if (overrideEffect != null)
            {
                SetEffectStates(overrideEffect, false);
            }
            else
            {
                SetEffectStates(mesh.Effects, false);
                // With a bone override, skinned effects get the full palette. Other effects get
                // only their parent bone's matrix, which replaces the world that was just set.
                if (boneOverride != null)
                {
                    int boneIndex = mesh.ParentBone.Index;
                    for (int i = 0; i < mesh.Effects.Count; i++)
                    {
                        if (mesh.Effects[i] is SkinnedEffect)
                        {
                            SkinnedEffect skinnedEffect = mesh.Effects[i] as SkinnedEffect;
                            skinnedEffect.World = World;
                            skinnedEffect.SetBoneTransforms(boneOverride);
                        }
                        else if (mesh.Effects[i] is IEffectMatrices)
                        {
                            (mesh.Effects[i] as IEffectMatrices).World = boneOverride[boneIndex];
                        }
                        else
                        {
                            EffectParser parser = GetEffectParser(mesh.Effects[i]);
                            parser.SetWorld(boneOverride[boneIndex]);
                        }
                    }
                }
            }
            // The override effect takes its texture and diffuse colour from each part's own
            // effect, so materials still look right under a shared shader.
            EffectParser overrideParser = overrideEffect != null ? GetEffectParser(overrideEffect) : null;
            // Now for each mesh part...
            for (int i = 0; i < mesh.MeshParts.Count; i++)
            {
                ModelMeshPart mePart = mesh.MeshParts[i];
                GraphicsDevice.Indices = mePart.IndexBuffer;
                Effect effect = overrideEffect != null ? overrideEffect : mePart.Effect;
                if (overrideEffect != null)
                {
                    EffectParser meshParser = GetEffectParser(mePart.Effect);
                    Texture2D tex = meshParser.GetTexture();
                    // A missing texture falls back to white, so the diffuse colour alone decides
                    // the colour.
                    if (tex == null)
                    {
                        tex = Renderer.WhiteTexture;
                    }
                    overrideParser.SetTexture(tex);
                    Vector4 diff = meshParser.GetDiffuse();
                    // A zero diffuse colour would draw the part black, so it is replaced with
                    // white.
                    if (diff == Vector4.Zero)
                    {
                        diff = Vector4.One;
                    }
                    overrideParser.SetDiffuse(diff);
                    if (boneOverride != null)
                    {
                        bool skinned = false;
                        // Whether the part is skinned is cached in mePart.Tag as a bool. Any
                        // non-bool value in Tag gets overwritten on the first check.
                        if (!(mePart.Tag is bool))
                        {
                            VertexElement[] elements = mePart.VertexBuffer.VertexDeclaration.GetVertexElements();
                            for (int ind = 0; ind < elements.Length; ind++)
                            {
                                // A part counts as skinned only if its vertex declaration carries
                                // blend indices.
                                if (elements[ind].VertexElementUsage == VertexElementUsage.BlendIndices)
                                {
                                    skinned = true;
                                }
                            }
                            mePart.Tag = skinned;
                        }
                        else
                        {
                            skinned = (bool)mePart.Tag;
                        }
                        // Unskinned parts, or effects that refuse the bones, fall back to a single
                        // world matrix.
                        if (!skinned || !overrideParser.SetBones(boneOverride))
                        {
                            if (mat.HasValue)
                            {
                                overrideParser.SetWorld(mat.Value);
                            }
                            else
                            {
                                overrideParser.SetWorld(boneOverride[mesh.ParentBone.Index]);
                            }
                        }
                    }
                    else
                    {
                        overrideParser.SetWorld(World);
                    }
                }

                // Draw it.
                effect.CurrentTechnique.Passes[0].Apply();
                GraphicsDevice.SetVertexBuffer(mePart.VertexBuffer);

                // Only the first pass of the effect is applied for mesh parts.
                GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, mePart.VertexOffset, 0, mePart.NumVertices, mePart.StartIndex, mePart.PrimitiveCount);
                Renderer.DrawCalls++;
            }
            if (mat.HasValue)
            {
                PopWorld();
            }
        }

        /// <summary>
        /// Draws an individual vertex buffer, with the provided effect
        /// </summary>
        /// <param name="verts"></param>
        /// <param name="inds"></param>
        /// <param name="effect"></param>
        public static void DrawVertBuffer(VertexBuffer verts, IndexBuffer inds, Effect effect)
        {
            DrawVertBuffer(verts, inds, effect, true);
        }

        /// <summary>
        /// Draws an individual vertex buffer, with the provided effect
        /// </summary>
        /// <param name="verts"></param>
        /// <param name="inds"></param>
        /// <param name="effect"></param>
        /// <param name="lighting">Enable lighting?</param>
        public static void DrawVertBuffer(VertexBuffer verts, IndexBuffer inds, Effect effect, bool lighting)
        {
            GraphicsDevice.Indices = inds;
            GraphicsDevice.SetVertexBuffer(verts);

            SetEffectStates(effect, lighting);

            EffectPassCollection passes = effect.CurrentTechnique.Passes;
            for (int i = 0; i < passes.Count; i++)
            {
                passes[i].Apply();

                // Every pass draws the whole buffer. The index count must be a multiple of 3 for a
                // triangle list.
                GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, verts.VertexCount, 0, inds.IndexCount / 3);
            }
        }

        public static void DrawQuad(Rectangle rect, Color col)
        {
            // Inside an open batch the quad joins it. Otherwise a short batch is opened and closed
            // just for this quad.
            if (!spriteBatchActive)
            {
                spriteBatch.Begin();
            }
            spriteBatch.Draw(WhiteTexture, rect, col);
            if (!spriteBatchActive)
            {
                spriteBatch.End();
            }
            // SpriteBatch changes device states, so blend and depth are restored afterwards.
            Game.GraphicsDevice.BlendState = BlendState.AlphaBlend;
            Game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        }

        /// <summary>
        /// Camera/View matrix on which all further renders will be performed. PUSH/POP matrices to alter over a few renders.
        /// </summary>
        public static Matrix View
        {
            get
            {
                return view;
            }
            set
            {
                view = value;
                // Any change to the view marks the frustum for rebuilding.
                frustumDirty = true;
            }
        }

        /// <summary>
        /// Projection/ProjectionMatrix/Projection matrix to use for all further renders. PUSH/POP matrices to alter over a few renders.
        /// </summary>
        public static Matrix Proj
        {
            get
            {
                return proj;
            }
            set
            {
                proj = value;
                frustumDirty = true;
            }
        }

        /// <summary>
        /// Projection/ProjectionMatrix/Projection matrix to use for all further renders. PUSH/POP matrices to alter over a few renders.
        /// </summary>
        public static Matrix Projection
        {
            get
            {
                return proj;
            }
            set
            {
                proj = value;
                frustumDirty = true;
            }
        }

        /// <summary>
        /// Proj and Projection share this one backing field.
        /// </summary>
        private static Matrix view, proj;

        /// <summary>
        /// Current world matrix, the top of the world matrix stack (end of the list).
        /// Returns the identity matrix if the stack is empty.
        /// </summary>
        public static Matrix World
        {
            get
            {
                if (worlds.Count > 0)
                {
                    // The last entry in the list is the current world matrix.
                    return worlds.Last();
                }
                return Matrix.Identity;
            }
        }

        /// <summary>
        /// View matrix of the current camera matrix, views from this matrix position/direction.
        /// </summary>
        public static Matrix Camera
        {
            get
            {
                // The camera matrix is the inverse of the view matrix, so its Translation is the
                // camera position and its axes are the camera basis.
                return Matrix.Invert(View);
            }
            set
            {
                View = Matrix.Invert(value);
            }
        }

        /// <summary>
        /// Horizontal display resolution
        /// </summary>
        public static int Width
        {
            get
            {
                return Game.GraphicsDevice.Viewport.Width;
            }
        }

        /// <summary>
        /// Vertical display resolution
        /// </summary>
        public static int Height
        {
            get
            {
                return Game.GraphicsDevice.Viewport.Height;
            }
        }

        /// <summary>
        /// Sets all meshes in the provided model to use default BasicEffect states
        /// </summary>
        /// <param name="model"></param>
        /// <param name="lighting"></param>
        public static void PrepareModel(Model model, bool lighting)
        {
            for (int i = 0; i < model.Meshes.Count; i++)
            {
                for (int j = 0; j < model.Meshes[i].Effects.Count; j++)
                {
                    // Every effect must be a BasicEffect. Any other type makes this cast return
                    // null and the next line throw.
                    BasicEffect effect = model.Meshes[i].Effects[j] as BasicEffect;
                    effect.DiffuseColor = Vector3.One;
                    PrepareEffect(effect, lighting);
                }
            }
        }

        /// <summary>
        /// Sets rendering effects for an Effect, usually BasicEffect.
        /// </summary>
        /// <param name="effect"></param>
        /// <param name="lighting">Enable Lighting?</param>
        public static void PrepareEffect(Effect effect, bool lighting)
        {
            if (effect is IEffectMatrices)
            {
                IEffectMatrices eff = effect as IEffectMatrices;
                eff.World = World;
                eff.View = View;
                eff.Projection = Projection;
            }
            if (effect is IEffectLights)
            {
                IEffectLights light = effect as IEffectLights;
                if (lighting)
                {
                    light.LightingEnabled = true;
                    light.AmbientLightColor = new Vector3(0.5f, 0.5f, 0.65f);
                    light.DirectionalLight0.DiffuseColor = new Vector3(0.4f, 0.4f, 0.3f);
                    // This light rig differs from the one in SetEffectStates and Lighting().
                    light.DirectionalLight0.Direction = Vector3.Normalize(Vector3.Forward + Vector3.Down);
                    light.DirectionalLight0.Enabled = true;
                    light.DirectionalLight1.DiffuseColor = new Vector3(0.5f, 0.3f, 0.3f);
                    light.DirectionalLight1.Direction = Vector3.Normalize(Vector3.Forward - Vector3.Down);
                    light.DirectionalLight1.Enabled = true;
                }
                else
                {
                    light.LightingEnabled = false;
                }
            }
        }

        /// <summary>
        /// Tracks whether BeginSpriteBatch is open, so DrawQuad does not nest a Begin inside it.
        /// </summary>
        private static bool spriteBatchActive = false;
        /// <summary>
        /// Starts up the spritebatch with default alphablend rendering states.
        /// </summary>
        /// <returns></returns>
        public static SpriteBatch BeginSpriteBatch()
        {
            return BeginSpriteBatch(BlendState.AlphaBlend);
        }

        /// <summary>
        /// Starts up the spritebatch with a custom BlendState.
        /// </summary>
        /// <param name="blend"></param>
        /// <returns></returns>
        public static SpriteBatch BeginSpriteBatch(BlendState blend)
        {
            return BeginSpriteBatch(blend, Matrix.Identity);
        }

        /// <summary>
        /// Starts up the spritebatch with a custom BlendState and custom transform.
        /// </summary>
        /// <param name="blend"></param>
        /// <param name="transform"></param>
        /// <returns></returns>
        public static SpriteBatch BeginSpriteBatch(BlendState blend, Matrix transform)
        {
            spriteBatch.Begin(SpriteSortMode.Deferred, blend, null, null, null, null, transform);
            spriteBatchActive = true;
            return spriteBatch;
        }

        /// <summary>
        /// Ends the spritebatch.
        /// </summary>
        public static void EndSpriteBatch()
        {
            spriteBatch.End();
            spriteBatchActive = false;
            // SpriteBatch leaves its own states on the device. These restore the defaults that 3D
            // drawing expects.
            Game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            Game.GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
            Game.GraphicsDevice.BlendState = BlendState.NonPremultiplied;
            GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
        }

        /// <summary>
        /// Sets the RenderTarget on the device, use null to reset to default
        /// </summary>
        /// <param name="target"></param>
        public static void SetTarget(RenderTarget2D target)
        {
            Game.GraphicsDevice.SetRenderTarget(target);
        }

        /// <summary>
        /// Creates a new world matrix multiplied by the current world matrix
        /// </summary>
        /// <param name="world"></param>
        public static void PushWorld(Matrix world)
        {
            PushWorld(ref world);
        }

        /// <summary>
        /// Creates a new world matrix multiplied by the current world matrix
        /// </summary>
        /// <param name="world"></param>
        public static void PushWorld(ref Matrix world)
        {
            if (worlds.Count > 0)
            {
                // The new matrix is applied before the parent. The result is local * parent in
                // XNA's row-vector order.
                worlds.Add(world * worlds.Last());
            }
            else
            {
                worlds.Add(world);
            }
        }

        /// <summary>
        /// Removes the creation world matrix and returns to the previous world matrix
        /// </summary>
        public static void PopWorld()
        {
            // Throws if the stack is empty, so every PopWorld needs a matching PushWorld.
            worlds.RemoveAt(worlds.Count - 1);
        }

        /// <summary>
        /// Gets and sets the current viewport
        /// </summary>
        public static Viewport Viewport
        {
            get
            {
                return Game.GraphicsDevice.Viewport;
            }
            set
            {
                Game.GraphicsDevice.Viewport = value;
                // The projection is rebuilt to the new aspect ratio, which also marks the frustum
                // dirty.
                Projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, (float)Game.GraphicsDevice.Viewport.Width / (float)Game.GraphicsDevice.Viewport.Height, 0.1f, Renderer.RenderDistance);
            }
        }

        /// <summary>
        /// Reference to the Graphics device
        /// </summary>
        public static GraphicsDevice GraphicsDevice
        {
            get
            {
                return Game.GraphicsDevice;
            }
        }

        /// <summary>
        /// Draws text as a particular position and color with a shadow underneath.
        /// </summary>
        /// <param name="guiFont"></param>
        /// <param name="text"></param>
        /// <param name="position"></param>
        /// <param name="color"></param>
        internal static void DrawShadowedString(SpriteFont guiFont, string text, Vector2 position, Color color)
        {
            // The shadow sits one pixel down and right and keeps the text's alpha. A batch must
            // already be open.
            spriteBatch.DrawString(guiFont, text, position + new Vector2(1, 1), new Color(0, 0, 0, (int)color.A));
            spriteBatch.DrawString(guiFont, text, position, color);
        }

        /// <summary>
        /// Helper function to project a screen position to world space
        /// </summary>
        /// <param name="sPos"></param>
        /// <returns></returns>
        public static Vector3 ScreenToWorld(Vector3 sPos)
        {
            Matrix cam = Camera;
            Vector3 pos = (
                cam.Right * ((2 * (sPos.X / Width) - 1) / Projection.M11)
                + cam.Up * (-(2.0f * (sPos.Y / Height) - 1) / Projection.M22)
                + cam.Forward
                ) * sPos.Z + cam.Translation;
            return pos;
        }

        /// <summary>
        /// Helper function to project a world position to screen space.
        /// Z parameter represents distance from the camera.
        /// </summary>
        /// <param name="wPos"></param>
        /// <returns></returns>
        public static Vector3 WorldToScreen(Vector3 wPos)
        {
            Matrix cam = Camera;
            Vector3 dif = wPos - cam.Translation;
            float xp = Vector3.Dot(cam.Right, dif);
            float yp = Vector3.Dot(cam.Up, dif);
            float dist = Vector3.Dot(cam.Forward, dif);
            // This inverts ScreenToWorld. A dist of zero divides by zero, and points behind the
            // camera give a negative Z.
            return new Vector3(((xp / dist) * Projection.M11 + 1) * 0.5f * Width, ((-yp / dist) * Projection.M22 + 1) * 0.5f * Height, dist);
        }

        /// <summary>
        /// BoundingFrustum representing the viewable area of the camera. Lazy generated.
        /// </summary>
        public static BoundingFrustum Frustum
        {
            get
            {
                if (frustumDirty)
                {
                    // The frustum is rebuilt lazily, only when the view or projection has changed.
                    frustum.Matrix = View * Proj;
                    frustumDirty = false;
                }
                return frustum;
            }
        }

        private static BoundingFrustum frustum = new BoundingFrustum(Matrix.Identity);
        private static bool frustumDirty = false;

        private static List<Matrix> worlds = new List<Matrix>();
        public static int Frame = 0;

        /// <summary>
        /// Resets render states including the world matrix stack.
        /// </summary>
        internal static void EndRender()
        {
            Frame++;
            // Clearing the stack each frame discards any pushes left unbalanced during the frame.
            worlds.Clear();
        }
    }
}
