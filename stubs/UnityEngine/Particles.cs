/*
 * Plain stand-in for the Unity engine, which can't be had here. This file covers particles:
 * ParticleSystem keeping its particles in memory (read and written with GetParticles and
 * SetParticles), its MainModule, ParticleSystem.Particle and ParticleSystemRenderer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum ParticleSystemSimulationSpace { Local, World, Custom }
public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

public sealed class ParticleSystem : Component
{
    List<Particle> particles = new();
    ParticleSystemSimulationSpace space;
    Transform customSpace;
    bool size3D;
    float size = 1f;

    public int particleCount => particles.Count;
    public MainModule main => new(this);

    public int GetParticles(Particle[] particles)
    {
        int n = Math.Min(particles.Length, this.particles.Count);
        this.particles.CopyTo(0, particles, 0, n);
        return n;
    }
    /// <summary>Replaces the stored particles with the first size ones; a negative remainingLifetime drops a particle.</summary>
    public void SetParticles(Particle[] particles, int size) =>
        this.particles = particles.Take(Math.Max(0, size)).Where(p => p.remainingLifetime >= 0f).ToList();
    public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);

    public struct MainModule
    {
        readonly ParticleSystem system;
        internal MainModule(ParticleSystem system) { this.system = system; }
        public ParticleSystemSimulationSpace simulationSpace { get => system.space; set => system.space = value; }
        public Transform customSimulationSpace { get => system.customSpace; set => system.customSpace = value; }
        public bool startSize3D { get => system.size3D; set => system.size3D = value; }
        public float startSize { get => system.size; set => system.size = value; }
    }

    public struct Particle
    {
        Vector3 size3D;
        public Vector3 position { get; set; }
        public float remainingLifetime { get; set; }
        public float startLifetime { get; set; }
        /// <summary>Shares its value with startSize3D, as in Unity (startSize is its x).</summary>
        public float startSize { get => size3D.x; set => size3D = new Vector3(value, value, value); }
        public Vector3 startSize3D { get => size3D; set => size3D = value; }
        public float GetCurrentSize(ParticleSystem system) => startSize;
        public Vector3 GetCurrentSize3D(ParticleSystem system) => startSize3D;
    }
}

public sealed class ParticleSystemRenderer : Renderer
{
    public ParticleSystemRenderMode renderMode { get; set; }
    public float lengthScale { get; set; } = 2f;
    public Mesh mesh { get; set; }
    public Vector3 pivot { get; set; }
}
