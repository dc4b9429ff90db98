/*
 * Holds the vertex and index arrays a mesh or mesh part caches.
 */
namespace Microsoft.Xna.Framework.Graphics
{
	public class MeshDataContainer
	{
		public VertexPositionColorTexture[] Vertices;

		public short[] Indices;
	}
}
