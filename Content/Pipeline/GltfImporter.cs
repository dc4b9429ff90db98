/*
 * Imports a glTF file with one skin and an embedded base64 buffer into a NodeContent scene. Joints
 * become BoneContent nodes linked through their glTF children, each mesh node becomes a
 * MeshContent built from its first primitive, and each clip becomes an AnimationContent on the
 * first joint. Import stores the parsed JSON and the decoded buffer in fields, and Read, called
 * from Mesh and Animation, reads them, so those calls only work after Import has set them. Node
 * transforms are built from translation and rotation only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;

namespace Microsoft.Xna.Framework.Animation.Pipeline
{
    /// <summary>
    /// Reads a skinned glTF 2.0 model (embedded buffer, indexed triangles, one skin, linear
    /// translation and rotation clips) into a node tree with its skeleton and animations. The
    /// content tool's own importer reads skinned animations with a native library whose version
    /// does not match on these machines.
    /// </summary>
    [ContentImporter(".gltf", DisplayName = "glTF Skinned Model", DefaultProcessor = "AnimatedModelProcessor")]
    public class GltfImporter : ContentImporter<NodeContent>
    {
        /// <summary>
        /// State for the file being imported: set at the start of Import and read by Read for every
        /// accessor.
        /// </summary>
        JsonElement root;
        byte[] buffer;

        public override NodeContent Import(string filename, ContentImporterContext context)
        {
            root = JsonDocument.Parse(File.ReadAllText(filename)).RootElement;
            string uri = root.GetProperty("buffers")[0].GetProperty("uri").GetString();
            // The base64 payload follows the first comma of the data URI; with no comma, IndexOf
            // gives -1 and the whole string is decoded.
            buffer = Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1));
            ContentIdentity identity = new ContentIdentity(filename, "GltfImporter");
            NodeContent scene = new NodeContent() { Name = Path.GetFileNameWithoutExtension(filename), Identity = identity };

            JsonElement nodes = root.GetProperty("nodes");
            JsonElement skin = root.GetProperty("skins")[0];
            // Node numbers of the skin's joints; the JOINTS_0 values in a mesh are positions in
            // this array, not node numbers.
            int[] joints = skin.GetProperty("joints").EnumerateArray().Select(j => j.GetInt32()).ToArray();
            // Indexed by glTF node number; only joint entries get a node.
            NodeContent[] created = new NodeContent[nodes.GetArrayLength()];

            // The skeleton: joints as bones under their parents
            foreach (int joint in joints)
                created[joint] = new BoneContent() { Name = nodes[joint].GetProperty("name").GetString(), Transform = RestTransform(nodes[joint]) };
            // A joint that no other joint lists as a child is a root and goes straight under the
            // scene; this search is quadratic in the joint count.
            foreach (int joint in joints)
                if (!joints.Any(parent => Children(nodes[parent]).Contains(joint)))
                    scene.Children.Add(created[joint]);
            // Links are made only after every bone exists, so the order of the joints array does
            // not matter.
            foreach (int joint in joints)
                foreach (int child in Children(nodes[joint]))
                    created[joint].Children.Add(created[child]);

            BasicMaterialContent material = new BasicMaterialContent();
            string image = root.GetProperty("images")[0].GetProperty("uri").GetString();
            // Every mesh shares this one material, textured with the first image, whose path is
            // taken relative to the glTF file's folder.
            material.Texture = new ExternalReference<TextureContent>(Path.Combine(Path.GetDirectoryName(filename), image), identity);

            // Mesh nodes go directly under the scene, and a mesh node's own transform is not read.
            for (int n = 0; n < created.Length; n++)
                if (nodes[n].TryGetProperty("mesh", out JsonElement mesh))
                    scene.Children.Add(Mesh(nodes[n].GetProperty("name").GetString(), root.GetProperty("meshes")[mesh.GetInt32()], created, joints, material, identity));

            foreach (JsonElement clip in root.GetProperty("animations").EnumerateArray())
            {
                AnimationContent animation = Animation(clip, nodes);
                // All clips hang on the first joint, keyed by clip name.
                created[joints[0]].Animations.Add(animation.Name, animation);
            }
            return scene;
        }

        static IEnumerable<int> Children(JsonElement node)
        {
            // A node without a children property yields an empty sequence.
            return node.TryGetProperty("children", out JsonElement children) ? children.EnumerateArray().Select(c => c.GetInt32()) : Enumerable.Empty<int>();
        }

        static float[] Values(JsonElement node, string name, params float[] rest)
        {
            // When the property is missing, the given defaults are returned, for example 0, 0, 0,
            // 1 for an identity rotation.
            return node.TryGetProperty(name, out JsonElement values) ? values.EnumerateArray().Select(v => v.GetSingle()).ToArray() : rest;
        }

        static Matrix Transform(float[] translation, float[] rotation)
        {
            // With XNA's row vectors this rotates first and then translates; the quaternion takes
            // glTF's x, y, z, w order.
            return Matrix.CreateFromQuaternion(new Quaternion(rotation[0], rotation[1], rotation[2], rotation[3])) *
                Matrix.CreateTranslation(translation[0], translation[1], translation[2]);
        }

        static Matrix RestTransform(JsonElement node)
        {
            return Transform(Values(node, "translation", 0, 0, 0), Values(node, "rotation", 0, 0, 0, 1));
        }

        /// <summary>
        /// An accessor's elements, each as its components in floats.
        /// </summary>
        float[][] Read(int index)
        {
            JsonElement accessor = root.GetProperty("accessors")[index];
            JsonElement view = root.GetProperty("bufferViews")[accessor.GetProperty("bufferView").GetInt32()];
            // The start is the view offset plus the accessor offset; elements are read tightly
            // packed, because byteStride is not read.
            int offset = (view.TryGetProperty("byteOffset", out JsonElement viewOffset) ? viewOffset.GetInt32() : 0) +
                (accessor.TryGetProperty("byteOffset", out JsonElement accessorOffset) ? accessorOffset.GetInt32() : 0);
            int components = new Dictionary<string, int> { { "SCALAR", 1 }, { "VEC2", 2 }, { "VEC3", 3 }, { "VEC4", 4 }, { "MAT4", 16 } }[accessor.GetProperty("type").GetString()];
            int type = accessor.GetProperty("componentType").GetInt32();
            // These are glTF's component types: 5126 float, 5125 unsigned int, 5123 unsigned
            // short, and anything else is read as one byte.
            int size = type == 5126 || type == 5125 ? 4 : type == 5123 ? 2 : 1;
            float[][] elements = new float[accessor.GetProperty("count").GetInt32()][];
            for (int e = 0; e < elements.Length; e++)
            {
                elements[e] = new float[components];
                for (int c = 0; c < components; c++)
                {
                    // For a float VEC3, element 2, component 1 lies at offset + (2 * 3 + 1) * 4 =
                    // offset + 28.
                    int at = offset + (e * components + c) * size;
                    elements[e][c] = type == 5126 ? BitConverter.ToSingle(buffer, at) : type == 5125 ? BitConverter.ToUInt32(buffer, at) :
                        type == 5123 ? BitConverter.ToUInt16(buffer, at) : buffer[at];
                }
            }
            return elements;
        }

        MeshContent Mesh(string name, JsonElement mesh, NodeContent[] nodes, int[] joints, MaterialContent material, ContentIdentity identity)
        {
            MeshBuilder builder = MeshBuilder.StartMesh(name);
            // glTF front faces wind counter-clockwise, while XNA's default culling keeps clockwise
            // ones, so the builder reverses each triangle.
            builder.SwapWindingOrder = true;
            builder.SetMaterial(material);
            int normal = builder.CreateVertexChannel<Vector3>(VertexChannelNames.Normal(0));
            int uv = builder.CreateVertexChannel<Vector2>(VertexChannelNames.TextureCoordinate(0));
            int weights = builder.CreateVertexChannel<BoneWeightCollection>(VertexChannelNames.Weights(0));

            // Only the first primitive is read, and a missing attribute or indices property throws
            // from GetProperty.
            JsonElement primitive = mesh.GetProperty("primitives")[0];
            JsonElement attributes = primitive.GetProperty("attributes");
            float[][] positions = Read(attributes.GetProperty("POSITION").GetInt32());
            float[][] normals = Read(attributes.GetProperty("NORMAL").GetInt32());
            float[][] uvs = Read(attributes.GetProperty("TEXCOORD_0").GetInt32());
            float[][] bones = Read(attributes.GetProperty("JOINTS_0").GetInt32());
            float[][] boneWeights = Read(attributes.GetProperty("WEIGHTS_0").GetInt32());
            // Positions are created in accessor order, so a glTF vertex number is also the
            // builder's position index used by AddTriangleVertex.
            foreach (float[] position in positions)
                builder.CreatePosition(position[0], position[1], position[2]);

            foreach (float[] index in Read(primitive.GetProperty("indices").GetInt32()))
            {
                // Channel data set just before AddTriangleVertex belongs to that triangle vertex,
                // so a vertex used by several triangles gets its data again each time.
                int v = (int)index[0];
                builder.SetVertexChannelData(normal, new Vector3(normals[v][0], normals[v][1], normals[v][2]));
                builder.SetVertexChannelData(uv, new Vector2(uvs[v][0], uvs[v][1]));
                BoneWeightCollection weight = new BoneWeightCollection();
                for (int b = 0; b < 4; b++)
                    if (boneWeights[v][b] > 0)
                        weight.Add(new BoneWeight(nodes[joints[(int)bones[v][b]]].Name, boneWeights[v][b]));
                builder.SetVertexChannelData(weights, weight);
                builder.AddTriangleVertex(v);
            }
            MeshContent content = builder.FinishMesh();
            content.Identity = identity;
            return content;
        }

        AnimationContent Animation(JsonElement clip, JsonElement nodes)
        {
            AnimationContent animation = new AnimationContent() { Name = clip.GetProperty("name").GetString() };
            JsonElement samplers = clip.GetProperty("samplers");
            // Channels are grouped by target node so a node's translation and rotation tracks
            // become one keyframe channel.
            foreach (IGrouping<int, JsonElement> target in clip.GetProperty("channels").EnumerateArray().GroupBy(c => c.GetProperty("target").GetProperty("node").GetInt32()))
            {
                JsonElement node = nodes[target.Key];
                // The node's rest values stand in for a path the clip does not animate.
                float[] translation = Values(node, "translation", 0, 0, 0), rotation = Values(node, "rotation", 0, 0, 0, 1);
                // Two channels with the same path on one node make ToDictionary throw.
                Dictionary<string, (float[][] times, float[][] values)> paths = target.ToDictionary(
                    c => c.GetProperty("target").GetProperty("path").GetString(),
                    c => (Read(samplers[c.GetProperty("sampler").GetInt32()].GetProperty("input").GetInt32()),
                          Read(samplers[c.GetProperty("sampler").GetInt32()].GetProperty("output").GetInt32())));

                // The node's paths share their key times
                float[][] times = paths.Values.First().times;
                AnimationChannel channel = new AnimationChannel();
                // Each path's values are indexed by the shared key number k, so every path needs
                // at least as many outputs as there are key times.
                for (int k = 0; k < times.Length; k++)
                {
                    // The time accessor is SCALAR, so each element holds a single component.
                    TimeSpan time = TimeSpan.FromSeconds(times[k][0]);
                    channel.Add(new AnimationKeyframe(time, Transform(
                        paths.ContainsKey("translation") ? paths["translation"].values[k] : translation,
                        paths.ContainsKey("rotation") ? paths["rotation"].values[k] : rotation)));
                    // The clip's Duration ends up as its latest key time over all channels.
                    if (time > animation.Duration)
                        animation.Duration = time;
                }
                // Channels are keyed by the node's name, the same name its bone was given.
                animation.Channels.Add(node.GetProperty("name").GetString(), channel);
            }
            return animation;
        }
    }
}
