/*
 * Blends two affine transforms by splitting each into scale, rotation and translation,
 * interpolating each part, and rebuilding them in scale-rotate-translate order. A value of 0 gives
 * roughly a, and 1 gives roughly b.
 */
namespace Microsoft.Xna.Framework
{
    public class MatrixAux
    {
        public static Matrix LerpAffine(Matrix a, Matrix b, float value)
        {
            Vector3 aScale;
            Quaternion aRot;
            Vector3 aPos;
            a.Decompose(out aScale, out aRot, out aPos);

            Vector3 bScale;
            Quaternion bRot;
            Vector3 bPos;
            b.Decompose(out bScale, out bRot, out bPos);

            Vector3 scale = Vector3.Lerp(aScale, bScale, value);
            Quaternion rot = Quaternion.Lerp(aRot, bRot, value);
            Vector3 pos = Vector3.Lerp(aPos, bPos, value);

            return Matrix.CreateScale(scale) *
                Matrix.CreateFromQuaternion(rot) *
                Matrix.CreateTranslation(pos);
        }
    }
}
