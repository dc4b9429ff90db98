/*
 * Stores a skinned model's bone hierarchy, bind poses and named animation sequences, with
 * per-frame bone data held in a texture. BoneTexelStride is a fixed 4 and is not serialized as
 * content.
 */
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Animation {
	public class Animation {
		public Texture2D AnimationBuffer;

		public int BoneCount;
		public int[] BoneParents;
		public Matrix[] BindPose;
		public Matrix[] InverseBindPose;
		public string[] BoneNames;
		public Matrix[] InitialBoneTransform;

		[ContentSerializerIgnore]
		public int BoneTexelStride {
			get {
				return 4;
			}
		}

		public int FrameCount;

		public Sequence[] Animations;

		/// <summary>
		/// Linear search over BoneNames; returns the first match, or -1 when no bone has that name.
		/// </summary>
		public int GetBoneIndex (string name) {
			for (int i = 0; i < BoneNames.Length; i++) {
				if (BoneNames [i] == name) {
					return i;
				}
			}
			return -1;
		}
	}
}
