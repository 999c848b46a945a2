/*
 * Load and registration: the settings and patches of Awake, and the template that the scene wake
 * builds and registers, refuses beside another prefab of its hash, and retries after a failed build.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace NinefoldGateMod
{
    /// <summary>
    /// Each test calls Host.Start, and tests that change the static settings or the template put
    /// them back before finishing.
    /// </summary>
    public sealed class RegistrationTests
    {
        [Fact]
        public void LoadBindsClampedSettingsAndAppliesEveryPatch()
        {
            Host.Start();
            Assert.Equal(1.65f, NinefoldGatePlugin.RuneIntensity.DefaultValue);
            Assert.Equal(0f, NinefoldGatePlugin.EffectScale.DefaultValue);
            NinefoldGatePlugin.RuneIntensity.Value = 9f;
            NinefoldGatePlugin.EffectScale.Value = -1f;
            // Setting 9 reads back as 4 and setting -1 reads back as 0, so RuneIntensity is capped
            // at 4 and EffectScale cannot go below 0.
            Assert.Equal(4f, NinefoldGatePlugin.RuneIntensity.Value);
            Assert.Equal(0f, NinefoldGatePlugin.EffectScale.Value);
            // RuneIntensity is static and later tests expect its default of 1.65, so it is
            // restored here. EffectScale needs no reset, because -1 was clamped to 0, which is
            // already its default.
            NinefoldGatePlugin.RuneIntensity.Value = 1.65f;

            var targets = new[]
            {
                AccessTools.Method(typeof(ZNetScene), "Awake"), AccessTools.Method(typeof(ObjectDB), "Awake"),
                AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"), AccessTools.PropertyGetter(typeof(Game), "PortalPrefabHash"),
                AccessTools.Method(typeof(Player), "PlacePiece"), AccessTools.Method(typeof(ZNetScene), "CreateObject"),
                AccessTools.Method(typeof(Player), "SetupPlacementGhost")
            };
            // Each listed game method must carry a patch owned by the plugin's Guid, covering the
            // scene and object-database wakes, the copy, placement, object creation, the ghost and
            // the portal hash getter.
            foreach (var target in targets)
                Assert.Contains(NinefoldGatePlugin.Guid, Harmony.GetPatchInfo(target).Owners);
        }

        [Fact]
        public void SceneWakeRegistersTheBuiltTemplateUnderItsHash()
        {
            // Clearing the template first makes Start's scene wake build it again instead of
            // reusing one left by an earlier test.
            Host.ForgetTemplate();
            Host.Start();
            var gate = Host.GatePiece().gameObject;
            // The named-prefab table is private, so it is read by reflection. The gate must appear
            // there under the stable hash of PrefabName as well as in m_prefabs.
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(ZNetScene.instance);
            Assert.Contains(gate, ZNetScene.instance.m_prefabs);
            Assert.Same(gate, named[NinefoldGatePlugin.PrefabName.GetStableHashCode()]);
            var faces = gate.GetComponent<NinefoldRuneLighting>().RuneFaces;
            Assert.Equal(10, faces.Length);
            Assert.All(faces, face => Assert.True(face.transform.IsChildOf(gate.transform.Find("NinefoldGateVisual"))));
            // Ten distinct shared materials for ten faces means no two faces share a material.
            Assert.Equal(10, faces.Select(face => face.sharedMaterial).Distinct().Count());
            Assert.True(Host.Logged(LogLevel.Info, "Ninefold Gate [template]"));
            // In BepInEx, LogLevel values get smaller as severity rises (Fatal 1, Error 2, Warning
            // 4), so this rejects any warning, error or fatal entry.
            Assert.DoesNotContain(Host.Log, x => x.Level <= LogLevel.Warning);
        }

        [Fact]
        public void AnotherPrefabUnderTheHashIsRefused()
        {
            Host.Start();
            var prefabs = StandInGame.BuildPrefabs();
            // A plain object carrying the gate's name joins the list before the wake, so it
            // already holds the hash when registration runs.
            prefabs.Add(new GameObject(NinefoldGatePlugin.PrefabName));
            var scene = StandInGame.WakeScene(prefabs);
            Assert.True(Host.Logged(LogLevel.Error, "Another prefab already owns the Ninefold Gate hash."));
            // Exactly one prefab with that name remains, so no second one was registered beside
            // the existing holder.
            Assert.Single(scene.m_prefabs, x => x.name == NinefoldGatePlugin.PrefabName);
        }

        [Fact]
        public void FailedBuildLeavesNoTemplateAndTheNextWakeRetries()
        {
            Host.Start();
            // Start runs first so the host is up. Forgetting the template afterwards forces the
            // wake below to build it again.
            Host.ForgetTemplate();
            var prefabs = StandInGame.BuildPrefabs();
            // Destroying every mesh-renderer object in the first prefab leaves the build nothing
            // to identify the frame by.
            foreach (var renderer in prefabs[0].GetComponentsInChildren<MeshRenderer>(true)) Object.DestroyImmediate(renderer.gameObject);
            var scene = StandInGame.WakeScene(prefabs);
            Assert.True(Host.Logged(LogLevel.Error, "Could not identify the vanilla portal frame."));
            Assert.Null(scene.GetPrefab(NinefoldGatePlugin.PrefabName));

            // A fresh Start now registers the gate, which shows the failed build left nothing
            // behind that blocks a retry.
            Host.Start();
            Assert.NotNull(ZNetScene.instance.GetPrefab(NinefoldGatePlugin.PrefabName));
        }
    }
}
