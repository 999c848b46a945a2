/*
 * Keeps portal particles inside a sphere of Radius around CenterLocal. On wake it can shift the
 * object by a rotated offset and measures how far each particle system's particles reach. Each
 * late update it shrinks or ends particles that would pass the limit. SpawnShift is read only in
 * Awake, so it must be set before the component wakes. The early execution order runs it before
 * scripts with the default order.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace NinefoldGateMod
{
    [DefaultExecutionOrder(-500)]
    public sealed class NinefoldEffectEnvelope : MonoBehaviour
    {
        public Vector3 CenterLocal;
        public Vector3 SpawnShift;
        public float Radius;
        private ParticleSystem[] systems;
        private float[] reach;
        /// <summary>
        /// Static, so the first-burst log is written once per process across all instances.
        /// </summary>
        private static bool reportedBurst;
        private ParticleSystem.Particle[] buffer;

        private void Awake()
        {
            // The offset is rotated into the object's orientation and applied once.
            if (SpawnShift != Vector3.zero)
                transform.position += transform.rotation * SpawnShift;
            // With no graphics device the component disables itself, and LateUpdate then never
            // runs on the null arrays.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            { enabled = false; return; }
            if (SpawnShift != Vector3.zero && !reportedBurst)
            {
                reportedBurst = true;
                NinefoldGatePlugin.Log.LogInfo("First connection burst " + name +
                    ", center in world=" + transform.TransformPoint(CenterLocal) +
                    ", radius limit=" + Radius);
            }
            systems = GetComponentsInChildren<ParticleSystem>(true);
            reach = new float[systems.Length];
            for (int i = 0; i < systems.Length; i++)
            {
                var r = systems[i].GetComponent<ParticleSystemRenderer>();
                // Systems with no renderer or with the None mode keep a reach of 0 and are skipped
                // in LateUpdate.
                if (r == null || r.renderMode == ParticleSystemRenderMode.None) continue;
                // Billboard-style particles use 0.5, stretched ones use the length scale, and mesh
                // particles use the largest extent plus the center offset; for example, extents
                // (0.2, 0.5, 0.1) centered at the origin give 0.5.
                float radius = .5f;
                if (r.renderMode == ParticleSystemRenderMode.Stretch)
                    radius = Mathf.Abs(r.lengthScale);
                else if (r.renderMode == ParticleSystemRenderMode.Mesh && r.mesh != null)
                {
                    var b = r.mesh.bounds;
                    radius = PortalEffects.MaxAxis(b.extents) + b.center.magnitude;
                }
                // Built-in sizes are in emitter scale; Unity's world AABB includes this.
                reach[i] = (radius + r.pivot.magnitude) * PortalEffects.MaxAxis(systems[i].transform.lossyScale);
            }
        }

        private void LateUpdate()
        {
            var center = transform.TransformPoint(CenterLocal);
            for (int s = 0; s < systems.Length; s++)
            {
                var sys = systems[s]; if (reach[s] <= 0f || sys == null) continue;
                int count = sys.particleCount; if (count == 0) continue;
                var main = sys.main;
                // Local space uses the system's transform, Custom uses its custom transform, and
                // World uses the identity matrix.
                Transform space = main.simulationSpace == ParticleSystemSimulationSpace.Local ? sys.transform :
                    main.simulationSpace == ParticleSystemSimulationSpace.Custom ? main.customSimulationSpace : null;
                var local = space != null ? space.localToWorldMatrix : Matrix4x4.identity;
                // The buffer grows to the next power of two, so 300 particles get 512 slots, and
                // is reused across systems and frames.
                if (buffer == null || buffer.Length < count) buffer = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(count)];
                int read = sys.GetParticles(buffer); bool changed = false;
                bool threeD = main.startSize3D;
                for (int i = 0; i < read; i++)
                {
                    ref var p = ref buffer[i];
                    float distance = (local.MultiplyPoint3x4(p.position) - center).magnitude;
                    float halfSize = threeD ? PortalEffects.MaxAxis(p.GetCurrentSize3D(sys)) : p.GetCurrentSize(sys);
                    float factor = PortalFit.SizeFactor(Radius, distance, reach[s] * halfSize);
                    // A factor of 1 or more leaves the particle as it is; a factor of 0.001 or
                    // less ends it with a negative lifetime; anything between scales its start
                    // size.
                    if (factor >= 1f) continue;
                    if (factor <= .001f) p.remainingLifetime = -1f;
                    else if (threeD) p.startSize3D *= factor; else p.startSize *= factor;
                    changed = true;
                }
                // Particles are written back only when one changed, using the count actually read.
                if (changed) sys.SetParticles(buffer, read);
            }
        }
    }
}
