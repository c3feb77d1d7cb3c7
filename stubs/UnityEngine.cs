/*
 * Stand-in for the Unity engine (UnityEngine), which can't be had here: a plain host with only the
 * members that src/ and the example call. Every GameObject is live from its creation; there is no
 * scene, physics, nav mesh or rendering.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    // Only holds the Euler angles it was made from.
    public struct Quaternion
    {
        public Vector3 eulerAngles;

        public static Quaternion identity => default;
        public static Quaternion Euler(Vector3 euler) => new Quaternion { eulerAngles = euler };
    }

    public class Object
    {
        private static readonly List<GameObject> Live = new List<GameObject>();

        internal static void Register(GameObject go) => Live.Add(go);

        /// <summary>
        /// The parent argument is ignored and no Awake runs on the copy, unlike Unity, which makes
        /// the copy a child of parent and calls Awake on its components.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            GameObject copy = new GameObject();
            foreach (Component c in original.Components.Where(c => !(c is Transform)))
            {
                copy.Attach(c.Clone());
            }
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Component => Live.SelectMany(g => g.Components.OfType<T>()).ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject()
        {
            Attach(new Transform());
            Register(this);
        }

        public Transform transform => (Transform)Components[0];

        internal void Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
        }

        // Calls the component's Awake, as the engine does.
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            Attach(c);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal Component Clone() => (Component)MemberwiseClone();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    public class MonoBehaviour : Component
    {
        // Runs the coroutine through at once; there are no frames here.
        public void StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext())
            {
            }
        }
    }

    public class ScriptableObject : Object
    {
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
    }
}
