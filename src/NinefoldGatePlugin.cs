/*
 * Builds a copy of the stock stone portal once, when the network scene wakes, and registers it as
 * a hammer piece costing one recoverable stone. The copy is made under a hidden, persistent
 * holder. Its stock frame renderers and solid colliders are stripped, and new geometry, collision,
 * rune lighting and portal sizing are attached while the native teleport component stays.
 * Registration runs from the scene wake and from both object database hooks, and each pass skips
 * work already done. Three IL patches add a pass-through call after the game's Instantiate, so
 * placed, loaded and previewed clones are set up before the game uses them.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace NinefoldGateMod
{
    [BepInPlugin(Guid, "Ninefold Gate", Version)]
    public sealed class NinefoldGatePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id.
        /// </summary>
        public const string Guid = "valdelin.ninefoldgate";
        public const string Version = "0.1.8";
        /// <summary>
        /// Its stable hash is the key under which the prefab is registered and indexed as a portal,
        /// and the name prefix that identifies clones, so changing it changes both.
        /// </summary>
        public const string PrefabName = "valdelin_NinefoldGate";

        internal static ManualLogSource Log;
        internal static ConfigEntry<float> RuneIntensity;
        internal static ConfigEntry<float> EffectScale;

        /// <summary>
        /// Built once per process and reused on later scene wakes; stays null after a failed build,
        /// so the next scene wake retries.
        /// </summary>
        private static GameObject template;
        /// <summary>
        /// Inactive parent kept across scene loads; anything under it is inactive in the hierarchy,
        /// so the template itself never runs.
        /// </summary>
        private static GameObject storage;
        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            RuneIntensity = Config.Bind("Visuals", "RuneIntensity", 1.65f,
                new ConfigDescription("Brightness of the runes on a linked gate.  Set to 0 to turn off the glow.",
                    new AcceptableValueRange<float>(0f, 4f)));
            EffectScale = Config.Bind("Visuals", "PortalEffectScale", 0f,
                new ConfigDescription(
                    "Scale of the active portal.  Leave at 0 for automatic sizing.  The flash when two " +
                    "gates connect has its own fixed size.",
                    new AcceptableValueRange<float>(0f, 8f)));
            harmony = new Harmony(Guid);
            // PatchAll applies every HarmonyPatch class in this assembly, including the nested
            // ones below.
            harmony.PatchAll(typeof(NinefoldGatePlugin).Assembly);
            Logger.LogInfo("Ninefold Gate " + Version + " loaded.");
        }

        // ---------------- Runtime registration ----------------

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class SceneReady
        {
            /// <summary>
            /// Priority.Last runs this after other postfixes on ZNetScene.Awake.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Postfix(ZNetScene __instance)
            {
                try
                {
                    if (template == null) template = CreateTemplate(__instance);
                    if (template == null) return;
                    // The private name table maps stable hashes to prefabs, so it is read by
                    // reflection and written alongside m_prefabs.
                    var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(__instance);
                    int hash = PrefabName.GetStableHashCode();
                    // Re-registering the same template on a later scene wake is allowed, but a
                    // different object under the same hash throws; the catch below logs it and the
                    // recipe is not registered.
                    if (named.TryGetValue(hash, out var old) && old != template)
                        throw new InvalidOperationException("Another prefab already owns the Ninefold Gate hash.");
                    // The Contains check keeps repeated scene wakes from adding duplicates.
                    if (!__instance.m_prefabs.Contains(template)) __instance.m_prefabs.Add(template);
                    named[hash] = template;

                    // If the object database woke first, its RegisterRecipe returned early because
                    // the template was still null; this call covers that order.
                    RegisterRecipe(ObjectDB.instance);
                }
                catch (Exception e) { Log.LogError("Ninefold Gate registration failed: " + e); }
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DbReady
        {
            private static void Postfix(ObjectDB __instance) { RegisterRecipe(__instance); }
        }

        /// <summary>
        /// The database filled by copying gets a fresh hammer table, so the piece is added again.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class DbCopied
        {
            private static void Postfix(ObjectDB __instance) { RegisterRecipe(__instance); }
        }

        [HarmonyPatch(typeof(Game), "PortalPrefabHash", MethodType.Getter)]
        private static class PortalIndex
        {
            /// <summary>
            /// Mutates the list returned by the getter in place and adds the hash at most once.
            /// </summary>
            private static void Postfix(List<int> __result)
            {
                int hash = PrefabName.GetStableHashCode();
                if (__result != null && !__result.Contains(hash)) __result.Add(hash);
            }
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class PlacedGate
        {
            /// <summary>
            /// A parameter count of 3 matches Instantiate&lt;GameObject&gt;(original, position,
            /// rotation).
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                return InsertInitialization(instructions, 3, nameof(InitializePlaced), "Player.PlacePiece");
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
        private static class LoadedGate
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                return InsertInitialization(instructions, 3, nameof(InitializeLoaded), "ZNetScene.CreateObject");
            }
        }

        [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
        private static class PreviewGate
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // A parameter count of 1 matches Instantiate<GameObject>(original).
                return InsertInitialization(instructions, 1, nameof(InitializePreview), "Player.SetupPlacementGhost");
            }
        }

        /// <summary>
        /// A matching call leaves the new GameObject on the stack; the inserted call takes it and
        /// pushes the same object back, so the IL around it is unchanged. As an iterator, the
        /// helper lookup and the count check run only while Harmony enumerates, and a wrong count
        /// throws after the whole body has been yielded.
        /// </summary>
        private static IEnumerable<CodeInstruction> InsertInitialization(
            IEnumerable<CodeInstruction> instructions, int parameterCount, string helper, string target)
        {
            int matches = 0;
            // The helper must be a static non-public method here that takes and returns a
            // GameObject.
            var initializer = typeof(NinefoldGatePlugin).GetMethod(helper,
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                ?? throw new MissingMethodException(typeof(NinefoldGatePlugin).FullName, helper);
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (instruction.opcode != System.Reflection.Emit.OpCodes.Call ||
                    !(instruction.operand is System.Reflection.MethodInfo method) ||
                    method.DeclaringType != typeof(UnityEngine.Object) || method.Name != "Instantiate" ||
                    !method.IsGenericMethod || method.GetGenericArguments()[0] != typeof(GameObject) ||
                    method.GetParameters().Length != parameterCount) continue;

                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, initializer);
                matches++;
            }
            // Zero or several matches throw, so the patch fails instead of setting up no clone or
            // the wrong one.
            if (matches != 1) throw new InvalidOperationException("Expected one Ninefold initialization point in " + target + "; found " + matches);
        }

        private static GameObject InitializePlaced(GameObject instance)
        {
            return InitializeClone(instance, "placed");
        }

        private static GameObject InitializeLoaded(GameObject instance)
        {
            return InitializeClone(instance, "loaded");
        }

        private static GameObject InitializePreview(GameObject instance)
        {
            return InitializeClone(instance, "preview");
        }

        private static GameObject InitializeClone(GameObject instance, string context)
        {
            // Unity names clones with a "(Clone)" suffix, so only clones of this prefab, such as
            // PrefabName + "(Clone)", pass; every other object is returned untouched.
            if (instance == null || !instance.name.StartsWith(PrefabName + "(", StringComparison.Ordinal)) return instance;
            // A preview clone is set up only while the native init-disabling flag is on; otherwise
            // it is logged and returned unchanged.
            if (context == "preview" && !ZNetView.m_forceDisableInit)
            {
                Log.LogError("Ninefold preview initialization was called outside the native network guard.");
                return instance;
            }

            instance.SetActive(true);
            var state = instance.GetComponent<NinefoldModelState>();
            if (state == null)
            {
                Log.LogError("Ninefold clone has no model state: " + context);
                return instance;
            }
            // Context must be set before RestoreVisibility and Report, which are called on the
            // same state.
            state.Context = context;
            state.RestoreVisibility();
            if (context == "placed") state.Report("placement");
            return instance;
        }

        private static void RegisterRecipe(ObjectDB db)
        {
            // Before the template exists this does nothing; the later call from the scene wake
            // completes it.
            if (db == null || template == null) return;
            var hammer = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>();
            var stone = db.GetItemPrefab("Stone")?.GetComponent<ItemDrop>();
            if (hammer == null || stone == null || hammer.m_itemData.m_shared.m_buildPieces == null)
                return;

            // Reassigned on every call, even when the piece is already listed, so it refers to the
            // Stone item of the current database.
            template.GetComponent<Piece>().m_resources = new[]
            {
                new Piece.Requirement { m_resItem = stone, m_amount = 1, m_recover = true }
            };
            var table = hammer.m_itemData.m_shared.m_buildPieces;
            // The name check stops the three callers from adding duplicate entries.
            if (table.m_pieces.Any(x => x != null && x.name == PrefabName)) return;
            table.m_pieces.Add(template);
            Log.LogInfo("Ninefold Gate added to the Hammer.");
        }

        // ---------------- Gate composition ----------------

        private static GameObject CreateTemplate(ZNetScene scene)
        {
            var source = scene.GetPrefab("portal_stone");
            if (source == null) throw new InvalidOperationException("Vanilla portal_stone is unavailable.");
            // The holder is created once and reused by every later build.
            if (storage == null)
            {
                // Clone synchronously, but never leave the permanent template active or unparented.
                storage = new GameObject("NinefoldGate_PrefabStorage");
                storage.SetActive(false);
                Object.DontDestroyOnLoad(storage);
            }

            // The parent is inactive, so the clone's components do not wake while it is built.
            var gate = Object.Instantiate(source, storage.transform, false);
            try
            {
                gate.name = PrefabName;
                // This sets only activeSelf; the clone stays inactive in the hierarchy under the
                // holder, but clones made from it start active.
                gate.SetActive(true);
                var portal = gate.GetComponent<TeleportWorld>();
                var vanillaPiece = gate.GetComponent<Piece>();
                if (portal == null || vanillaPiece == null || gate.GetComponent<ZNetView>() == null)
                    throw new InvalidDataException("portal_stone is missing required gameplay components.");
                vanillaPiece.m_name = "Ninefold Gate";
                vanillaPiece.m_description = "Nine runes bind the stones.  Give two portals the same tag to open the way.";
                vanillaPiece.m_clipGround = true;

                var stone = MaterialFactory.ResolveStone(scene, portal);
                int sourceLayer = portal.m_model != null ? portal.m_model.gameObject.layer : gate.layer;
                // Must run before GateCollision.Install, because HideFrame destroys every
                // non-trigger collider under the gate.
                var hiddenFrame = HideFrame(gate, portal);
                var runeSurfaces = RuneSurface.ReadAll();
                var runeFaces = MeshPayload.Build(gate, stone, runeSurfaces, sourceLayer);

                var state = gate.AddComponent<NinefoldModelState>();
                // If MeshPayload.Build made no such child, Find returns null and .gameObject
                // throws, which the catch below handles.
                state.Visual = gate.transform.Find("NinefoldGateVisual").gameObject;
                state.ModelRenderers = state.Visual.GetComponentsInChildren<MeshRenderer>(true);
                state.HiddenFrame = hiddenFrame;
                state.Solids = GateCollision.Install(gate);
                state.ExpectedSolids = state.Solids.GetComponentsInChildren<Collider>(true).Length;
                // Assumes every model renderer has a MeshFilter with a mesh.
                state.ExpectedVertices = state.ModelRenderers.Sum(r => r.GetComponent<MeshFilter>().sharedMesh.vertexCount);
                if (state.ExpectedSolids == 0 || state.ExpectedVertices == 0)
                    throw new InvalidDataException("Ninefold Gate is missing collision or geometry.");
                var wear = gate.GetComponent<WearNTear>();
                // All three wear states point to the same new visual, so whichever is shown is the
                // new model.
                if (wear != null)
                    wear.m_new = wear.m_worn = wear.m_broken = state.Visual;
                var rune = gate.AddComponent<NinefoldRuneLighting>();
                rune.RuneFaces = runeFaces.ToArray();
                rune.Portal = portal;

                // Keep the native portal and its emission driver; only the model changes.
                PortalGeometry.Adapt(gate, portal);
                state.Report("template");
                Log.LogInfo("Ninefold Gate template ready: allowAllItems=" + portal.m_allowAllItems +
                    "; activationRange=" + portal.m_activationRange +
                    "; rune surfaces=" + runeFaces.Count +
                    "; activeSelf=" + gate.activeSelf + "; activeInHierarchy=" + gate.activeInHierarchy);
                return gate;
            }
            catch
            {
                // Any failure destroys the partial clone and rethrows, so the template stays null
                // and the caller logs the error.
                Object.Destroy(gate);
                throw;
            }
        }

        /// <summary>
        /// Hides the portal's main model and every renderer using the rock shader or a Portal_Metal
        /// material, then drops LOD groups made only of hidden renderers and all solid colliders.
        /// </summary>
        private static MeshRenderer[] HideFrame(GameObject gate, TeleportWorld portal)
        {
            var hidden = new List<MeshRenderer>();
            foreach (var r in gate.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Renderers under the found-target object stay visible.
                if (portal.m_target_found != null && r.transform.IsChildOf(portal.m_target_found.transform)) continue;
                if (r == portal.m_model || r.sharedMaterials.Any(m =>
                        m != null && (m.shader.name == "Custom/StaticRock" || m.name.IndexOf("Portal_Metal", StringComparison.OrdinalIgnoreCase) >= 0)))
                {
                    r.enabled = false;
                    // Both switches are set, so the frame stays off even if something enables the
                    // renderer again.
                    r.forceRenderingOff = true;
                    hidden.Add(r);
                }
            }
            // Throws if nothing matched.
            if (hidden.Count == 0) throw new InvalidDataException("Could not identify the vanilla portal frame.");
            foreach (var lod in gate.GetComponentsInChildren<LODGroup>(true))
            {
                var renderers = lod.GetLODs().SelectMany(x => x.renderers).Where(x => x != null).ToArray();
                // A group with any renderer not hidden, including a non-mesh renderer that casts
                // to null, is kept.
                if (renderers.Length == 0 || !renderers.All(x => hidden.Contains(x as MeshRenderer))) continue;
                lod.enabled = false;
                // DestroyImmediate removes it now, because the template is finished and used in
                // this same frame.
                Object.DestroyImmediate(lod);
            }
            // Trigger colliders are kept; only solid ones go.
            foreach (var col in gate.GetComponentsInChildren<Collider>(true))
                if (!col.isTrigger) Object.DestroyImmediate(col);
            Log.LogInfo("Replaced " + hidden.Count + " vanilla frame renderers; native effect and emission driver retained.");
            return hidden.ToArray();
        }

        internal static Stream Resource(string name)
        {
            // Throws instead of returning null when the name is absent; the caller owns the
            // returned stream.
            return System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
                ?? throw new FileNotFoundException("Embedded resource missing: " + name);
        }
    }
}
