/*
 * Builds the gate's visible body under a NinefoldGateVisual child: one stone mesh made from
 * GateShape's boxes and ramp, drawn with a plain clone of the repaired masonry, and one face per
 * rune surface, nine keystones on arch stones and the rune dial at the front of the sill, each
 * drawn with its own baked material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NinefoldGateMod
{
    internal static class MeshPayload
    {
        /// <summary>
        /// Arch sectors, counted from GateShape's first one, that carry the nine keystones.
        /// </summary>
        private static readonly int[] KeystoneSectors = { 1, 4, 7, 10, 12, 15, 18, 21, 24 };
        /// <summary>
        /// Lifts a face off the stone it lies on, so the two never fight for depth.
        /// </summary>
        private const float Inset = .006f;

        internal static List<MeshRenderer> Build(GameObject gate, Material stone,
            Dictionary<string, RuneSurface> runeSurfaces, int sourceLayer)
        {
            var faces = new List<MeshRenderer>();
            using (var baker = new SurfaceBaker())
            {
                var masonry = baker.PrepareStone(stone);
                var visual = new GameObject("NinefoldGateVisual") { layer = sourceLayer };
                visual.transform.SetParent(gate.transform, false);

                var body = new MeshBuilder();
                var arches = new List<Matrix4x4>();
                GateShape.Boxes((name, x, y, z, width, height, depth, roll) =>
                {
                    var place = Matrix4x4.TRS(new Vector3(x, y, z), Quaternion.Euler(0f, 0f, roll), Vector3.one);
                    if (name == "Arch") arches.Add(place * Matrix4x4.TRS(new Vector3(0f, 0f, depth / 2f + Inset), Quaternion.identity, Vector3.one));
                    body.Box(place, new Vector3(width, height, depth));
                });
                var ramp = new List<Vector3>(8);
                GateShape.Ramp((x, y, z) => ramp.Add(new Vector3(x, y, z)));
                for (int i = 0; i < GateShape.Triangles.Length; i += 3)
                    body.Triangle(ramp[GateShape.Triangles[i]], ramp[GateShape.Triangles[i + 1]], ramp[GateShape.Triangles[i + 2]]);
                Part(visual, "Masonry", body.ToMesh("Ninefold masonry"), MaterialFactory.CloneStone(masonry, "Masonry", 1f));

                for (int k = 0; k < KeystoneSectors.Length; k++)
                    faces.Add(Face(visual, baker, masonry, runeSurfaces["Keystone" + (k + 1)], arches[KeystoneSectors[k]]));
                // The dial lies flat on the sill's top, at its front edge above the ramp.
                var dial = runeSurfaces["RuneDial"];
                float sillTop = GateShape.Landing + Inset, sillFront = GateShape.Rear - dial.Height / 2f - .05f;
                faces.Add(Face(visual, baker, masonry, dial,
                    Matrix4x4.TRS(new Vector3(0f, sillTop, sillFront), Quaternion.Euler(-90f, 0f, 0f), Vector3.one)));
            }
            return faces;
        }

        /// <summary>
        /// A flat face of the surface's size in the placement's xy plane, facing its +z.
        /// </summary>
        private static MeshRenderer Face(GameObject visual, SurfaceBaker baker, Material masonry, RuneSurface surface, Matrix4x4 place)
        {
            var mesh = new MeshBuilder();
            float w = surface.Width / 2f, h = surface.Height / 2f;
            mesh.Quad(place.MultiplyPoint3x4(new Vector3(-w, -h, 0f)), place.MultiplyPoint3x4(new Vector3(w, -h, 0f)),
                place.MultiplyPoint3x4(new Vector3(w, h, 0f)), place.MultiplyPoint3x4(new Vector3(-w, h, 0f)), true);
            return Part(visual, surface.Name, mesh.ToMesh("Ninefold " + surface.Name), baker.Bake(masonry, surface));
        }

        private static MeshRenderer Part(GameObject visual, string name, Mesh mesh, Material material)
        {
            var part = new GameObject(name) { layer = visual.layer };
            part.transform.SetParent(visual.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            return renderer;
        }

        /// <summary>
        /// Collects flat-shaded faces with their own vertices, so each face keeps its normal.
        /// </summary>
        private sealed class MeshBuilder
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<Vector3> normals = new List<Vector3>();
            private readonly List<Vector2> uv = new List<Vector2>();
            private readonly List<int> triangles = new List<int>();

            /// <summary>
            /// Six faces of a box of the given size around the placement's origin, facing out.
            /// </summary>
            internal void Box(Matrix4x4 place, Vector3 size)
            {
                var half = size / 2f;
                var axes = new[] { Vector3.right, Vector3.up, Vector3.forward };
                for (int axis = 0; axis < 3; axis++)
                    for (int sign = -1; sign <= 1; sign += 2)
                    {
                        var n = axes[axis] * sign;
                        var c = Vector3.Scale(n, half);
                        var u = Vector3.Scale(axes[(axis + 1) % 3], half);
                        var v = Vector3.Scale(axes[(axis + 2) % 3], half);
                        if (Vector3.Dot(Vector3.Cross(v, u), n) < 0f) { var t = u; u = v; v = t; }
                        Quad(place.MultiplyPoint3x4(c - u - v), place.MultiplyPoint3x4(c - u + v),
                            place.MultiplyPoint3x4(c + u + v), place.MultiplyPoint3x4(c + u - v), false);
                    }
            }

            /// <summary>
            /// Two triangles a-b-c and a-c-d. A rune face spans its texture once; stone faces take
            /// world-scaled coordinates, so the tile repeats across them.
            /// </summary>
            internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, bool unit)
            {
                int first = vertices.Count;
                Add(new[] { a, b, c, d }, unit ? new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) } : null);
                triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }

            internal void Triangle(Vector3 a, Vector3 b, Vector3 c)
            {
                int first = vertices.Count;
                Add(new[] { a, b, c }, null);
                triangles.AddRange(new[] { first, first + 1, first + 2 });
            }

            private void Add(Vector3[] points, Vector2[] unit)
            {
                var normal = Vector3.Cross(points[1] - points[0], points[2] - points[0]).normalized;
                // Stone coordinates project along the face's main axis.
                float ax = Mathf.Abs(normal.x), ay = Mathf.Abs(normal.y), az = Mathf.Abs(normal.z);
                for (int i = 0; i < points.Length; i++)
                {
                    var p = points[i];
                    vertices.Add(p);
                    normals.Add(normal);
                    uv.Add(unit != null ? unit[i] : ax >= ay && ax >= az ? new Vector2(p.z, p.y) * .5f
                        : ay >= az ? new Vector2(p.x, p.z) * .5f : new Vector2(p.x, p.y) * .5f);
                }
            }

            internal Mesh ToMesh(string name)
            {
                var colors = new Color32[vertices.Count];
                for (int i = 0; i < colors.Length; i++) colors[i] = new Color32(255, 255, 255, 255);
                var mesh = new Mesh { name = name };
                mesh.vertices = vertices.ToArray();
                mesh.normals = normals.ToArray();
                mesh.uv = uv.ToArray();
                mesh.colors32 = colors;
                mesh.triangles = triangles.ToArray();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
