/*
 * Plays a looping slide sound while triggers keep arriving and fades it out after the last one.
 * Touching the class runs the static constructor, which registers an instance with the game's
 * components so that Update runs each frame.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Portal_2D
{
    public class SoundManager : GameComponent
    {
        public static SoundManager Singleton;

        static float slideFor = 0;
        static SoundEffectInstance slideSound;


        public SoundManager()
            : base(Game1.Game)
        {
            Initialize();
        }

        static SoundManager()
        {
            Game1.Game.Components.Add(new SoundManager());
        }

        public override void Update(GameTime gameTime)
        {
            // The sound is loaded and started on the first trigger and keeps playing from then on;
            // silence comes only from volume 0.
            if (slideFor > 0 && slideSound == null)
            {
                slideSound = Game.Content.Load<SoundEffect>(@"Sounds/SlideCont").CreateInstance();
                slideSound.IsLooped = true;
                slideSound.Play();
            }
            if (slideSound != null)
            {
                // Each update moves the volume 30% of the way toward min(slideFor * 2, 1), which
                // stays at full while slideFor is at least 0.5. E.g. at slideFor 0.25 the target
                // is 0.5, so volume 1 becomes 0.85.
                if (Settings.EnableSounds) slideSound.Volume = MathHelper.Lerp(slideSound.Volume, System.Math.Min(slideFor * 2, 1), 0.3f);
                else slideSound.Volume = 0;
            }
            slideFor -= gameTime.ElapsedSeconds();
            if (slideFor < 0) slideFor = 0;
            base.Update(gameTime);
        }

        public static void TriggerSlideSound()
        {
            slideFor = 1f;
        }
    }
}
