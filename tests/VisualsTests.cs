/*
 * The visuals on a linked gate: the rune glow, the fitted portal effect and connection flash, and
 * the baked stone surfaces with and without a graphics device.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace NinefoldGateMod
{
    public sealed class VisualsTests
    {
        /// <summary>
        /// Reads the emission colour from the first rune face's renderer property block, where the
        /// glow is written, rather than from its shared material.
        /// </summary>
        private static Color Emission(GameObject gate)
        {
            var block = new MaterialPropertyBlock();
            gate.GetComponent<NinefoldRuneLighting>().RuneFaces[0].GetPropertyBlock(block);
            return block.GetColor("_EmissionColor");
        }

        [Fact]
        public void RunesGlowWithTheBlendTimesRuneIntensity()
        {
            Host.Start();
            // A gate placed on its own, 90 units away, stays unlinked and serves as the dark
            // control.
            var lone = Player.m_localPlayer.PlacePiece(Host.GatePiece(), new Vector3(0f, 0f, 90f), Quaternion.identity);
            var (first, _) = Host.LinkedPair();
            // Thirty frames let the glow blend settle at full strength before anything is read.
            for (int i = 0; i < 30; i++) MonoBehaviour.StepFrame();
            Assert.Equal(new Color(0f, 0f, 0f, 0f), Emission(lone));
            // At full blend, the emission equals the base rune colour times the default intensity
            // of 1.65.
            Assert.Equal(new Color(1f, .135f, .018f, 1f) * 1.65f, Emission(first));
            NinefoldGatePlugin.RuneIntensity.Value = 2f;
            MonoBehaviour.StepFrame();
            // The property block already holds the value from the stepped frame, so the setting is
            // restored to its default before the assertion, keeping later tests unaffected.
            NinefoldGatePlugin.RuneIntensity.Value = 1.65f;
            // The change shows within one frame: every channel of the base colour is doubled, so
            // .135 becomes .27 and alpha becomes 2.
            Assert.Equal(new Color(2f, .27f, .036f, 2f), Emission(first));
        }

        [Fact]
        public void EffectIsSizedBySettingOrAutomaticallyAndTheFlashIsTheGatesOwn()
        {
            // Unit scale is the reference: the found effect is expected at twice this size and the
            // flash at exactly this size.
            var found = new Vector3(1f, 1f, 1f);
            try
            {
                NinefoldGatePlugin.EffectScale.Value = 2f;
                // The effect scale is applied when the template is built, so the template has to
                // be rebuilt before the new setting shows.
                Host.ForgetTemplate();
                Host.Start();
                var portal = Host.GatePiece().GetComponent<TeleportWorld>();
                Assert.Equal(found * 2f, portal.m_target_found.transform.localScale);
                var flash = portal.m_connected.m_effectPrefabs[0].m_prefab;
                Assert.Equal("Ninefold_fx_portal_connected", flash.name);
                // The gate's flash is its own renamed copy left at unit scale, while portal_stone
                // still points to fx_portal_connected, so the vanilla prefab is left untouched.
                Assert.Equal(found, flash.transform.localScale);
                Assert.Equal("fx_portal_connected", ZNetScene.instance.GetPrefab("portal_stone")
                    .GetComponent<TeleportWorld>().m_connected.m_effectPrefabs[0].m_prefab.name);
            }
            finally { NinefoldGatePlugin.EffectScale.Value = 0f; }
            Host.ForgetTemplate();
            Host.Start();
            // With EffectScale at 0, the size is worked out automatically, and it must land
            // between 1.5 and 2.5.
            float scale = Host.GatePiece().GetComponent<TeleportWorld>().m_target_found.transform.localScale.x;
            Assert.InRange(scale, 1.5f, 2.5f);
        }

        [Fact]
        public void EnvelopeKeepsShrinksOrEndsParticlesAndTheFlashRisesToTheArchCentre()
        {
            Host.Start();
            // The snapshot taken before linking means only envelopes spawned by the link are
            // examined; among those, the ones with a non-zero SpawnShift are the flashes.
            var before = Object.FindObjectsOfType<NinefoldEffectEnvelope>();
            var (first, second) = Host.LinkedPair();
            var flashes = Object.FindObjectsOfType<NinefoldEffectEnvelope>().Except(before).Where(x => x.SpawnShift != Vector3.zero).ToList();
            // Each gate gets a flash within one centimetre of its arch centre, measured in world
            // space.
            Assert.Contains(flashes, x => (x.transform.position - first.transform.TransformPoint(PortalGeometry.ArchCenter)).magnitude < .01f);
            Assert.Contains(flashes, x => (x.transform.position - second.transform.TransformPoint(PortalGeometry.ArchCenter)).magnitude < .01f);

            var effect = first.GetComponent<TeleportWorld>().m_target_found.GetComponent<ParticleSystem>();
            float scale = effect.transform.lossyScale.x;
            // The test particles sit at the centre, 5 cm inside InnerRadius, and 1 unit beyond it.
            // Dividing by the lossy scale turns these world distances into the effect's local
            // units.
            var particles = new[] { 0f, PortalGeometry.InnerRadius - .05f, PortalGeometry.InnerRadius + 1f }
                .Select(d => new ParticleSystem.Particle { position = new Vector3(d / scale, 0f, 0f), startSize = .25f, remainingLifetime = 5f }).ToArray();
            effect.SetParticles(particles, 3);
            MonoBehaviour.StepFrame();
            var left = new ParticleSystem.Particle[3];
            // One frame later the particle outside is gone, the centre one keeps its .25 size, and
            // the one near the edge shrinks but survives.
            Assert.Equal(2, effect.GetParticles(left));
            Assert.Equal(.25f, left[0].startSize);
            Assert.InRange(left[1].startSize, .001f, .2f);
        }

        [Fact]
        public void DamagedDonorIsRepairedAndEachRuneSurfaceIsBaked()
        {
            Host.Start();
            Host.ForgetTemplate();
            var prefabs = StandInGame.BuildPrefabs();
            // This is the material of the first mesh renderer under the second prefab, the surface
            // the rune faces are baked from.
            var donor = prefabs[1].GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
            var texture = new Texture2D(16, 16);
            var pixels = Enumerable.Repeat(Color.gray, 256).ToArray();
            // The two black texels in an otherwise grey 16×16 texture must be reported as exactly
            // two repaired texels.
            pixels[17] = pixels[90] = Color.black;
            texture.SetPixels(pixels);
            texture.Apply();
            donor.SetTexture("_MainTex", texture);
            StandInGame.WakeScene(prefabs);
            // Single also requires that exactly one repair line appears in the log.
            var repaired = Host.Log.Select(x => Regex.Match(x.Text, "repaired texels=(\\d+)")).Single(m => m.Success);
            Assert.Equal("2", repaired.Groups[1].Value);
            foreach (var face in ZNetScene.instance.GetPrefab(NinefoldGatePlugin.PrefabName).GetComponent<NinefoldRuneLighting>().RuneFaces)
            {
                // Every face gets baked textures whose names end in _stone_char and _ember, and
                // has emission enabled.
                Assert.EndsWith("_stone_char", face.sharedMaterial.GetTexture("_MainTex").name);
                Assert.EndsWith("_ember", face.sharedMaterial.GetTexture("_EmissiveTex").name);
                Assert.Contains("_EMISSION", face.sharedMaterial.shaderKeywords);
            }
        }

        [Fact]
        public void WithoutAGraphicsDeviceTheFacesArePlainStoneClones()
        {
            // With a null graphics device type, the build skips baking.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            try
            {
                Host.ForgetTemplate();
                Host.Start();
                foreach (var face in Host.GatePiece().GetComponent<NinefoldRuneLighting>().RuneFaces)
                {
                    // The faces keep the plain stonewall_d texture and carry no emission keyword.
                    Assert.Equal("stonewall_d", face.sharedMaterial.GetTexture("_MainTex").name);
                    Assert.DoesNotContain("_EMISSION", face.sharedMaterial.shaderKeywords);
                }
            }
            finally { SystemInfo.graphicsDeviceType = GraphicsDeviceType.Direct3D11; }
            // Dropping the plain template stops the next test from reusing it.
            Host.ForgetTemplate();
        }
    }
}
