namespace Microsoft.Xna.Framework
{
    using Graphics;

    /// <summary>
    /// Helper functions for fast BoundingFrustum intersection tests
    /// </summary>
    public static class FrustumHelper
    {
        /// <summary>
        /// Fast frustum-to-sphere intersection (doesn't calculate the distance to the sphere, in response)
        /// </summary>
        /// <param name="frustum"></param>
        /// <param name="sphere"></param>
        /// <returns>Returns true of the sphere is in the frustum.</returns>
        public static bool FastIntersectTest(this BoundingFrustum frustum, ref BoundingSphere sphere)
        {
            Vector3 normal;
            Vector3 center = sphere.Center;
            float radius = sphere.Radius;
            // Optimised to avoid an extra assignment
            normal = frustum.Near.Normal;
            // Plane normals point out of the frustum. A centre farther out than the radius means
            // the sphere lies fully outside that plane.
            if ((frustum.Near.D + normal.X * center.X + normal.Y * center.Y + normal.Z * center.Z) > radius)
            {
                return false;
            }
            normal = frustum.Left.Normal;
            if ((frustum.Left.D + normal.X * center.X + normal.Y * center.Y + normal.Z * center.Z) > radius)
            {
                return false;
            }
            normal = frustum.Right.Normal;
            if ((frustum.Right.D + normal.X * center.X + normal.Y * center.Y + normal.Z * center.Z) > radius)
            {
                return false;
            }
            normal = frustum.Bottom.Normal;
            if ((frustum.Bottom.D + normal.X * center.X + normal.Y * center.Y + normal.Z * center.Z) > radius)
            {
                return false;
            }
            normal = frustum.Top.Normal;
            if ((frustum.Top.D + normal.X * center.X + normal.Y * center.Y + normal.Z * center.Z) > radius)
            {
                return false;
            }
            // The far plane is not tested, so spheres beyond it still return true.
            return true;
        }

        /// <summary>
        /// If something is in the frustum, it won't return false. If something ISN'T in the frustum, it will maybe, or will not, return false.
        /// Much faster than Intersection(). Based on optimised frustum culling.
        /// </summary>
        /// <param name="frustum">The instance.</param>
        /// <param name="box">Bounding box of the object we're testing intersection with.</param>
        /// <returns>True if SOMETHING intersects, maybe not even what asks.</returns>
        public static bool FastIntersectTest(this BoundingFrustum frustum, ref BoundingBox box)
        {
            // The idea is, for each normal of the frustum's sides, we look for the maximum
            // extent of the bounding box along the direction of the normal. If the normal is
            // positive in the X dimension, we take the bounding boxes Min X, otherwise we take
            // it's Max X. This is done in all 3 dimensions. This gives us an extent point.
            // Then, based on that extent point we see if said extent point is behind OR in front
            // of the frustum plane (we compare the dot product of the normal and extent point
            // with the plane distance).
            // If we find one instance that says "it's in front of a plane", we call it a day and
            // say that it's out of the frustum.
            // Otherwise, we treat the object as inside of the frustum.
            //
            // The plane normals point out of the frustum which is why a positive normal key means
            // to get the opposite side of the bounding boxes.
            //
            // Benefit of this approach is that it reduces false positives without the cost of
            // examining the corners.
            Vector3 toCheck = frustum.Near.Normal;
            // The point is built in place and reused for every plane.
            Vector3 key = new Vector3();
            //near
            key.X = (toCheck.X >= 0.0f) ? box.Min.X : box.Max.X;
            key.Y = (toCheck.Y >= 0.0f) ? box.Min.Y : box.Max.Y;
            key.Z = (toCheck.Z >= 0.0f) ? box.Min.Z : box.Max.Z;
            // A positive result means even the box corner nearest the inside lies outside this
            // plane.
            if ((toCheck.X * key.X) + (toCheck.Y * key.Y) + (toCheck.Z * key.Z) + frustum.Near.D > 0.0f)
            {
                return false;
            }

            //left
            toCheck = frustum.Left.Normal;

            key.X = (toCheck.X >= 0.0f) ? box.Min.X : box.Max.X;
            key.Y = (toCheck.Y >= 0.0f) ? box.Min.Y : box.Max.Y;
            key.Z = (toCheck.Z >= 0.0f) ? box.Min.Z : box.Max.Z;
            if ((toCheck.X * key.X) + (toCheck.Y * key.Y) + (toCheck.Z * key.Z) + frustum.Left.D > 0.0f)
            {
                return false;
            }

            //right
            toCheck = frustum.Right.Normal;

            key.X = (toCheck.X >= 0.0f) ? box.Min.X : box.Max.X;
            key.Y = (toCheck.Y >= 0.0f) ? box.Min.Y : box.Max.Y;
            key.Z = (toCheck.Z >= 0.0f) ? box.Min.Z : box.Max.Z;
            if ((toCheck.X * key.X) + (toCheck.Y * key.Y) + (toCheck.Z * key.Z) + frustum.Right.D > 0.0f)
            {
                return false;
            }

            //bottom
            toCheck = frustum.Bottom.Normal;

            key.X = (toCheck.X >= 0.0f) ? box.Min.X : box.Max.X;
            key.Y = (toCheck.Y >= 0.0f) ? box.Min.Y : box.Max.Y;
            key.Z = (toCheck.Z >= 0.0f) ? box.Min.Z : box.Max.Z;
            if ((toCheck.X * key.X) + (toCheck.Y * key.Y) + (toCheck.Z * key.Z) + frustum.Bottom.D > 0.0f)
            {
                return false;
            }

            //top
            toCheck = frustum.Top.Normal;

            key.X = (toCheck.X >= 0.0f) ? box.Min.X : box.Max.X;
            key.Y = (toCheck.Y >= 0.0f) ? box.Min.Y : box.Max.Y;
            key.Z = (toCheck.Z >= 0.0f) ? box.Min.Z : box.Max.Z;
            if ((toCheck.X * key.X) + (toCheck.Y * key.Y) + (toCheck.Z * key.Z) + frustum.Top.D > 0.0f)
            {
                return false;
            }

            // The far plane is not tested, and boxes near frustum corners can pass, so true means
            // possibly visible.
            return true;
        }
    }
}
