/*
 * Fits the native portal to the new arch: moves the portal effect to the arch centre, sizes it by
 * the PortalEffectScale setting or, at 0, by the arch's opening against the effect's own spread,
 * and keeps its particles inside the ring. The gate gets its own copies of the connection flash,
 * lifted to the arch centre at their fixed size.
 */
using System.Linq;
using UnityEngine;

namespace NinefoldGateMod
{
    internal static class PortalGeometry
    {
        /// <summary>
        /// The centre of GateShape's arch, in gate-local units.
        /// </summary>
        internal static readonly Vector3 ArchCenter = new Vector3(0f, 4.34f, .055f);
        /// <summary>
        /// The arch stones lie on radius 4.05 and are 1.36 wide along it, so the opening is their
        /// inner edge.
        /// </summary>
        internal const float InnerRadius = 4.05f - 1.36f / 2f;

        internal static void Adapt(GameObject gate, TeleportWorld portal)
        {
            var center = gate.transform.TransformPoint(ArchCenter);
            var effect = portal.m_target_found;
            if (effect != null)
            {
                var spot = effect.transform;
                spot.position = center;
                float scale = NinefoldGatePlugin.EffectScale.Value;
                if (scale <= 0f)
                {
                    float spread = Spread(effect);
                    scale = spread > 0f ? InnerRadius / spread : 1f;
                }
                spot.localScale *= scale;
                var envelope = effect.AddComponent<NinefoldEffectEnvelope>();
                envelope.CenterLocal = spot.InverseTransformPoint(center);
                envelope.Radius = InnerRadius;
                NinefoldGatePlugin.Log.LogInfo("Portal effect centred at " + ArchCenter + ", scale=" + scale.ToString("F2") +
                    ", ring radius=" + InnerRadius.ToString("F2"));
            }

            // Copies are made from the gate's own list, which Instantiate copied by value, so
            // portal_stone's list keeps the original flash.
            foreach (var data in portal.m_connected.m_effectPrefabs.Where(x => x.m_prefab != null))
            {
                var flash = Object.Instantiate(data.m_prefab, gate.transform.parent, false);
                flash.name = "Ninefold_" + data.m_prefab.name;
                var envelope = flash.AddComponent<NinefoldEffectEnvelope>();
                envelope.SpawnShift = ArchCenter;
                envelope.Radius = InnerRadius;
                data.m_prefab = flash;
            }
        }

        /// <summary>
        /// How far the effect's particles reach from its origin, their half size included, in world units.
        /// </summary>
        private static float Spread(GameObject effect)
        {
            float spread = 0f;
            var origin = effect.transform.position;
            foreach (var system in effect.GetComponentsInChildren<ParticleSystem>(true))
            {
                var particles = new ParticleSystem.Particle[system.particleCount];
                int count = system.GetParticles(particles);
                var main = system.main;
                float scale = PortalEffects.MaxAxis(system.transform.lossyScale);
                var space = main.simulationSpace == ParticleSystemSimulationSpace.Local ? system.transform :
                    main.simulationSpace == ParticleSystemSimulationSpace.Custom ? main.customSimulationSpace : null;
                for (int i = 0; i < count; i++)
                {
                    var position = space != null ? space.TransformPoint(particles[i].position) : particles[i].position;
                    float half = .5f * scale * (main.startSize3D ? PortalEffects.MaxAxis(particles[i].GetCurrentSize3D(system)) : particles[i].GetCurrentSize(system));
                    spread = Mathf.Max(spread, Vector3.Distance(position, origin) + half);
                }
            }
            return spread;
        }
    }
}
