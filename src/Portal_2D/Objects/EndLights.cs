/*
 * Draws the "end_lights" level mesh at this object's Transform, blinking by changing its
 * transparency with total game time.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Portal_2D.Objects
{
    public class EndLights : GameObject
    {
        /// <summary>
        /// Static, so the mesh loads once and is shared, and the alpha set in Draw applies to every
        /// instance.
        /// </summary>
        private static ModelMesh endLightsMesh;
        protected override void LoadContent()
        {
            if (endLightsMesh == null)
            {
                endLightsMesh = TileTemplate.GetLevelMesh("end_lights");
            }
            base.LoadContent();
        }

        public override void Draw(GameTime gameTime)
        {
            if (endLightsMesh != null)
            {
                // The phase repeats every 2 s. From 0 to 0.6 the alpha falls from 1 through 0.5
                // (at 0.1) to about 0.14, then holds at 1 for the rest of the cycle.
                float alpha = (float)gameTime.TotalGameTime.TotalSeconds / 2f;
                alpha -= (float)Math.Floor(alpha);
                float col = alpha > 0.6f ? 1 : 1 - (alpha / (alpha + 0.1f));
                for (int i = 0; i < endLightsMesh.Effects.Count; i++) // set transparency to animate alarm
                    (endLightsMesh.Effects[i] as BasicEffect).Alpha = col;
                Renderer.PushWorld(Transform);
                Renderer.DrawMesh(endLightsMesh);
                Renderer.PopWorld();
            }
            base.Draw(gameTime);
        }
    }
}
