// Stand-in for the Unity engine (UnityEngine): plain data and behaviour the plug-in's code runs on; not the real engine.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public void MovePosition(Vector3 position) => transform.position = position;
        public void WakeUp() { } // bodies here are plain data and never fall asleep
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            float m = mass > 0f ? mass : 1f;
            // Velocity changes at once in this stub; Unity queues the force and applies it in the
            // next physics step, so velocity read right after AddForce is still unchanged there.
            velocity += mode switch {
                ForceMode.Force => force * (Time.fixedDeltaTime / m),
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                ForceMode.Impulse => force / m,
                _ => force,
            };
        }
    }

    public static class Resources
    {
        internal static readonly System.Collections.Generic.Dictionary<string, GameObject> Paths = new(StringComparer.OrdinalIgnoreCase);

        public static Object Load(string path) => Load<Object>(path);
        public static T Load<T>(string path) where T : Object
        {
            if (path == null || !Paths.TryGetValue(path, out var go) || go == null) return null;
            return go is T t ? t : typeof(Component).IsAssignableFrom(typeof(T)) ? go.GetComponent<T>() : null;
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.Where(o => !o.destroyed).OfType<T>().ToArray();

        public static void AddAsset(GameObject go, string path = null)
        {
            if (go.transform.parentT is not null) go.transform.SetParent(null, false);
            go.MakeAsset();
            if (path != null) Paths[path] = go;
        }
    }
}
