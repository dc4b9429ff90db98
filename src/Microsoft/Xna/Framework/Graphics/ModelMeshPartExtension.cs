/*
 * Copies a ModelMeshPart's geometry out of its GPU buffers into arrays cached on the part's Tag.
 * Each whole buffer's contents are copied once and cached on that buffer's own Tag, so parts that
 * share a buffer read it back only once.
 */
namespace Microsoft.Xna.Framework.Graphics
{
	public static class ModelMeshPartExtension
	{
		public static MeshDataContainer GetPartData(this ModelMeshPart Part)
		{
			if (Part == null) return null;
			if (Part.Tag == null)
				Part.Tag = new MeshDataContainer();
			return Part.Tag as MeshDataContainer;
		}

		public static VertexPositionColorTexture[] GetVerts(this ModelMeshPart Part)
		{
			var data = GetPartData(Part);
			if (data == null) return null;
			// Only the vertices from VertexOffset to VertexOffset + NumVertices are decoded.
			if (data.Vertices == null) {
				var buffer = Part.VertexBuffer;
				var verts = new VertexPositionColorTexture[Part.NumVertices];

				var dataBytes = buffer.Tag as byte[];
				if (dataBytes == null) {
					// The byte copy covers the full buffer, so offsets below index it directly.
					dataBytes = new byte[buffer.VertexCount * buffer.VertexDeclaration.VertexStride];
					buffer.GetData(dataBytes);
					buffer.Tag = dataBytes;
				}

				var offset = Part.VertexOffset;
				var stride = buffer.VertexDeclaration.VertexStride;

				var vertElements = buffer.VertexDeclaration.GetVertexElements();

				// White is the default, so formats without a Color element still come out white.
				for (int i = 0; i < verts.Length; i++)
					verts[i].Color = Color.White;

				// Only Position, TextureCoordinate and Color elements are read; other usages are
				// ignored. Byte address = (i + offset) * stride + element.Offset. For example,
				// with stride 32, VertexOffset 10 and a Position element at offset 0, vertex 2 is
				// read from byte 384.
				foreach (var element in vertElements) {
					if (element.VertexElementUsage == VertexElementUsage.Position) {
						for (int i = 0; i < verts.Length; i++)
							verts[i].Position = dataBytes.ToVector3((i + offset) * stride + element.Offset);
					}
					else if (element.VertexElementUsage == VertexElementUsage.TextureCoordinate) {
						for (int i = 0; i < verts.Length; i++)
							verts[i].TextureCoordinate = dataBytes.ToVector2((i + offset) * stride + element.Offset);
					}
					else if (element.VertexElementUsage == VertexElementUsage.Color) {
						for (int i = 0; i < verts.Length; i++)
							verts[i].Color = dataBytes.ToColor((i + offset) * stride + element.Offset);
					}
				}

				data.Vertices = verts;
			}
			return data.Vertices;
		}

		public static short[] GetInds(this ModelMeshPart Part)
		{
			var data = GetPartData(Part);
			if (data == null) return null;
			if (data.Indices == null) {
				var buffer = Part.IndexBuffer;
				// Three indices per primitive, read as a triangle list.
				var inds = new short[Part.PrimitiveCount * 3];

				var indexBytes = buffer.Tag as short[];
				if (indexBytes == null) {
					indexBytes = new short[buffer.IndexCount];
					buffer.GetData(indexBytes);
					buffer.Tag = indexBytes;
				}

				int i;
				var offset = Part.StartIndex;
				// Copies the run starting at StartIndex. For example, StartIndex 60 with
				// PrimitiveCount 4 copies buffer entries 60 to 71.
				for (i = 0; i < inds.Length; ++i)
					inds[i] = indexBytes[i + offset];

				data.Indices = inds;
			}
			return data.Indices;
		}
	}
}
