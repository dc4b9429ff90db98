/*
 * Builds the renderer's camera matrix every frame from the active state's camera. When that camera
 * changes, the previous one is pushed to the front of a fade list with weight 1. The weight drops
 * by the elapsed seconds each frame, and the entry is removed once it goes below zero, so a switch
 * blends out over about one second. The current camera's matrix is then lerped toward each fading
 * camera by SmoothStep of its weight, and the result is written to Renderer.Camera. The
 * constructor publishes the instance through the static Singleton.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Portal_2D.States;

namespace Portal_2D.Cameras
{
	/// <summary>
	/// Handles cam.
	/// </summary>
	public class CameraManager : GameComponent
	{
		public static CameraManager Singleton;

		Camera camProvider = null;
		struct PastProvider
		{
			public Camera Provider;
			public float Lerp;
		}
		List<PastProvider> providers = new List<PastProvider>();

		public CameraManager(StateManager stateManager)
			: base(stateManager.Game)
		{
			CameraManager.Singleton = this;
		}

		public override void Update(GameTime gameTime)
		{
			Camera actualProvider = StateManager.ActiveState != null ? StateManager.ActiveState.Camera : null;
			// A state with no camera keeps the previous provider rather than clearing it.
			if ((actualProvider != null) && (this.camProvider != actualProvider))
				SetCameraProvider(actualProvider);

			float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
			for (int i = 0; i < this.providers.Count; i++)
			{
				PastProvider prov = this.providers[i];
				prov.Provider.Update(gameTime);
				prov.Lerp -= deltaTime;
				if (prov.Lerp < 0.0f)
				{
					this.providers.RemoveAt(i);
					// Stepping back after RemoveAt keeps the next entry from being skipped.
					i--;
				}
				else
					this.providers[i] = prov;
			}
			if (this.camProvider != null)
				this.camProvider.Update(gameTime);

			Matrix cam = this.camProvider != null ? this.camProvider.GetDesiredCamera() : Matrix.Identity;
			for (int i = 0; i < this.providers.Count; i++)
			{
				PastProvider prov = this.providers[i];
				// Newer past cameras sit at lower indices, so they are blended first and older
				// ones are applied on top. For example, a weight of 0.5 gives SmoothStep 0.5,
				// which lands halfway between the two matrices.
				cam = MatrixAux.LerpAffine(cam, prov.Provider.GetDesiredCamera(), MathHelper.SmoothStep(0.0f, 1.0f, prov.Lerp));
			}
			Renderer.Camera = cam;
			base.Update(gameTime);
		}

		void SetCameraProvider(Camera provider)
		{
			if (this.camProvider != null)
			{
				providers.Insert(0, new PastProvider()
				{
					Provider = this.camProvider,
					Lerp = 1.0f,
				});
			}
			this.camProvider = provider;
		}

		/// <summary>
		/// Setting every weight to zero makes the fading cameras count for nothing. They are
		/// removed on the next Update that has a positive elapsed time.
		/// </summary>
		public void NerfAnimation()
		{
			for (int i = 0; i < providers.Count; i++)
			{
				var p = providers[i];
				p.Lerp = 0.0f;
				providers[i] = p;
			}
		}
	}
}
