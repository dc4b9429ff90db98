using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.Animation;

/// <summary>
/// Blends skeletal animations by importance; requests must be re-issued every frame, because Update
/// clears them and fades out whatever was not requested again.
/// </summary>
public class AnimationPlayer
{
	public enum AnimationPrecedence
	{
		Normal,
		Force
	}

	/// <summary>
	/// One running instance of an animation state, with its own playhead and blend weight.
	/// </summary>
	public class AnimationPlay
	{
		public AnimationState AnimationState;

		public float Seek;

		public float Lerp;

		public bool Enabled;

		public float Importance => AnimationState.Importance;

		public AnimationState.PlayModeE PlayMode => AnimationState.PlayMode;

		public Sequence Sequence => AnimationState.Sequence;

		public float Duration => AnimationState.Duration;

		/// <summary>
		/// Frames are sampled at 30 per second, so a Seek of 0.5 gives frame 15.
		/// </summary>
		public int Frame => (int)(Seek * 30f);

		/// <summary>
		/// Fraction between Frame and the next frame, used to interpolate; Seek 0.51 gives 15.3, so
		/// 0.3.
		/// </summary>
		public float SpillOver => Seek * 30f - (float)(int)(Seek * 30f);

		public AnimationPlay(AnimationState state)
		{
			AnimationState = state;
			Seek = 0f;
			Lerp = 0f;
			Enabled = true;
		}
	}

	private Animation animation;

	public Animation Animation => animation;

	private Matrix[] skinCache;

	private List<AnimationState> requests = new List<AnimationState>();
	private List<AnimationPlay> animations = new List<AnimationPlay>();
    
	public AnimationPlayer(Animation animation)
	{
		this.animation = animation;
	}

	public void RequestAnimation(AnimationState anim)
	{
		RequestAnimation(anim, null, AnimationPrecedence.Normal);
	}

	/// <summary>
	/// Keeps requests sorted by descending importance; equal importance goes after existing
	/// entries, and duplicate requests are ignored.
	/// </summary>
	public void RequestAnimation(AnimationState anim, string onBone, AnimationPrecedence precedence)
	{
		if (requests.Contains(anim))
		{
			return;
		}
		int num = -1;
		for (int i = 0; i < requests.Count; i++)
		{
			if (requests[i].Importance < anim.Importance)
			{
				num = i;
				break;
			}
		}
		if (num == -1)
		{
			num = requests.Count;
		}
		requests.Insert(num, anim);
	}

	public void Update(float dt)
	{
		for (int j = 0; j < requests.Count; j++)
		{
			// Requested states that are not yet playing are inserted by the same importance order,
			// starting with a blend weight of zero.
			if (animations.FirstOrDefault((AnimationPlay a) => a.AnimationState == requests[j]) == null)
			{
				int num = -1;
				for (int i = 0; i < animations.Count; i++)
				{
					if (animations[i].Importance < requests[j].Importance)
					{
						num = i;
						break;
					}
				}
				if (num == -1)
				{
					num = animations.Count;
				}
				animations.Insert(num, new AnimationPlay(requests[j]));
			}
		}
		for (int k = 0; k < animations.Count; k++)
		{
			AnimationPlay animationPlay = animations[k];
			if (animationPlay.Enabled)
			{
				// A looping or clamped play that was not requested this frame starts fading out,
				// unless it is the only play left.
				if (animations.Count > 1 && animationPlay.PlayMode != AnimationState.PlayModeE.Once && !requests.Contains(animationPlay.AnimationState))
				{
					animationPlay.Enabled = false;
				}
				bool flag = IncrementAnimation(animationPlay, dt);
				if (flag && animationPlay.PlayMode == AnimationState.PlayModeE.Once)
				{
					// A Once play that finished keeps playing from the start only if it was
					// requested again this frame.
					animationPlay.Enabled = requests.Contains(animationPlay.AnimationState);
					if (animationPlay.Enabled)
					{
						animationPlay.Seek = 0f;
					}
				}
			}
			if (!animationPlay.Enabled)
			{
				animationPlay.AnimationState.LoopCount = 0;
			}
			// A play is dropped only once it is disabled and fully faded, so fade-outs finish
			// first.
			if (!animationPlay.Enabled && animationPlay.Lerp == 0f)
			{
				animations.RemoveAt(k--);
			}
			else
			{
				// The blend weight moves by 8 per second, so a full fade in or out takes 0.125 s.
				animationPlay.Lerp = MathHelper.Clamp(animationPlay.Lerp + (animationPlay.Enabled ? (dt * 8f) : (0f - dt * 8f)), 0f, 1f);
			}
		}
		requests.Clear();
	}

	public Matrix[] GetSkinningMatrices(Matrix world)
	{
		// Builds the first play when a request arrives before any Update, so the pose is never
		// empty.
		if (requests.Count > 0 && animations.Count == 0)
		{
			Update(0f);
		}
		if (skinCache == null)
		{
			skinCache = new Matrix[animation.BoneCount];
		}
		float num = 0f;
		for (int i = 0; i < animations.Count; i++)
		{
			int num2 = animations[i].Frame;
			int num3 = animations[i].Frame + 1;
			if (num2 >= animations[i].Sequence.Frames.Length)
			{
				num2 = animations[i].Sequence.Frames.Length - 1;
			}
			if (num3 >= animations[i].Sequence.Frames.Length)
			{
				num3 = animations[i].Sequence.Frames.Length - 1;
			}
			Frame frame = animations[i].Sequence.Frames[num2];
			Frame frame2 = animations[i].Sequence.Frames[num3];
			if (frame.BoneTransforms == null)
			{
				continue;
			}
			float lerp = animations[i].Lerp;
			for (int j = 0; j < frame.BoneTransforms.Length; j++)
			{
				// Consecutive frames are linearly blended; past the sequence end both indices
				// clamp to the last frame.
				Matrix matrix = Matrix.Lerp(frame.BoneTransforms[j], frame2.BoneTransforms[j], animations[i].SpillOver);
				if (num == 0f)
				{
					// A play that has not faded in yet still poses the skeleton until a weighted
					// play replaces it.
					skinCache[j] = (lerp == 0f) ? matrix : matrix * lerp;
				}
				else
				{
					// Higher-importance plays claim weight first, and each lower play only gets
					// the remainder (1 - num) scaled by its own weight. With weights 0.5 and 1,
					// the first adds 0.5 and the second adds 0.5.
					skinCache[j] += matrix * ((1f - num) * lerp);
				}
			}
			num += (1f - num) * lerp;
			if (num >= 1f)
			{
				break;
			}
		}
		// Renormalises when the total weight stays under 1, for example during fades. If every
		// play skipped or had zero weight, num is 0 here and the last play's pose stands.
		if (num != 1f && num != 0f)
		{
			for (int k = 0; k < skinCache.Length; k++)
			{
				skinCache[k] /= num;
			}
		}
		// Parents are composed in place, so BoneParents must list each parent at a lower index
		// than its child; root bones attach to the world matrix.
		for (int num4 = 0; num4 < skinCache.Length; num4++)
		{
			int num5 = animation.BoneParents[num4];
			skinCache[num4] = skinCache[num4] * ((num5 >= 0) ? skinCache[num5] : world);
		}
		for (int l = 0; l < skinCache.Length; l++)
		{
			skinCache[l] = animation.InverseBindPose[l] * skinCache[l];
		}
		return skinCache;
	}

	private bool IncrementAnimation(AnimationPlay anim, float dt)
	{
		float seek = anim.Seek;
		anim.Seek += dt * anim.AnimationState.PlaySpeed;
		// A NaN or infinite PlaySpeed or dt would otherwise stick the playhead forever.
		if (float.IsNaN(anim.Seek) || float.IsInfinity(anim.Seek))
		{
			anim.Seek = 0f;
		}
		for (int i = 0; i < anim.AnimationState.OnTimeElapsed.Count; i++)
		{
			AnimationState.TimedEvent timedEvent = anim.AnimationState.OnTimeElapsed[i];
			// Events fire once when their time lies in the half-open span just crossed. Going
			// backwards or wrapping past them skips them.
			if (timedEvent.Time >= seek && timedEvent.Time < anim.Seek)
			{
				timedEvent.Callback(anim);
			}
		}
		// Completion is true only on the step that first crosses Duration.
		bool flag = seek < anim.Duration && anim.Seek >= anim.Duration;
		switch (anim.PlayMode)
		{
			case AnimationState.PlayModeE.Once:
			case AnimationState.PlayModeE.Clamp:
				{
					while (anim.Seek >= anim.Duration)
					{
						// Clamps just below Duration so Frame stays inside the sequence.
						anim.Seek = anim.Duration - 0.001f;
					}
					while (anim.Seek < 0f)
					{
						anim.Seek = 0f;
					}
					break;
				}
			case AnimationState.PlayModeE.Loop:
				{
					while (anim.Seek > anim.Duration)
					{
						anim.Seek -= anim.Duration;
					}
					while (anim.Seek < 0f)
					{
						anim.Seek += anim.Duration;
					}
					break;
				}
		}
		AnimationState animationState = anim.AnimationState;
		if (flag)
		{
			animationState.PlayCount++;
			animationState.LoopCount++;
			if (animationState.OnComplete != null)
			{
				animationState.OnComplete(anim);
			}
		}
		return flag;
	}

	/// <summary>
	/// Returns the last bone with a matching name, read from the cache of the previous
	/// GetSkinningMatrices call. skinCache is null until that call has run.
	/// </summary>
	public Matrix GetBoneTransform(string boneName)
	{
		int num = -1;
		for (int i = 0; i < animation.BoneNames.Length; i++)
		{
			if (boneName == animation.BoneNames[i])
			{
				num = i;
			}
		}
		if (num >= 0)
		{
			Matrix m = skinCache[num];
			return m;
		}
		return Matrix.Identity;
	}
}
