using System;

namespace Microsoft.Xna.Framework.Graphics
{
	/// <summary>
	/// Reads little-endian data as raw vertex buffer bytes; floats are 4 bytes each.
	/// </summary>
	public static class Conversions
	{
		public static Vector3 ToVector3(this byte[] data, int start)
		{
			var vec3 = new Vector3(
				BitConverter.ToSingle(data, start),
				BitConverter.ToSingle(data, start + 4),
				BitConverter.ToSingle(data, start + 8));
			return vec3;
		}

		public static Vector2 ToVector2(this byte[] data, int start)
		{
			var vec2 = new Vector2(
				BitConverter.ToSingle(data, start),
				BitConverter.ToSingle(data, start + 4));
			return vec2;
		}

		public static Color ToColor(this byte[] data, int start)
		{
			// Four bytes in R, G, B, A order, each 0 to 255.
			var col = new Color((int)data[start], (int)data[start + 1], (int)data[start + 2], (int)data[start + 3]);
			return col;
		}
	}
}
