/*
 * Adds an ElapsedSeconds helper that returns the frame's elapsed game time as a float.
 */
namespace Microsoft.Xna.Framework
{
	public static class GameTimeExtension
	{
		public static float ElapsedSeconds(this GameTime time)
		{
			return (float)time.ElapsedGameTime.TotalSeconds;
		}
	}
}
