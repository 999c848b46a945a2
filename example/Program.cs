/*
 * The start: does the mod loader's part and the game's part with the stand-ins. It loads the built
 * plug-in, adds its BepInPlugin type to a GameObject so that Awake binds the settings and applies
 * the patches, starts the stand-in game, places two gates with one tag, makes one as a world load
 * and one as a preview, steps frames until they link, and prints what it measured.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace NinefoldGateMod
{
    internal static class Program
    {
        private static void Main()
        {
            var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "NinefoldGate.dll"));
            var type = plugin.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            new GameObject("BepInEx_Manager").AddComponent(type);
            StandInGame.Start();

            var piece = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces
                .First(x => x.name == "valdelin_NinefoldGate").GetComponent<Piece>();
            var placed = Player.m_localPlayer.PlacePiece(piece, Vector3.zero, Quaternion.identity);
            var loaded = ZNetScene.instance.CreateObject(piece.name.GetStableHashCode(), new Vector3(40f, 0f, 0f), Quaternion.Euler(0f, 90f, 0f));
            Player.m_localPlayer.SetupPlacementGhost(piece);
            var portal = placed.GetComponent<TeleportWorld>();
            portal.m_tag = loaded.GetComponent<TeleportWorld>().m_tag = "home";

            int frames = 0;
            while (portal.m_target == null && frames < 100) { MonoBehaviour.StepFrame(); frames++; }
            for (int i = 0; i < 30; i++) MonoBehaviour.StepFrame();
            Console.WriteLine("Linked after " + frames + " frames: " + (portal.m_target != null));

            var block = new MaterialPropertyBlock();
            placed.GetComponent<NinefoldRuneLighting>().RuneFaces[0].GetPropertyBlock(block);
            Console.WriteLine("Rune emission on the linked gate: " + block.GetColor("_EmissionColor"));

            var vanilla = ZNetScene.instance.GetPrefab("portal_stone").GetComponent<TeleportWorld>().m_target_found.GetComponentInChildren<ParticleSystem>(true);
            var effect = portal.m_target_found.GetComponentInChildren<ParticleSystem>(true);
            var particles = new ParticleSystem.Particle[effect.particleCount];
            effect.GetParticles(particles);
            var sizes = new ParticleSystem.Particle[vanilla.particleCount];
            vanilla.GetParticles(sizes);
            int kept = particles.Count(p => p.startSize >= sizes[0].startSize);
            Console.WriteLine("Effect particles kept=" + kept + " shrunk=" + (particles.Length - kept) + " ended=" + (vanilla.particleCount - particles.Length));

            foreach (var flash in UnityEngine.Object.FindObjectsOfType<NinefoldEffectEnvelope>().Where(x => x.SpawnShift != Vector3.zero))
                Console.WriteLine("Connection flash " + flash.name + " at " + flash.transform.position);
            var archCenter = new Vector3(0f, 4.34f, .055f);
            Console.WriteLine("Arch centres: " + placed.transform.TransformPoint(archCenter) + " and " + loaded.transform.TransformPoint(archCenter));
        }
    }
}
