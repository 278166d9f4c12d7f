// Stand-in for the Unity engine (UnityEngine): plain data components (renderers, camera, animators) and Color; nothing is drawn or animated on screen; not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0f, 0f, 0f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.1921569f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask = -1;
        public float depth;
        public bool allowHDR = true, allowMSAA = true, useOcclusionCulling = true;
    }

    // Records the state each layer plays and the bool parameters; states carry no clips here, so each lasts one second.
    public class Animator : Behaviour
    {
        readonly List<(string name, float time)> layers = new List<(string, float)>();
        readonly List<(string name, bool value)> bools = new List<(string, bool)>();
        public float speed = 1f;

        public void SetBool(string name, bool value) { bools.RemoveAll(b => b.name == name); bools.Add((name, value)); }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            int l = Math.Max(layer, 0);
            while (layers.Count <= l) layers.Add((null, 0f));
            if (float.IsNegativeInfinity(normalizedTime)) normalizedTime = layers[l].name == stateName ? layers[l].time : 0f;
            layers[l] = (stateName, normalizedTime);
        }

        public void Update(float deltaTime) { for (int l = 0; l < layers.Count; l++) layers[l] = (layers[l].name, layers[l].time + deltaTime * speed); }
    }

    [Serializable]
    public class AnimationState
    {
        public float speed = 1f, time;
    }

    public class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> states = new List<AnimationState>();
        /// <summary>
        /// No state is ever added, so enumerating an Animation here yields nothing, unlike Unity,
        /// which yields an AnimationState for each clip it holds.
        /// </summary>
        public IEnumerator GetEnumerator() => states.GetEnumerator();
    }
}
