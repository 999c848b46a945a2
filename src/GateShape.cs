/*
 * Holds the gate's collision layout in gate-local units: fixed boxes for the base, sides and arch,
 * and an eight-vertex wedge for the ramp, all handed out through callbacks.
 */
using System;
using UnityEngine;

namespace NinefoldGateMod
{
    internal static class GateShape
    {
        internal const float Landing = 1.54f;
        internal const float Lip = 0.025f;
        internal const float Front = 3.4f;
        internal const float Rear = 1.35f;
        internal const float FrontHalfWidth = 4.63f;
        internal const float RearHalfWidth = 4.14f;

        internal delegate void AddBox(string name, float x, float y, float z,
            float width, float height, float depth, float roll);

        internal static void Boxes(AddBox add)
        {
            add("Sole", 0f, 0.15f, -0.455f, 9.6f, 0.30f, 3.61f, 0f);
            add("Base", 0f, 0.60f, -0.29f, 8.82f, 0.60f, 3.28f, 0f);
            add("Sill", 0f, 1.22f, 0.125f, 7.48f, 0.64f, 2.45f, 0f);
            // Side -1 then 1 mirrors each side piece across x = 0.
            for (int side = -1; side <= 1; side += 2)
            {
                add("Foot", side * 4.715f, .35f, .505f, 1.41f, .70f, 4.03f, 0);
                add("Apron", side * 4.54f, 1.02f, .25f, 1.06f, .64f, 3.10f, 0);
                add("Pier", side * 4.40f, 2.06f, Lip, 1.37f, 1.44f, 2.19f, 0);
                add("Cap", side * 4.52f, 3.72f, 0f, 0.86f, 1.88f, 1.77f, 0);
            }
            // Explicit 11.25-degree sectors.
            for (int i = -5; i < 21; i++)
            {
                // i runs from -5 to 20, giving 26 sectors whose centers lie on a circle of radius
                // 4.05 around height 4.34, from -50.625 to 230.625 degrees. For i = 0 the angle is
                // 5.625, giving x about 4.03 and y about 4.74, and each box is rolled by its own
                // angle to follow the curve.
                float angle = (i + .5f) * 11.25f;
                double rad = angle * Math.PI / 180.0;
                add("Arch", (float)(4.05 * Math.Cos(rad)), 4.34f + (float)(4.05 * Math.Sin(rad)),
                    .055f, 1.36f, .95f, 1.67f, angle);
            }
        }

        internal static void Ramp(Action<float, float, float> vertex)
        {
            // The rear pass adds vertices 0 to 3 at z 1.35, half-width 4.14 and top 1.54; the
            // front pass adds 4 to 7 at z 3.4, half-width 4.63 and top 0.025, so the wedge slopes
            // down toward the front.
            foreach (bool top in new[] { false, true })
            {
                float half = top ? FrontHalfWidth : RearHalfWidth;
                float z = top ? Front : Rear;
                vertex(-half, 0f, z); vertex(half, 0f, z);
                float y = top ? Lip : Landing;
                vertex(-half, y, z); vertex(half, y, z);
            }
        }

        /// <summary>
        /// Twelve triangles (36 indices) close the eight vertices into one solid.
        /// </summary>
        internal static readonly int[] Triangles = {
            0,2,1, 1,2,3, 4,5,6, 5,7,6, 0,4,2, 2,4,6, 1,3,5, 3,7,5,
            0,1,4, 1,5,4, 2,6,3, 3,6,7
        };
    }
}
