/*
 * Wraps one Effect for drawing code. The constructor looks up a fixed set of parameters and the
 * Skinned and Static techniques by name once. Each setter or getter then touches only the ones
 * that came back non-null, so an effect without some parameter simply ignores that call. SetWorld
 * and SetBones also switch the current technique, so whichever of them runs last before drawing
 * decides between static and skinned rendering. Chain is a small handle that forwards node
 * operations to a BilboardChainSystem by chain id.
 */
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Just a class for storing common effect parameter getters.
    /// </summary>
    public class EffectParser
    {
        Effect effect;
        EffectParameter param_world, param_view, param_camera, param_proj, param_viewproj, param_bones;
        EffectParameter param_texture, param_diffuse, param_time;
        EffectParameter ambientColor;
        /// <summary>
        /// Allocated only when the effect has Light1Direction or Light1Color. Slot 1 holds the
        /// Light2 parameter, which may still be null, so SetLighting checks each slot.
        /// </summary>
        EffectParameter[] lightDirections, lightColors;
        EffectTechnique skinnedTechnique, staticTechnique;
        public EffectParser(Effect _effect)
        {
            effect = _effect;
            param_world = effect.Parameters["World"];
            param_view = effect.Parameters["View"];
            param_camera = effect.Parameters["Camera"];
            param_proj = effect.Parameters["Projection"];
            param_viewproj = effect.Parameters["ViewProjection"];
            param_bones = effect.Parameters["Bones"];
            param_texture = effect.Parameters["Texture"];
            param_diffuse = effect.Parameters["DiffuseColor"];
            param_time = effect.Parameters["Time"];
            ambientColor = effect.Parameters["AmbientColor"];
            if (effect.Parameters["Light1Direction"] != null)
            {
                lightDirections = new EffectParameter[2];
                lightDirections[0] = effect.Parameters["Light1Direction"];
                lightDirections[1] = effect.Parameters["Light2Direction"];
            }
            if (effect.Parameters["Light1Color"] != null)
            {
                lightColors = new EffectParameter[2];
                lightColors[0] = effect.Parameters["Light1Color"];
                lightColors[1] = effect.Parameters["Light2Color"];
            }
            skinnedTechnique = effect.Techniques["Skinned"];
            staticTechnique = effect.Techniques["Static"];
        }

        /// <summary>
        /// A combined ViewProjection parameter wins, and View and Projection are set only when it
        /// is absent. XNA uses row vectors, so view * proj applies the view first. Camera receives
        /// the inverse of the view, which is the camera's own world transform.
        /// </summary>
        public void SetViewProj(ref Matrix view, ref Matrix proj)
        {
            if (param_viewproj != null) param_viewproj.SetValue(view * proj);
            else
            {
                if (param_view != null) param_view.SetValue(view);
                if (param_proj != null) param_proj.SetValue(proj);
            }
            if (param_camera != null) param_camera.SetValue(Matrix.Invert(view));
        }

        /// <summary>
        /// Also selects the Static technique, undoing an earlier SetBones on the same effect.
        /// </summary>
        public void SetWorld(Matrix world)
        {
            if (param_world != null) param_world.SetValue(world);
            if (effect != null && staticTechnique != null) effect.CurrentTechnique = staticTechnique;
        }
        /// <summary>
        /// Uploads the bone palette and selects the Skinned technique. The result is false when the
        /// effect has no Bones parameter, even though the technique may still have been switched.
        /// </summary>
        public bool SetBones(Matrix[] bones)
        {
            if (param_bones != null) param_bones.SetValue(bones);
            if (effect != null && skinnedTechnique != null) effect.CurrentTechnique = skinnedTechnique;
            return param_bones != null;
        }

        public void SetTexture(Texture2D texture)
        {
            if (param_texture != null) param_texture.SetValue(texture);
        }
        /// <summary>
        /// Reads back the texture currently bound on the effect, or null when it has no Texture
        /// parameter.
        /// </summary>
        public Texture2D GetTexture()
        {
            if (param_texture != null) return param_texture.GetValueTexture2D();
            return null;
        }

        public void SetDiffuse(Vector4 col)
        {
            if (param_diffuse != null) param_diffuse.SetValue(col);
        }
        /// <summary>
        /// Returns Vector4.Zero when the effect has no DiffuseColor.
        /// </summary>
        public Vector4 GetDiffuse()
        {
            if (param_diffuse != null) return param_diffuse.GetValueVector4();
            return Vector4.Zero;
        }

        public void SetTime(float time)
        {
            if (param_time != null) param_time.SetValue(time);
        }

        /// <summary>
        /// Ambient and each light direction and colour are set independently, so an effect with
        /// only one light ignores the second light's arguments.
        /// </summary>
        public void SetLighting(Vector3 ambient, Vector3 light1Dir, Vector3 light1Col, Vector3 light2Dir, Vector3 light2Col)
        {
            if (ambientColor != null) ambientColor.SetValue(ambient);
            if (lightDirections != null)
            {
                if (lightDirections[0] != null) lightDirections[0].SetValue(light1Dir);
                if (lightDirections[1] != null) lightDirections[1].SetValue(light2Dir);
            }
            if (lightColors != null)
            {
                if (lightColors[0] != null) lightColors[0].SetValue(light1Col);
                if (lightColors[1] != null) lightColors[1].SetValue(light2Col);
            }
        }
    }
    /// <summary>
    /// A chain for the chains system.
    /// </summary>
    public struct Chain
    {
        /// <summary>
        /// IsValid and the AddNode overloads test this for null.
        /// </summary>
        private BilboardChainSystem system;
        /// <summary>
        /// Starts at -1 from the internal constructor and is passed to every system call.
        /// </summary>
        public int Id;
        /// <summary>
        /// Chain is a struct, so each copy carries its own system reference. Remove or Invalidate
        /// on one copy clears only that copy, and other copies still report IsValid.
        /// </summary>
        internal Chain(BilboardChainSystem _system)
        {
            system = _system;
            Id = -1;
        }
        /// <summary>
        /// Returns true if connected to a system
        /// </summary>
        public bool IsValid { get { return system != null; } }
        /// <summary>
        /// Adds a new link, returns the new link id.
        /// </summary>
        public int AddNode(Vector3 position) { if (system != null) return system.AddNode(Id, position); return -1; }
        /// <summary>
        /// Each overload forwards to the matching system AddNode with this chain's Id and returns
        /// its node id, or -1 without a system.
        /// </summary>
        public int AddNode(Vector3 position, float spread) { if (system != null) return system.AddNode(Id, position, spread); return -1; }
        public int AddNode(Vector3 position, Vector3 velocity) { if (system != null) return system.AddNode(Id, position, velocity); return -1; }
        public int AddNode(Vector3 position, Vector3 velocity, float size) { if (system != null) return system.AddNode(Id, position, velocity, size); return -1; }
        public int AddNode(Vector3 position, Vector3 velocity, float size, Color col) { if (system != null) return system.AddNode(Id, position, velocity, size, col); return -1; }
        /// <summary>
        /// Returns the specified node
        /// </summary>
        /// <param name="nodeId"></param>
        /// <returns></returns>
        public BilboardChainSystem.Node GetNode(int nodeId) { if (nodeId < 0) return new BilboardChainSystem.Node(); return system.GetNode(Id, nodeId); }
        /// <summary>
        /// Negative node ids, such as the -1 AddNode returns on an invalid chain, are ignored here,
        /// and GetNode answers a default Node for them.
        /// </summary>
        public void SetNode(int nodeId, ref BilboardChainSystem.Node node)
        {
            if (nodeId >= 0) system.SetNode(Id, nodeId, ref node);
        }
        /// <summary>
        /// Returns the number of nodes in the chain.
        /// </summary>
        public int NodeCount { get { return system.GetNodeCount(Id); } }
        /// <summary>
        /// Removes the chain from its system
        /// </summary>
        public void Remove() { system.RemoveChain(Id); Invalidate(); }
        /// <summary>
        /// Invalidates the object, not removing itself from the system.
        /// </summary>
        public void Invalidate() { system = null; }
    }
}
