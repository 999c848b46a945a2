/*
 * Builds the gate's collision under one child on the piece layer: a box collider per entry from
 * GateShape.Boxes, plus one convex mesh collider for the approach ramp.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NinefoldGateMod
{
    internal static class GateCollision
    {
        internal static Transform Install(GameObject gate)
        {
            int layer = LayerMask.NameToLayer("piece");
            // Throws if the project defines no piece layer.
            if (layer < 0) throw new System.InvalidOperationException("Missing piece layer.");
            var root = new GameObject("NinefoldSolids") { layer = layer };
            root.transform.SetParent(gate.transform, false);
            // Each box gets its own child, so its roll about the z axis applies to that box only.
            GateShape.Boxes((name, x, y, z, width, height, depth, roll) =>
            {
                var box = new GameObject(name) { layer = layer };
                box.transform.SetParent(root.transform, false);
                box.transform.localPosition = new Vector3(x, y, z);
                box.transform.localRotation = Quaternion.Euler(0f, 0f, roll);
                box.AddComponent<BoxCollider>().size = new Vector3(width, height, depth);
            });

            var points = new List<Vector3>(8);
            // Vertices are added in GateShape's order, which GateShape.Triangles indexes.
            GateShape.Ramp((x, y, z) => points.Add(new Vector3(x, y, z)));
            var slope = new Mesh { name = "Ninefold stair slope" };
            slope.vertices = points.ToArray();
            slope.triangles = GateShape.Triangles;
            slope.RecalculateBounds();

            var approach = new GameObject("Approach") { layer = layer };
            approach.transform.SetParent(root.transform, false);
            var collider = approach.AddComponent<MeshCollider>();
            // Convex is set before the mesh is assigned.
            collider.convex = true;
            collider.sharedMesh = slope;
            return root.transform;
        }
    }
}
