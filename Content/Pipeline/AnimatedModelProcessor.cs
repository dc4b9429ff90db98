/*
 * Turns an imported scene with a skeleton into a model plus the bone data and clips the game
 * animates it with. Process flattens the skeleton, then records each bone's parent index, bind
 * pose and inverse absolute bind pose. Sample turns every clip into frames at a fixed rate, and
 * TransformAt interpolates one channel's keyframes at each frame time. The mesh itself goes
 * through MonoGame's ModelProcessor with SkinnedEffect as the default effect. The four content
 * classes name runtime types through ContentSerializerRuntimeType, so the written content loads as
 * those types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;

namespace Microsoft.Xna.Framework.Animation.Pipeline
{
    // The build-time forms of the game's animation types. Their members stand in the order of the
    // game's, so the game's ContentManager reads them with its reflective reader.

    [ContentSerializerRuntimeType("Microsoft.Xna.Framework.Animation.AnimatedModel, Portal_2D")]
    public class AnimatedModelContent
    {
        public ModelContent Model;
        public AnimationContentData Animation;
    }

    [ContentSerializerRuntimeType("Microsoft.Xna.Framework.Animation.Animation, Portal_2D")]
    public class AnimationContentData
    {
        public Texture2DContent AnimationBuffer;
        public int BoneCount;
        public int[] BoneParents;
        public Matrix[] BindPose;
        public Matrix[] InverseBindPose;
        public string[] BoneNames;
        public Matrix[] InitialBoneTransform;
        public int FrameCount;
        public SequenceContent[] Animations;
    }

    [ContentSerializerRuntimeType("Microsoft.Xna.Framework.Animation.Sequence, Portal_2D")]
    public class SequenceContent
    {
        public string Name;
        public FrameContent[] Frames;
    }

    [ContentSerializerRuntimeType("Microsoft.Xna.Framework.Animation.Frame, Portal_2D")]
    public class FrameContent
    {
        public Matrix[] BoneTransforms;
    }

    /// <summary>
    /// A skinned model through MonoGame's ModelProcessor, and its skeleton and clips as the
    /// game's Animation: frames sampled at 30 a second, each bone's transform relative to its parent.
    /// </summary>
    [ContentProcessor(DisplayName = "Animated Model")]
    public class AnimatedModelProcessor : ContentProcessor<NodeContent, AnimatedModelContent>
    {
        public const float FramesPerSecond = 30;

        public override AnimatedModelContent Process(NodeContent input, ContentProcessorContext context)
        {
            BoneContent skeleton = MeshHelper.FindSkeleton(input);
            // A scene with no bone is rejected here, before any output is built.
            if (skeleton == null)
                throw new InvalidContentException("The animated model has no skeleton", input.Identity);

            // Parents come before their children
            IList<BoneContent> bones = MeshHelper.FlattenSkeleton(skeleton);
            // Names map to flattened positions so that clip channels, keyed by bone name, find
            // their bone; with a duplicate name the later bone wins.
            Dictionary<string, int> boneIndex = new Dictionary<string, int>();
            for (int i = 0; i < bones.Count; i++)
                boneIndex[bones[i].Name] = i;

            // IndexOf gives -1 when a bone's parent is not a bone, which marks it as a root for
            // the loop below.
            AnimationContentData animation = new AnimationContentData()
            {
                BoneCount = bones.Count,
                BoneParents = bones.Select(b => bones.IndexOf(b.Parent as BoneContent)).ToArray(),
                BindPose = bones.Select(b => b.Transform).ToArray(),
                InverseBindPose = bones.Select(b => Matrix.Invert(b.AbsoluteTransform)).ToArray(),
                BoneNames = bones.Select(b => b.Name).ToArray(),
                InitialBoneTransform = bones.Select(b => b.Transform).ToArray(),
            };
            // Roots are composed with the world matrix alone, so they take in their parents' transforms
            for (int i = 0; i < bones.Count; i++)
                if (animation.BoneParents[i] < 0)
                    animation.InitialBoneTransform[i] = animation.BindPose[i] = bones[i].AbsoluteTransform;

            List<SequenceContent> sequences = new List<SequenceContent>();
            // Clips on the skeleton come before clips on the input node, and this order fixes each
            // sequence's index in Animations.
            foreach (AnimationContent clip in skeleton.Animations.Values.Concat(input.Animations.Values))
                sequences.Add(Sample(clip, boneIndex, animation.BindPose));
            animation.Animations = sequences.ToArray();
            // This is the frame total across all clips: two clips of one second each give 31 + 31
            // = 62.
            animation.FrameCount = sequences.Sum(s => s.Frames.Length);

            OpaqueDataDictionary parameters = new OpaqueDataDictionary();
            parameters.Add("DefaultEffect", MaterialProcessorDefaultEffect.SkinnedEffect);
            return new AnimatedModelContent()
            {
                Model = context.Convert<NodeContent, ModelContent>(input, "ModelProcessor", parameters),
                Animation = animation
            };
        }

        static SequenceContent Sample(AnimationContent clip, Dictionary<string, int> boneIndex, Matrix[] bindPose)
        {
            // Frames run from time 0 to the clip's end inclusive, so a 0.5 s clip gives round(15)
            // + 1 = 16 frames, and a zero-length clip still gets one frame.
            int frameCount = Math.Max(1, (int)Math.Round(clip.Duration.TotalSeconds * FramesPerSecond) + 1);
            FrameContent[] frames = new FrameContent[frameCount];
            for (int f = 0; f < frameCount; f++)
            {
                TimeSpan time = TimeSpan.FromSeconds(f / FramesPerSecond);
                // Each frame starts from its own copy of the bind pose, so bones without a channel
                // hold their bind pose and no two frames share an array.
                Matrix[] transforms = (Matrix[])bindPose.Clone();
                foreach (KeyValuePair<string, AnimationChannel> channel in clip.Channels)
                {
                    int bone;
                    // Empty channels and channels naming no known bone are skipped, leaving that
                    // bone at its bind pose.
                    if (channel.Value.Count > 0 && boneIndex.TryGetValue(channel.Key, out bone))
                        transforms[bone] = TransformAt(channel.Value, time);
                }
                frames[f] = new FrameContent() { BoneTransforms = transforms };
            }
            return new SequenceContent() { Name = clip.Name, Frames = frames };
        }

        /// <summary>
        /// The keyframe at or before time, blended towards the next one.
        /// </summary>
        static Matrix TransformAt(AnimationChannel keys, TimeSpan time)
        {
            int next = 0;
            // The scan stops at the first key later than time, which relies on the keys being in
            // time order.
            while (next < keys.Count && keys[next].Time <= time)
                next++;
            // Before the first key the first transform is held, and after the last key the last
            // one is.
            if (next == 0)
                return keys[0].Transform;
            if (next == keys.Count)
                return keys[next - 1].Transform;
            AnimationKeyframe before = keys[next - 1], after = keys[next];
            // The fraction of the gap already covered: keys at 0.1 s and 0.3 s with time 0.2 s
            // give 0.5, and Matrix.Lerp blends the two matrices element by element.
            float amount = (float)((time - before.Time).TotalSeconds / (after.Time - before.Time).TotalSeconds);
            return Matrix.Lerp(before.Transform, after.Transform, amount);
        }
    }
}
