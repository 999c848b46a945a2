/*
 * The hammer recipe, the portal index, the set-up of placed, loaded and previewed clones, and the
 * model report.
 */
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace NinefoldGateMod
{
    public sealed class GatePieceTests
    {
        /// <summary>
        /// Single in Host.GatePiece fails if the hammer lists the gate twice, and the requirement
        /// must be the Stone prefab of ObjectDB.instance itself, with amount 1, recoverable.
        /// </summary>
        [Fact]
        public void HammerListsTheGateOnceForOneRecoverableStoneOfTheCurrentDatabase()
        {
            Host.Start();
            var db = ObjectDB.instance;
            var copied = new GameObject("_Copied").AddComponent<ObjectDB>();
            copied.m_items = StandInGame.BuildItems(ZNetScene.instance.GetPrefab("portal_stone"));
            // Copying from the same database a second time must not add the gate again, or the
            // Single lookups below fail.
            db.CopyOtherDB(copied);
            db.CopyOtherDB(copied);
            var requirement = Assert.Single(Host.GatePiece().m_resources);
            Assert.Same(db.GetItemPrefab("Stone").GetComponent<ItemDrop>(), requirement.m_resItem);
            Assert.Equal(1, requirement.m_amount);
            Assert.True(requirement.m_recover);
        }

        [Fact]
        public void PortalIndexHoldsTheGateOnceSoTwoGatesWithOneTagLink()
        {
            Host.Start();
            // With a value argument, Assert.Single passes only if exactly one entry of
            // PortalPrefabHash equals the gate's stable hash.
            Assert.Single(Game.PortalPrefabHash, NinefoldGatePlugin.PrefabName.GetStableHashCode());
            // LinkedPair sets one tag on two placed gates and steps at most five frames, so the
            // first must target the second by then.
            var (first, second) = Host.LinkedPair();
            Assert.Same(second.GetComponent<TeleportWorld>(), first.GetComponent<TeleportWorld>().m_target);
        }

        [Fact]
        public void ClonesGetTheirContextAndOtherObjectsPassUntouched()
        {
            Host.Start();
            var piece = Host.GatePiece();
            // Placing, creating from the prefab hash and the placement ghost are three separate
            // paths, and each must leave its own context on NinefoldModelState.
            var placed = Player.m_localPlayer.PlacePiece(piece, Vector3.zero, Quaternion.identity);
            var loaded = ZNetScene.instance.CreateObject(piece.name.GetStableHashCode(), Vector3.one, Quaternion.identity);
            var preview = Player.m_localPlayer.SetupPlacementGhost(piece);
            Assert.Equal("placed", placed.GetComponent<NinefoldModelState>().Context);
            Assert.Equal("loaded", loaded.GetComponent<NinefoldModelState>().Context);
            Assert.Equal("preview", preview.GetComponent<NinefoldModelState>().Context);
            Assert.True(preview.transform.Find("NinefoldGateVisual").gameObject.activeSelf);

            // A vanilla portal placed the same way keeps its model renderer enabled, and no error
            // is logged.
            var vanilla = Player.m_localPlayer.PlacePiece(ZNetScene.instance.GetPrefab("portal_stone").GetComponent<Piece>(), Vector3.zero, Quaternion.identity);
            Assert.True(vanilla.GetComponent<TeleportWorld>().m_model.enabled);
            Assert.DoesNotContain(Host.Log, x => x.Level == LogLevel.Error);

            // A bare Instantiate followed by the private InitializePreview, called through
            // reflection, must log the network-guard error and keep the context "instance".
            var outside = Object.Instantiate(piece.gameObject);
            AccessTools.Method(typeof(NinefoldGatePlugin), "InitializePreview").Invoke(null, new object[] { outside });
            Assert.True(Host.Logged(LogLevel.Error, "outside the native network guard"));
            Assert.Equal("instance", outside.GetComponent<NinefoldModelState>().Context);
        }

        [Fact]
        public void ModelReportIsValidOnAPlacedGateAndWarnsWhenARendererIsGone()
        {
            Host.Start();
            var placed = Player.m_localPlayer.PlacePiece(Host.GatePiece(), Vector3.zero, Quaternion.identity);
            // Placing a gate logs an Info report tagged placed/placement; once the first model
            // renderer is destroyed, Report("check") must log a warning.
            Assert.True(Host.Logged(LogLevel.Info, "Ninefold Gate [placed/placement]"));
            var state = placed.GetComponent<NinefoldModelState>();
            Object.DestroyImmediate(state.ModelRenderers[0]);
            state.Report("check");
            Assert.True(Host.Logged(LogLevel.Warning, "Ninefold Gate [placed/check]"));
        }
    }
}
