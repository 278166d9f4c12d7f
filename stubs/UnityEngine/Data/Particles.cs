// Stand-in for the Unity engine (UnityEngine): ParticleSystem with write-through modules, and AnimationCurve; plain data, nothing is drawn; not the real engine.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    public class ParticleSystem : Component
    {
        float startSpeedMultiplier = 1f, simulationSpeed = 1f, radius = 1f;
        MinMaxCurve startDelay;
        ParticleSystemSimulationSpace simulationSpace;
        Vector3 shapePosition, shapeScale = Vector3.one;
        bool emissionEnabled = true;

        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        public float time { get; set; }

        public MainModule main => new MainModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public EmissionModule emission => new EmissionModule(this);

        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };

        // A stopped system starts over from time 0; a paused one resumes where it was.
        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem p in Systems(withChildren)) {
                if (!p.isPlaying && !p.isPaused) p.time = 0f;
                p.isPlaying = true; p.isPaused = false;
            }
        }

        public void Clear(bool withChildren = true) { foreach (ParticleSystem p in Systems(withChildren)) p.time = 0f; }

        // Simulate leaves the systems paused at the simulated time.
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (ParticleSystem p in Systems(withChildren)) {
                // fixedTimeStep is not read here. In Unity it makes the simulation advance in
                // fixed-size steps; here the time simply moves on by t.
                p.time = (restart ? 0f : p.time) + t;
                p.isPlaying = false; p.isPaused = true;
            }
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float startSpeedMultiplier { get => ps.startSpeedMultiplier; set => ps.startSpeedMultiplier = value; }
            public MinMaxCurve startDelay { get => ps.startDelay; set => ps.startDelay = value; }
            public float simulationSpeed { get => ps.simulationSpeed; set => ps.simulationSpeed = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public Vector3 position { get => ps.shapePosition; set => ps.shapePosition = value; }
            public Vector3 scale { get => ps.shapeScale; set => ps.shapeScale = value; }
            public float radius { get => ps.radius; set => ps.radius = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.emissionEnabled; set => ps.emissionEnabled = value; }
        }

        // As in Unity, a constant curve keeps its value as constantMax.
        public struct MinMaxCurve
        {
            public float constantMax;
            public MinMaxCurve(float constant) { constantMax = constant; }
            public float constant { get => constantMax; set => constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    // Evaluates linearly between keys and holds the end values outside them.
    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = (Keyframe[])keys.Clone(); Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time)); }

        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++) {
                Keyframe a = keys[i - 1], b = keys[i];
                if (time <= b.time) return b.time > a.time ? a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time) : b.value;
            }
            return keys[keys.Length - 1].value;
        }
    }
}
