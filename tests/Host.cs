/*
 * Joins the plug-in as the example does: the loader's part once per process, a fresh start of the
 * stand-in game per test, and the log lines that the plug-in wrote since.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NinefoldGateMod
{
    internal static class Host
    {
        internal static readonly List<(LogLevel Level, string Text)> Log = new List<(LogLevel, string)>();
        private static NinefoldGatePlugin plugin;

        internal static void Start()
        {
            if (plugin == null)
            {
                ManualLogSource.Logged += (level, text) => Log.Add((level, text));
                plugin = new GameObject("BepInEx_Manager").AddComponent<NinefoldGatePlugin>();
            }
            Log.Clear();
            StandInGame.Start();
        }

        internal static bool Logged(LogLevel level, string part) => Log.Any(x => x.Level == level && x.Text.Contains(part));

        /// <summary>Drops the built template, so the next scene wake builds it again.</summary>
        internal static void ForgetTemplate() => AccessTools.Field(typeof(NinefoldGatePlugin), "template").SetValue(null, null);

        internal static Piece GatePiece() => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>()
            .m_itemData.m_shared.m_buildPieces.m_pieces.Single(x => x.name == NinefoldGatePlugin.PrefabName).GetComponent<Piece>();

        /// <summary>Two placed gates with one tag, stepped until they link.</summary>
        internal static (GameObject, GameObject) LinkedPair()
        {
            var first = Player.m_localPlayer.PlacePiece(GatePiece(), Vector3.zero, Quaternion.identity);
            var second = Player.m_localPlayer.PlacePiece(GatePiece(), new Vector3(50f, 0f, 0f), Quaternion.Euler(0f, 90f, 0f));
            first.GetComponent<TeleportWorld>().m_tag = second.GetComponent<TeleportWorld>().m_tag = "pair";
            for (int i = 0; i < 5 && first.GetComponent<TeleportWorld>().m_target == null; i++) MonoBehaviour.StepFrame();
            return (first, second);
        }
    }
}
