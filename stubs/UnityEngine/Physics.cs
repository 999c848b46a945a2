/*
 * Plain stand-in for the Unity engine, which can't be had here. This file covers colliders
 * (Collider, BoxCollider, MeshCollider, SphereCollider), LODGroup and LOD, LayerMask with a fixed
 * layer table, and Camera with its main camera.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

/// <summary>
/// In this stub Layers is a fixed table; Unity reads layer names from the project's tag and layer
/// settings.
/// </summary>
public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
}

public sealed class BoxCollider : Collider
{
    public Vector3 size { get; set; } = Vector3.one;
    public Vector3 center { get; set; }
}

public sealed class MeshCollider : Collider
{
    public bool convex { get; set; }
    public Mesh sharedMesh { get; set; }
}

public sealed class SphereCollider : Collider
{
    public float radius { get; set; } = 0.5f;
    public Vector3 center { get; set; }
}

public struct LOD
{
    public float screenRelativeTransitionHeight;
    public Renderer[] renderers;
    public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
    {
        this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
        this.renderers = renderers;
    }
}

public sealed class LODGroup : Component
{
    LOD[] lods = new LOD[0];
    public bool enabled { get; set; } = true;
    public int lodCount => lods.Length;
    public LOD[] GetLODs() => lods.Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers?.ToArray())).ToArray();
    public void SetLODs(LOD[] value) =>
        lods = (value ?? new LOD[0]).Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers?.ToArray())).ToArray();
}

public struct LayerMask
{
    static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
    {
        ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5,
        ["character"] = 9, ["piece"] = 10, ["terrain"] = 11, ["item"] = 12,
    };
    public int value;
    public static int NameToLayer(string layerName) => layerName != null && Layers.TryGetValue(layerName, out int l) ? l : -1;
    public static string LayerToName(int layer) => Layers.FirstOrDefault(p => p.Value == layer).Key ?? "";
    public static int GetMask(params string[] layerNames) =>
        layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
}

public sealed class Camera : Behaviour
{
    /// <summary>The most recently woken camera.</summary>
    public static Camera main { get; private set; }
    public int cullingMask { get; set; } = -1;
    /// <summary>
    /// Every woken camera becomes main, with no MainCamera tag check, unlike Unity.
    /// </summary>
    internal override void Wake() => main = this;
}
