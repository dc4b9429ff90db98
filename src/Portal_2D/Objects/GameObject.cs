/*
 * Base class for objects placed in a world: each one is a drawable game component that keeps a
 * single world matrix, and the translation, facing and yaw properties all read from and write to
 * that matrix. Load and Unload attach and detach the owning World, and the blocking queries need
 * that World to be set. The queries push a movement through World.GetMovementTransform, flatten
 * the result onto the XZ plane and test it against every other object in World.Objects. Lasers
 * count as hit along their whole beam. Moveable objects count only close to their centre.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Portal_2D.Cameras;

namespace Portal_2D.Objects
{
    public class GameObject : DrawableGameComponent
    {
        public GameObject()
            : base(Renderer.Game)
        {
            // Initialize runs here instead of waiting for the game to call it, so each object sets
            // itself up as soon as it is constructed.
            Initialize();            
        }
        protected Matrix transform = Matrix.Identity;
        public World World;

        #region Properties
        public Matrix Transform
        {
            get { return transform; }
            set { transform = value; }
        }
        public Vector3 Translation
        {
            get { return transform.Translation; }
            set { transform.Translation = value; }
        }
        public Vector3 Forward
        {
            get { return transform.Forward; }
            set { transform.Forward = value; }
        }
        public float Rotation
        {
            // Yaw about the Y axis, measured from +Z toward +X: a forward of (0,0,1) gives 0 and a
            // forward of (1,0,0) gives π/2.
            get { return (float)Math.Atan2(Forward.X, Forward.Z); }
            set
            {
                // Rebuilds the whole matrix from the translation, a level facing and Vector3.Up,
                // so any earlier tilt or scale in the transform is dropped.
                Transform = Matrix.CreateWorld(Translation,
                    new Vector3((float)Math.Sin(value), 0.0f, (float)Math.Cos(value)), Vector3.Up);
            }
        }
        #endregion        

        public virtual void Load(World world)
        {
            this.World = world;
        }

        public virtual void Unload()
        {
            this.World = null;
        }

        /// <summary>
        /// Snaps X and Z to whole units before testing, so (2.4, y, 3.6) is tested from (2, y, 4).
        /// </summary>
        public GameObject GetObjectBlocking(Vector2 movement)
        {
            Vector3 translation = Translation;
            translation.X = (float)Math.Round(translation.X);
            translation.Z = (float)Math.Round(translation.Z);
            return GetObjectBlocking(translation, movement);
        }

        /// <summary>
        /// Runs the same tests as GetObjectBlocking but reports every match to onFind instead of
        /// choosing one.
        /// </summary>
        public void GetObjectsBlocking(Vector3 translation, Vector2 movement, Action<GameObject> onFind)
        {
            Matrix move = World.GetMovementTransform(translation, new Vector3(movement.X, 0.0f, movement.Y));
            Vector3 newPosition = Vector3.Transform(translation, move);
            newPosition.Y = 0.0f;

            for (int i = 0; i < World.Objects.Count; i++)
            {
                GameObject go = World.Objects[i];
                Vector3 goXZ = go.Translation;
                goXZ.Y = 0.0f;
                if (go is Laser && go != this)
                {
                    // If the new X lies inside the beam, which runs from the laser's X to X +
                    // ReachDistance, only the sideways gap is measured. For example, a laser at
                    // (1,0,2) with reach 5 and a new position of (3,0,2.5) gives a squared
                    // distance of 0.25, which is under 0.36 (0.6 units).
                    if (newPosition.X > goXZ.X && newPosition.X < goXZ.X + (go as Laser).ReachDistance)
                        goXZ.X = newPosition.X;
                    if (Vector3.DistanceSquared(goXZ, newPosition) < 0.36f)
                        onFind(go);
                }
                // A moveable object blocks only within 0.2 units of its centre.
                if (go is MoveableObject && go != this && Vector3.DistanceSquared(goXZ, newPosition) < 0.2f * 0.2f)
                    onFind(go as MoveableObject);
            }
        }

        public GameObject GetObjectBlocking(Vector3 translation, Vector2 movement)
        {
            Matrix move = World.GetMovementTransform(translation, new Vector3(movement.X, 0.0f, movement.Y));
            Vector3 newPosition = Vector3.Transform(translation, move);
            newPosition.Y = 0.0f;

            // A laser hit is remembered and the loop carries on, so a later laser replaces an
            // earlier one, while a moveable-object hit returns at once and takes precedence.
            GameObject ret = null;

            for (int i = 0; i < World.Objects.Count; i++)
            {
                GameObject go = World.Objects[i];
                Vector3 goXZ = go.Translation;
                goXZ.Y = 0.0f;
                if (go is Laser && go != this)
                {
                    if (newPosition.X > goXZ.X && newPosition.X < goXZ.X + (go as Laser).ReachDistance)
                        goXZ.X = newPosition.X;
                    if (Vector3.DistanceSquared(goXZ, newPosition) < 0.36f)
                        ret = go;
                }
                if (go is MoveableObject && go != this && Vector3.DistanceSquared(goXZ, newPosition) < 0.2f * 0.2f)
                    return go as MoveableObject;
            }
            return ret;
        }
    }
}
