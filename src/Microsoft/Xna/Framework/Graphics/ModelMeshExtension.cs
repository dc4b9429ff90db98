/*
 * Builds vertex and index arrays for a whole ModelMesh by concatenating the arrays of its parts in
 * MeshParts order. The result is cached in a MeshDataContainer stored in mesh.Tag, so later calls
 * return the same arrays.
 */
using System.Linq;

namespace Microsoft.Xna.Framework.Graphics
{
	public static class ModelMeshExtension
	{
		public static MeshDataContainer GetMeshData(this ModelMesh mesh)
		{
			// A Tag that already holds some other object makes the "as" cast yield null, and then
			// both getters return null.
			if (mesh == null) return null;
			if (mesh.Tag == null)
				mesh.Tag = new MeshDataContainer();
			return mesh.Tag as MeshDataContainer;
		}

		public static VertexPositionColorTexture[] GetVerts(this ModelMesh mesh)
		{
			var data = GetMeshData(mesh);
			if (data == null) return null;
			if (data.Vertices == null) {
				// Concat is lazy. The single ToArray call below materialises every part at once.
				System.Collections.Generic.IEnumerable<VertexPositionColorTexture> verts = null;
				for (int i = 0; i < mesh.MeshParts.Count; i++)
					if (verts == null) verts = mesh.MeshParts[i].GetVerts();
					else verts = verts.Concat(mesh.MeshParts[i].GetVerts());
				data.Vertices = verts.ToArray();
			}
			return data.Vertices;
		}

		public static short[] GetInds(this ModelMesh mesh)
		{
			var data = GetMeshData(mesh);
			if (data == null) return null;
			if (data.Indices == null) {
				// Index values are appended unchanged. Each part's indices keep the numbering that
				// GetInds on that part produced.
				System.Collections.Generic.IEnumerable<short> inds = null;
				for (int i = 0; i < mesh.MeshParts.Count; i++)
					if (inds == null) inds = mesh.MeshParts[i].GetInds();
					else inds = inds.Concat(mesh.MeshParts[i].GetInds());
				data.Indices = inds.ToArray();
			}
			return data.Indices;
		}
	}
}
