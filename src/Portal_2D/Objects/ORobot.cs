/*
 * A robot that cannot be pushed and walks forward on its own. When idle with a clear way ahead, it
 * steps forward unless that step would land on the player's sector, in which case it waits. When
 * the way stays blocked, or there is no player, for over 0.1 s, it starts a one-second quarter
 * turn eased with SmoothStep. Nothing else happens until the turn ends. The mesh is shared by all
 * robots and loaded once.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Portal_2D.States;

namespace Portal_2D.Objects
{
    public class ORobot : MoveableObject
    {
        public ORobot()
        {
            CanBePushed = false;
        }

        /// <summary>
        /// Static, so the first robot's LoadContent loads it for every instance.
        /// </summary>
        static ModelMesh robotMesh;

        /// <summary>
        /// Turn progress runs from 0 to 1, and 1 means not turning, so a new robot starts out idle.
        /// </summary>
        float rotating = 1;
        float oldRotation;

        float timeIdle;

        protected override void LoadContent()
        {
            if (robotMesh == null)
            {
                robotMesh = TileTemplate.GetLevelMesh("robot");
            }

            base.LoadContent();
        }

        public override void Update(GameTime gameTime)
        {
            // Frames with no elapsed time skip all behaviour.
            if (gameTime.ElapsedSeconds() > float.Epsilon)
            {
                if (rotating < 1)
                {
                    rotating += gameTime.ElapsedSeconds();
                    if (rotating > 1)
                    {
                        rotating = 1;
                    }
                    // The target is the next multiple of pi/2 above the start: from 0 the robot
                    // turns to pi/2, and from pi/2 to pi. Rounding keeps the result on exact
                    // quarter turns.
                    float newRotation = ((float)Math.Round(oldRotation / MathHelper.PiOver2 + 1)) * MathHelper.PiOver2;
                    Rotation = MathHelper.SmoothStep(oldRotation, newRotation, rotating);
                }
                else if (!IsMoving)
                {
                    if (CanMove(Forward.XZ(), true) && World.Player != null)
                    {
                        Matrix moveTransform = World.GetMovementTransform(Translation, Forward);
                        int tx, ty;
                        World.WorldToSector(Vector3.Transform(Translation, moveTransform), out tx, out ty);

                        int playerX, playerY;
                        World.WorldToSector(World.Player.Translation, out playerX, out playerY);

                        // When the next step is the player's sector, the robot stays put, and the
                        // reset below keeps it from turning.
                        if (tx != playerX || ty != playerY)
                        {
                            if (CanMove(Forward.XZ(), false))
                            {
                                // The slide sound plays only when a MoveableObject is in the way
                                // ahead and the game state is active.
                                if (GetObjectBlocking(Forward.XZ()) is MoveableObject && StateManager.ActiveState is SGame)
                                {
                                    SoundManager.TriggerSlideSound();
                                }
                                Move(Forward.XZ());
                            }
                        }
                        timeIdle = 0;
                    }
                    else if (timeIdle > .1f)
                    {
                        // Starts a turn, with oldRotation anchoring the SmoothStep for the whole
                        // turn.
                        rotating = 0;
                        oldRotation = Rotation;
                        timeIdle = 0;
                    }
                    else
                    {
                        timeIdle += gameTime.ElapsedSeconds();
                    }
                }
            }
            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            if (robotMesh != null)
            {
                // FallModifier is applied on top of DrawTransform; this push is paired with the
                // pop below.
                Renderer.PushWorld(FallModifier() * DrawTransform);
                Renderer.DrawMesh(robotMesh);
                Renderer.PopWorld();
            }

            base.Draw(gameTime);
        }
    }
}
