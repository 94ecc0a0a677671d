// Stand-in of Unity (UnityEngine), not the engine: plain objects, transforms, maths and coroutines, only as far as
// the two mods and the stand-in game use them. Nothing is rendered; a frame is GameManager.gmUpdate.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        bool destroyed;
        /// <summary>
        /// The clone keeps the original name, whereas Unity appends "(Clone)" to it.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone(null);
        protected virtual Object Clone(Transform parent) => (Object)MemberwiseClone();
        /// <summary>
        /// Marks the object destroyed at once, so it compares equal to null straight away; Unity
        /// defers the destruction to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj) { if (obj != null) obj.destroyed = true; }
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, null) || a.destroyed ? ReferenceEquals(b, null) || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
    }

    public class GameObject : Object
    {
        public Transform transform;
        public List<Component> components = new List<Component>();
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        public T AddComponent<T>() where T : Component, new() { var c = new T { gameObject = this, name = name }; components.Add(c); return c; }
        protected override Object Clone(Transform parent)
        {
            var go = (GameObject)MemberwiseClone();
            go.components = components.ConvertAll(c => c.CopyTo(go));
            go.transform.parent = parent;
            foreach (var child in transform.children) child.gameObject.Clone(go.transform);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        internal Component CopyTo(GameObject go)
        {
            var c = (Component)MemberwiseClone();
            c.gameObject = go;
            if (c is Transform t) { go.transform = t; t.children = new List<Transform>(); t.parentT = null; }
            return c;
        }
        public T[] GetComponentsInChildren<T>() where T : Component
        {
            var found = new List<T>();
            foreach (var c in gameObject.components) if (c is T t) found.Add(t);
            foreach (var child in transform.children) found.AddRange(child.GetComponentsInChildren<T>());
            return found.ToArray();
        }
        public T GetComponentInChildren<T>() where T : Component { var all = GetComponentsInChildren<T>(); return all.Length > 0 ? all[0] : null; }
    }

    public class Transform : Component
    {
        internal Transform parentT;
        public List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        /// <summary>
        /// The setter keeps localPosition, so the world position moves with the new parent; Unity's
        /// parent setter keeps the world position.
        /// </summary>
        public Transform parent { get => parentT; set { parentT?.children.Remove(this); parentT = value; value?.children.Add(this); } }
        /// <summary>
        /// Only adds up positions and ignores parent rotation, unlike Unity.
        /// </summary>
        public Vector3 position { get => parentT == null ? localPosition : parentT.position + localPosition; set => localPosition = parentT == null ? value : value - parentT.position; }
        /// <summary>
        /// Always world up, whatever localRotation is, unlike Unity.
        /// </summary>
        public Vector3 up => Vector3.up;
    }

    public class MonoBehaviour : Component
    {
        static readonly List<IEnumerator> running = new List<IEnumerator>();
        public void StartCoroutine(IEnumerator routine) { if (routine.MoveNext()) running.Add(routine); }
        // Steps each started coroutine whose yield instruction is done; called once a frame.
        public static void StepCoroutines()
        {
            foreach (var routine in running.ToArray())
            {
                if (routine.Current is WaitForSeconds w && Time.time < w.end || routine.Current is WaitUntil u && !u.predicate()) continue;
                if (!routine.MoveNext()) running.Remove(routine);
            }
        }
    }

    public class ParticleSystem : Component { public float startSize = 1f; }
    /// <summary>
    /// Ignores both arguments, whereas Unity applies the force to the body.
    /// </summary>
    public class Rigidbody : Component { public void AddForce(Vector3 force, ForceMode mode) { } }
    public enum ForceMode { Force, Impulse }

    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction { public float end; public WaitForSeconds(float seconds) { end = Time.time + seconds; } }
    public class WaitUntil : YieldInstruction { public Func<bool> predicate; public WaitUntil(Func<bool> predicate) { this.predicate = predicate; } }

    /// <summary>
    /// deltaTime stays at 0.1 unless something sets it, whereas Unity measures it every frame.
    /// </summary>
    public static class Time { public static float time, deltaTime = 0.1f; }
    public static class Random
    {
        static readonly System.Random random = new System.Random();
        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3();
        public static Vector3 up => new Vector3(0, 1, 0);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } }
    public struct Quaternion { public float x, y, z, w; public static readonly Quaternion identity = new Quaternion { w = 1 }; }
    public struct Color { public float r, g, b, a; public static readonly Color white = new Color { r = 1, g = 1, b = 1, a = 1 }; }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }
}
