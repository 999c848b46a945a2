/*
 * Plain stand-in for the game content that the real game loads from its assets, built in code
 * with blank placeholder art: portal_stone with its frame, colliders, portal effect and connection
 * flash; stonewall_2 with its stonewall material; the Hammer with its build table and the Stone.
 * Start builds it, wakes the network scene and the object database with it, and adds a camera and
 * the local player, as the game's start does.
 */
using System.Collections.Generic;
using UnityEngine;

public static class StandInGame
{
    /// <summary>Inactive root that holds the prefabs, so they never run themselves.</summary>
    private static GameObject assets;

    public static void Start()
    {
        var prefabs = BuildPrefabs();
        WakeScene(prefabs);
        WakeDatabase(BuildItems(prefabs[0]));
        if (Camera.main == null) new GameObject("Main Camera").AddComponent<Camera>();
        if (Player.m_localPlayer == null) new GameObject("Player").AddComponent<Player>();
    }

    /// <summary>portal_stone first, then stonewall_2.</summary>
    public static List<GameObject> BuildPrefabs()
    {
        return new List<GameObject> { BuildPortal(), BuildStoneWall() };
    }

    public static List<GameObject> BuildItems(GameObject portal)
    {
        var hammer = Asset("Hammer").AddComponent<ItemDrop>();
        hammer.m_itemData.m_shared.m_name = "Hammer";
        hammer.m_itemData.m_shared.m_buildPieces = new PieceTable { m_pieces = { portal } };
        var stone = Asset("Stone").AddComponent<ItemDrop>();
        stone.m_itemData.m_shared.m_name = "Stone";
        return new List<GameObject> { hammer.gameObject, stone.gameObject };
    }

    public static ZNetScene WakeScene(List<GameObject> prefabs)
    {
        var holder = new GameObject("_NetScene");
        holder.SetActive(false);
        var scene = holder.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(prefabs);
        holder.SetActive(true);
        return scene;
    }

    public static ObjectDB WakeDatabase(List<GameObject> items)
    {
        var holder = new GameObject("_ObjectDB");
        holder.SetActive(false);
        var db = holder.AddComponent<ObjectDB>();
        db.m_items.AddRange(items);
        holder.SetActive(true);
        return db;
    }

    private static GameObject Asset(string name)
    {
        if (assets == null)
        {
            assets = new GameObject("_Assets");
            assets.SetActive(false);
        }
        var prefab = new GameObject(name);
        prefab.transform.SetParent(assets.transform, false);
        return prefab;
    }

    private static GameObject Part(GameObject parent, string name)
    {
        var part = new GameObject(name) { layer = parent.layer };
        part.transform.SetParent(parent.transform, false);
        return part;
    }

    /// <summary>A blank placeholder mesh: one flat square.</summary>
    private static MeshRenderer Model(GameObject part, Material material)
    {
        var mesh = new Mesh { name = part.name };
        mesh.vertices = new[] { new Vector3(-1, 0, 0), new Vector3(-1, 2, 0), new Vector3(1, 2, 0), new Vector3(1, 0, 0) };
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        mesh.RecalculateBounds();
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = part.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    private static Texture2D Blank(string name, Color color)
    {
        var texture = new Texture2D(16, 16) { name = name };
        var pixels = new Color[16 * 16];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
        texture.SetPixels(pixels);
        texture.Apply(true, true);
        return texture;
    }

    private static ParticleSystem Particles(GameObject part, int count, float spread, float size)
    {
        var system = part.AddComponent<ParticleSystem>();
        part.AddComponent<ParticleSystemRenderer>();
        var particles = new ParticleSystem.Particle[count];
        for (int i = 0; i < count; i++)
        {
            // Rings from the centre out to the spread, so the last ring lies on the edge.
            float radius = spread * (1 + i / 8) / ((count + 7) / 8), angle = i * 45f * Mathf.Deg2Rad;
            particles[i].position = new Vector3(radius * Mathf.Cos(angle), radius * Mathf.Sin(angle), 0f);
            particles[i].startSize = size;
            particles[i].startSize3D = new Vector3(size, size, size);
            particles[i].startLifetime = particles[i].remainingLifetime = 5f;
        }
        system.SetParticles(particles, count);
        return system;
    }

    private static GameObject BuildPortal()
    {
        var portal = Asset("portal_stone");
        portal.layer = LayerMask.NameToLayer("piece");
        portal.AddComponent<ZNetView>();
        portal.AddComponent<Piece>().m_name = "Stone portal";
        var teleport = portal.AddComponent<TeleportWorld>();
        portal.AddComponent<WearNTear>();
        var rock = new Material(new Shader("Custom/StaticRock", "_MainTex", "_Color")) { name = "portal_stone_rock" };
        var metal = new Material(new Shader("Custom/Piece", "_MainTex", "_Color")) { name = "Portal_Metal" };
        teleport.m_model = Model(Part(portal, "model"), rock);
        var trim = Model(Part(portal, "Portal_Metal"), metal);
        var lod = portal.AddComponent<LODGroup>();
        lod.SetLODs(new[] { new LOD(.1f, new Renderer[] { teleport.m_model, trim }) });
        Part(portal, "frame_collider").AddComponent<BoxCollider>().size = new Vector3(4, 4, 1);
        var trigger = Part(portal, "teleport_area").AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = new Vector3(2, 3, 1);

        var found = Part(portal, "target_found");
        found.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        Particles(found, 40, 1.5f, .25f);
        found.SetActive(false);
        teleport.m_target_found = found;

        var flash = Asset("fx_portal_connected");
        Particles(flash, 16, 1f, .4f);
        teleport.m_connected.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = flash } };
        return portal;
    }

    private static GameObject BuildStoneWall()
    {
        var wall = Asset("stonewall_2");
        var shader = new Shader("Custom/Piece", "_MainTex", "_BumpMap", "_Color", "_EmissionColor", "_EmissiveTex");
        var material = new Material(shader) { name = "stonewall" };
        material.SetTexture("_MainTex", Blank("stonewall_d", new Color(.5f, .5f, .5f, 1f)));
        material.SetTexture("_BumpMap", Blank("stonewall_n", new Color(.5f, .5f, 1f, 1f)));
        material.SetColor("_Color", Color.white);
        Model(Part(wall, "wall"), material);
        return wall;
    }
}
