/*
 * Stores one animation pose as an array of per-bone transform matrices.
 */
namespace Microsoft.Xna.Framework.Animation
{
    public class Frame
    {
        public Matrix[] BoneTransforms;
    }
}
