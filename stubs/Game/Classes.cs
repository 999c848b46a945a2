/*
 * Plain stand-in for the game's own classes, which can't be had here: the network scene and its
 * prefab table, the object database, the player's placement calls, portals and their linking,
 * pieces, items, wear states and the stable string hash. Methods that the plug-in patches are kept
 * out of inlining, and each patched method calls the engine's Instantiate exactly once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the string's characters: the same string always gives the same hash.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;

    /// <summary>The prefab name of an object: its name without Unity's clone suffix.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        int split = gameObject.name.IndexOf('(');
        return split < 0 ? gameObject.name : gameObject.name.Substring(0, split);
    }
}

public sealed class ZNetView : MonoBehaviour
{
    /// <summary>Set while a placement ghost is made, so the ghost does not join the network.</summary>
    public static bool m_forceDisableInit;
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;

    /// <summary>Makes a saved object again, as a world load does, from its prefab hash and place.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(int prefabHash, Vector3 position, Quaternion rotation)
    {
        var prefab = GetPrefab(prefabHash);
        if (prefab == null) return null;
        return Object.Instantiate<GameObject>(prefab, position, rotation);
    }
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        instance = this;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(x => x != null && x.name == name);
}

public sealed class Game : MonoBehaviour
{
    /// <summary>The prefabs that the game treats as portals; a new list on every read.</summary>
    public static List<int> PortalPrefabHash
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return new List<int> { "portal_stone".GetStableHashCode() }; }
    }
}

public sealed class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private GameObject m_placementMarkerInstance;
    private GameObject m_placementGhost;

    private void Awake() { m_localPlayer = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject PlacePiece(Piece piece, Vector3 position, Quaternion rotation)
    {
        return Object.Instantiate<GameObject>(piece.gameObject, position, rotation);
    }

    /// <summary>Replaces the placement ghost and puts the placement marker where it stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SetupPlacementGhost(Piece piece)
    {
        if (m_placementGhost != null) Object.Destroy(m_placementGhost);
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Object.Instantiate<GameObject>(piece.gameObject);
        ZNetView.m_forceDisableInit = false;
        if (m_placementMarkerInstance == null) m_placementMarkerInstance = new GameObject("PlaceMarker");
        m_placementMarkerInstance.transform.position = m_placementGhost.transform.position;
        return m_placementGhost;
    }
}

[Serializable]
public sealed class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 position, Quaternion rotation)
    {
        return m_effectPrefabs.Where(x => x.m_enabled && x.m_prefab != null)
            .Select(x => Object.Instantiate<GameObject>(x.m_prefab, position, rotation)).ToArray();
    }

    [Serializable]
    public sealed class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}

public sealed class TeleportWorld : MonoBehaviour
{
    private static readonly List<TeleportWorld> portals = new List<TeleportWorld>();
    public MeshRenderer m_model;
    public GameObject m_target_found;
    public EffectList m_connected = new EffectList();
    public bool m_allowAllItems;
    public float m_activationRange = 5f;
    private float m_colorAlpha;
    [NonSerialized] public string m_tag = "";
    [NonSerialized] public TeleportWorld m_target;

    private void Awake()
    {
        // A placement ghost is made with network init off and never takes part in linking.
        if (!ZNetView.m_forceDisableInit) portals.Add(this);
    }

    private void OnDestroy() { portals.Remove(this); }

    /// <summary>Links with another portal of an indexed prefab and the same tag, then fades the blend.</summary>
    private void Update()
    {
        if (m_target == null && portals.Contains(this) && IsPortal(this))
        {
            var other = portals.FirstOrDefault(x => x != this && x != null && x.m_target == null
                && x.m_tag == m_tag && IsPortal(x));
            if (other != null)
            {
                m_target = other;
                other.m_target = this;
                m_connected.Create(transform.position, transform.rotation);
                other.m_connected.Create(other.transform.position, other.transform.rotation);
            }
        }
        bool linked = m_target != null;
        m_colorAlpha = Mathf.MoveTowards(m_colorAlpha, linked ? 1f : 0f, Time.deltaTime * 4f);
        if (m_target_found != null && m_target_found.activeSelf != linked) m_target_found.SetActive(linked);
    }

    private static bool IsPortal(TeleportWorld portal)
    {
        return portal.m_tag.Length > 0 && Game.PortalPrefabHash.Contains(Utils.GetPrefabName(portal.gameObject).GetStableHashCode());
    }
}

public sealed class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public bool m_clipGround;
    public Requirement[] m_resources = new Requirement[0];

    [Serializable]
    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

[Serializable]
public sealed class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();

        [Serializable]
        public sealed class SharedData
        {
            public string m_name = "";
            public PieceTable m_buildPieces;
        }
    }
}

public sealed class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
}
