/*
 * Describes each kind of level tile and builds the shared table of them. The static constructor
 * loads the Tiles model once, flattens its bone offsets and shares effects between parts with the
 * same texture. It then registers one template per map character. GetLevelMesh finds meshes in
 * that model by name, and calling it triggers the constructor first.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Portal_2D
{
    public class TileTemplate
    {
        public ModelMesh Mesh;

        // Wall is more of a generic term. For actual solid walls, use PortalWall
        public bool Solid;
        public bool PortalWall;
        public bool PortalNoStick;
        public bool Fillable;
        public char Char;
        public float AOHeight;

        /// <summary>
        /// Keyed by Char; AddTemplate uses Add, so a second template with the same character
        /// throws.
        /// </summary>
        public static Dictionary<char, TileTemplate> Templates;

        public override string ToString()
        {
            return Char.ToString();
        }

        static Model level;

        static TileTemplate()
        {
            // Runs once, before the first use of any static member or instance, so GetLevelMesh
            // always sees the loaded model.
            level = Game1.Game.Content.Load<Model>("Tiles");

            // Reduce dimensions
            foreach (ModelBone bone in level.Bones)
            {
                Matrix mat = bone.Transform;
                // Multiplying by (0, 1, 0) zeroes the X and Z offsets and keeps Y, so each mesh
                // sits at its own origin horizontally but keeps its height.
                mat.Translation *= new Vector3(0, 1, 0);
                bone.Transform = mat;
            }

            Dictionary<Texture2D, Effect> effectMap = new Dictionary<Texture2D, Effect>();

            foreach (ModelMesh mesh in level.Meshes)
            foreach (ModelMeshPart part in mesh.MeshParts)
            {
                Texture2D texture = ((BasicEffect)part.Effect).Texture;

                // Reset the diffuse color to white
                ((BasicEffect)part.Effect).DiffuseColor = new Vector3(1, 1, 1);

                // Avoid excess texture loading. Ugh.
                // Shaders load textures independently anyways, so just share the effect
                if (texture != null)
                {
                    // The first effect seen for a texture is kept, and later parts with the same
                    // texture reuse it; untextured parts keep their own effect. Diffuse is reset
                    // before the swap, so the shared effect is white as well.
                    if (effectMap.ContainsKey(texture))
                        part.Effect = effectMap[texture];
                    else
                        effectMap.Add(texture, part.Effect);
                }
            }

            Templates = new Dictionary<char, TileTemplate>();

            AddTemplate(new TileTemplate() { Mesh = GetLevelMesh("Box01"), Solid = true, PortalWall = true, Char = '#', AOHeight = 1 });
            AddTemplate(new TileTemplate() { Mesh = GetLevelMesh("Plane01"), Char = ' ' , AOHeight = 0});
            AddTemplate(new TileTemplate() { Mesh = GetLevelMesh("Plane04"), Char = 'D' , AOHeight = 0});
            AddTemplate(new TileTemplate() { Mesh = GetLevelMesh("Plane02"), Char = 'S' , AOHeight = 0});
            AddTemplate(new TileTemplate() { Mesh = GetLevelMesh("Box02"), Solid = true, Char = '@', Fillable = true, AOHeight = -1 });
            AddTemplate(new TileTemplate() { Mesh = GetLevelMesh("grinder"), Solid = true, Char = 'O', Fillable = true , AOHeight = 0});

            // Solid but with a null Mesh, so no mesh is looked up or drawn for it.
            AddTemplate(new TileTemplate() { Mesh = null, Solid = true, Char = '?', AOHeight = -1 });

            AddTemplate(new TileTemplate() { Mesh = GetLevelMesh("door_floor"), Char = 'd', AOHeight = 0, PortalNoStick = true });
            AddTemplate(new TileTemplate() { Mesh = GetLevelMesh("wall_noportal"), Solid = true, PortalWall = true, PortalNoStick = true, Char = '%', AOHeight = 1 });
            // Several characters reuse Plane01, so they share a look and differ only by Char.
            AddTemplate(new TileTemplate() { Mesh = GetLevelMesh("Plane01"), Char = 'R' , AOHeight = 0});
            AddTemplate(new TileTemplate() { Mesh = GetLevelMesh("Plane01"), Char = 'B' , AOHeight = 0});
            AddTemplate(new TileTemplate() { Mesh = GetLevelMesh("Plane01"), Char = 's' , AOHeight = 0});
            AddTemplate(new TileTemplate() { Mesh = GetLevelMesh("Plane01"), Char = 'L' , AOHeight = 0});
            AddTemplate(new TileTemplate() { Mesh = GetLevelMesh("Plane01"), Char = 'G' , AOHeight = 0});
        }

        public static void AddTemplate(TileTemplate template)
        {
            Templates.Add(template.Char, template);
        }

        public static ModelMesh GetLevelMesh(string name)
        {
            // First throws if no mesh has this name.
            return level.Meshes.First(m => m.Name == name);
        }
    }
}
