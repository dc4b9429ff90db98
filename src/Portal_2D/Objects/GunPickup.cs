/*
 * A gun pickup spins in place until the player's XZ position comes within 0.5 units of it (0.25
 * squared). At that point it removes itself from the world and turns on the player's gun.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;

namespace Portal_2D.Objects
{
    public class GunPickup : GameObject
    {
        /// <summary>
        /// Static, so every pickup shares one model, and each instance's LoadContent reloads it.
        /// </summary>
        private static Model gunModel;

        protected override void LoadContent()
        {
            gunModel = Game.Content.Load<Model>("Gun");
            base.LoadContent();
        }

        public override void Update(GameTime gameTime)
        {
            if (World.Player == null)
                return;
            float dist = Vector2.DistanceSquared(World.Player.Translation.XZ(), Translation.XZ());
            if (dist < 0.25f)
            {
                World.RemoveObject(this);
                World.Player.EnableGun = true;
            }
            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            // Spins at one radian per second of total game time, about its own origin, because the
            // rotation is applied before Transform.
            Renderer.DrawModel(gunModel, Matrix.CreateRotationY((float)gameTime.TotalGameTime.TotalSeconds) * Transform);
            base.Draw(gameTime);
        }
    }
}
