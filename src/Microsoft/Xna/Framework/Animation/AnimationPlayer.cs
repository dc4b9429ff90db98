/*
 * Blends skeletal animation clips into per-bone skinning matrices. Callers renew requests through
 * RequestAnimation before each Update. Update turns requests into AnimationPlay entries kept in
 * descending importance, advances them, fades them in or out, and then clears the requests.
 * GetSkinningMatrices mixes the current frames of the plays in that order into skinCache. It then
 * chains each bone to its parent or to the world matrix and applies the inverse bind pose.
 * GetBoneTransform reads the same cache, so it shows the result of the last GetSkinningMatrices
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.Animation;

public class AnimationPlayer
{
	public enum AnimationPrecedence
	{
		Normal,
		Force
	}

	/// <summary>
	/// Runtime record for one playing state: Seek is the time in seconds, Lerp is the blend weight
	/// in 0..1, and Enabled tells whether Lerp rises or falls.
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
		/// Frame and SpillOver split Seek at 30 frames per second. A Seek of 0.51 gives 15.3, so
		/// Frame is 15 and SpillOver is about 0.3, the blend toward frame 16.
		/// </summary>
		public int Frame => (int)(Seek * 30f);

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

	/// <summary>
	/// Created on first use and returned by reference on every call, so an array a caller holds is
	/// overwritten by the next call.
	/// </summary>
	private Matrix[] skinCache;

	/// <summary>
	/// Requests are kept in descending importance and emptied at the end of every Update.
	/// </summary>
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
	/// Duplicates are ignored. A new request goes before the first one of lower importance, so
	/// equal importances keep request order: [5, 2] plus a 3 gives [5, 3, 2].
	/// </summary>
	public void RequestAnimation(AnimationState anim, string onBone, AnimationPrecedence precedence)
	{
		if (requests.Contains(anim))
		{
			return;
		}
		int index = -1;
		for (int i = 0; i < requests.Count; i++)
		{
			if (requests[i].Importance < anim.Importance)
			{
				index = i;
				break;
			}
		}
		if (index == -1)
		{
			index = requests.Count;
		}
		requests.Insert(index, anim);
	}

	public void Update(float dt)
	{
		for (int j = 0; j < requests.Count; j++)
		{
			// A play is created only for a requested state that has none yet. The same insertion
			// rule keeps higher-importance plays first, which the weight blending in
			// GetSkinningMatrices depends on.
			if (animations.FirstOrDefault((AnimationPlay a) => a.AnimationState == requests[j]) == null)
			{
				int index = -1;
				for (int i = 0; i < animations.Count; i++)
				{
					if (animations[i].Importance < requests[j].Importance)
					{
						index = i;
						break;
					}
				}
				if (index == -1)
				{
					index = animations.Count;
				}
				animations.Insert(index, new AnimationPlay(requests[j]));
			}
		}
		for (int k = 0; k < animations.Count; k++)
		{
			AnimationPlay animationPlay = animations[k];
			if (animationPlay.Enabled)
			{
				// When other plays exist, a Loop or Clamp play that was not requested this frame
				// starts fading out. A lone play keeps running even without a request.
				if (animations.Count > 1 && animationPlay.PlayMode != AnimationState.PlayModeE.Once && !requests.Contains(animationPlay.AnimationState))
				{
					animationPlay.Enabled = false;
				}
				bool completed = IncrementAnimation(animationPlay, dt);
				// A finished Once play restarts from 0 if it is still requested, and otherwise
				// begins fading out.
				if (completed && animationPlay.PlayMode == AnimationState.PlayModeE.Once)
				{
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
			// A play is dropped only once it is disabled and fully faded; k-- stops the next entry
			// being skipped. Otherwise Lerp moves 8 per second toward 1 or 0, so a full fade takes
			// 0.125 s.
			if (!animationPlay.Enabled && animationPlay.Lerp == 0f)
			{
				animations.RemoveAt(k--);
			}
			else
			{
				animationPlay.Lerp = MathHelper.Clamp(animationPlay.Lerp + (animationPlay.Enabled ? (dt * 8f) : (-dt * 8f)), 0f, 1f);
			}
		}
		requests.Clear();
	}

	public Matrix[] GetSkinningMatrices(Matrix world)
	{
		// A request made before the first Update still poses the model, by running Update with
		// zero elapsed time.
		if (requests.Count > 0 && animations.Count == 0)
		{
			Update(0f);
		}
		if (skinCache == null)
		{
			skinCache = new Matrix[animation.BoneCount];
		}
		float totalWeight = 0f;
		for (int i = 0; i < animations.Count; i++)
		{
			int frameIndex = animations[i].Frame;
			int nextFrameIndex = animations[i].Frame + 1;
			// Both indices are clamped to the last frame, so at the end of a clip the last pose
			// holds and blends with itself.
			if (frameIndex >= animations[i].Sequence.Frames.Length)
			{
				frameIndex = animations[i].Sequence.Frames.Length - 1;
			}
			if (nextFrameIndex >= animations[i].Sequence.Frames.Length)
			{
				nextFrameIndex = animations[i].Sequence.Frames.Length - 1;
			}
			Frame frame = animations[i].Sequence.Frames[frameIndex];
			Frame nextFrame = animations[i].Sequence.Frames[nextFrameIndex];
			if (frame.BoneTransforms == null)
			{
				continue;
			}
			float lerp = animations[i].Lerp;
			for (int j = 0; j < frame.BoneTransforms.Length; j++)
			{
				Matrix matrix = Matrix.Lerp(frame.BoneTransforms[j], nextFrame.BoneTransforms[j], animations[i].SpillOver);
				if (totalWeight == 0f)
				{
					// A play that has not faded in yet still poses the skeleton until a weighted
					// play replaces it.
					skinCache[j] = (lerp == 0f) ? matrix : matrix * lerp;
				}
				else
				{
					// Higher-importance plays claim weight first, and each lower play only gets
					// the remainder (1 - totalWeight) scaled by its own weight. With weights 0.5
					// and 1, the first adds 0.5 and the second adds 0.5.
					skinCache[j] += matrix * ((1f - totalWeight) * lerp);
				}
			}
			totalWeight += (1f - totalWeight) * lerp;
			if (totalWeight >= 1f)
			{
				break;
			}
		}
		// Renormalises when the total weight stays under 1, for example during fades. If every
		// play skipped or had zero weight, it is 0 here and the last play's pose stands.
		if (totalWeight != 1f && totalWeight != 0f)
		{
			for (int k = 0; k < skinCache.Length; k++)
			{
				skinCache[k] /= totalWeight;
			}
		}
		// Relies on every parent index being lower than its child's, so the parent's matrix is
		// already in world space when the child uses it.
		for (int bone = 0; bone < skinCache.Length; bone++)
		{
			int parent = animation.BoneParents[bone];
			skinCache[bone] = skinCache[bone] * ((parent >= 0) ? skinCache[parent] : world);
		}
		for (int l = 0; l < skinCache.Length; l++)
		{
			// Premultiplying by the inverse bind pose turns each world-space bone into a skinning
			// matrix relative to the bind pose.
			skinCache[l] = animation.InverseBindPose[l] * skinCache[l];
		}
		return skinCache;
	}

	/// <summary>
	/// Fires each timed event whose time lies in [old seek, new seek). A forward step therefore
	/// hits an event at its exact start time but not one exactly at the new seek.
	/// </summary>
	private bool IncrementAnimation(AnimationPlay anim, float dt)
	{
		float seek = anim.Seek;
		anim.Seek += dt * anim.AnimationState.PlaySpeed;
		if (float.IsNaN(anim.Seek) || float.IsInfinity(anim.Seek))
		{
			anim.Seek = 0f;
		}
		for (int i = 0; i < anim.AnimationState.OnTimeElapsed.Count; i++)
		{
			AnimationState.TimedEvent timedEvent = anim.AnimationState.OnTimeElapsed[i];
			if (timedEvent.Time >= seek && timedEvent.Time < anim.Seek)
			{
				timedEvent.Callback(anim);
			}
		}
		// Completion is counted only on the step that crosses Duration from below. With Duration
		// 2, going from 1.98 to 2.01 completes.
		bool completed = seek < anim.Duration && anim.Seek >= anim.Duration;
		switch (anim.PlayMode)
		{
			case AnimationState.PlayModeE.Once:
			case AnimationState.PlayModeE.Clamp:
				{
					// Once and Clamp pin Seek just under Duration and never below 0.
					while (anim.Seek >= anim.Duration)
					{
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
					// Loop wraps Seek: 2.3 with Duration 2 becomes 0.3, and a negative PlaySpeed
					// wraps from the other end.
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
		if (completed)
		{
			animationState.PlayCount++;
			animationState.LoopCount++;
			if (animationState.OnComplete != null)
			{
				animationState.OnComplete(anim);
			}
		}
		return completed;
	}

	/// <summary>
	/// If several bones share the name, the last one wins. An unknown name gives identity.
	/// skinCache is created only in GetSkinningMatrices, so that must have run first.
	/// </summary>
	public Matrix GetBoneTransform(string boneName)
	{
		int index = -1;
		for (int i = 0; i < animation.BoneNames.Length; i++)
		{
			if (boneName == animation.BoneNames[i])
			{
				index = i;
			}
		}
		if (index >= 0)
		{
			return skinCache[index];
		}
		return Matrix.Identity;
	}
}
