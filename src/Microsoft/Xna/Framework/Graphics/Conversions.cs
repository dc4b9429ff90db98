/*
 * Decodes Vector3, Vector2 and Color values from a raw byte array at a byte offset. The mesh
 * readers use it to pull vertex fields out of a copied vertex buffer.
 */
using System;

namespace Microsoft.Xna.Framework.Graphics
{
	public static class Conversions
	{
		public static Vector3 ToVector3(this byte[] data, int start)
		{
			// Reads three consecutive 4-byte floats, so 12 bytes starting at start must exist.
			return new Vector3(
				BitConverter.ToSingle(data, start),
				BitConverter.ToSingle(data, start + 4),
				BitConverter.ToSingle(data, start + 8));
		}

		public static Vector2 ToVector2(this byte[] data, int start)
		{
			return new Vector2(
				BitConverter.ToSingle(data, start),
				BitConverter.ToSingle(data, start + 4));
		}

		public static Color ToColor(this byte[] data, int start)
		{
			// Uses four consecutive bytes as the red, green, blue and alpha channels.
			return new Color(data[start], data[start + 1], data[start + 2], data[start + 3]);
		}
	}
}
