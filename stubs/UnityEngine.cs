// Stand-in for the Unity engine, which is not on these machines: only the members that src/ calls,
// plus Engine.RunFrame, the frame loop. Every object is an unturned box of its localScale for rays;
// nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 forward => new Vector3(0, 0, 1);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        // Turns about z first, then x, then y, as the engine does.
        public static Quaternion Euler(float x, float y, float z)
        {
            Quaternion Axis(float degrees, float ax, float ay, float az)
            {
                double half = degrees * Math.PI / 360;
                float s = (float)Math.Sin(half);
                return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
            }
            return Axis(y, 0, 1, 0) * Axis(x, 1, 0, 0) * Axis(z, 0, 0, 1);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color yellow => new Color(1, 0.92f, 0.016f, 1);
        public static Color white => new Color(1, 1, 1, 1);
    }

    public static class Mathf
    {
        public const float Infinity = float.PositiveInfinity;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        // There is no renderer.
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
    }

    public struct RaycastHit
    {
        /// <summary>
        /// Only distance is set here; Unity's RaycastHit also carries the hit point, normal and
        /// collider.
        /// </summary>
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            float length = Vector3.Distance(direction, default);
            float nearest = float.PositiveInfinity;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x / length, direction.y / length, direction.z / length };
            foreach (GameObject box in Engine.objects.Where(g => (layerMask & (1 << g.layer)) != 0))
            {
                Transform t = box.transform;
                float[] c = { t.position.x, t.position.y, t.position.z }, h = { t.localScale.x / 2, t.localScale.y / 2, t.localScale.z / 2 };
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                bool outside = false;
                for (int i = 0; i < 3; i++)
                {
                    if (d[i] == 0)
                    {
                        outside |= Math.Abs(o[i] - c[i]) > h[i];
                        continue;
                    }
                    float a = (c[i] - h[i] - o[i]) / d[i], b = (c[i] + h[i] - o[i]) / d[i];
                    enter = Math.Max(enter, Math.Min(a, b));
                    exit = Math.Min(exit, Math.Max(a, b));
                }
                // A ray that starts inside a box does not hit it.
                if (!outside && enter >= 0 && enter <= exit && enter <= maxDistance && enter < nearest) nearest = enter;
            }
            if (float.IsPositiveInfinity(nearest)) return false;
            hitInfo.distance = nearest;
            return true;
        }
    }

    public class Transform
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);

        public Vector3 forward => rotation * Vector3.forward;

        public void Rotate(float xAngle, float yAngle, float zAngle) => rotation = rotation * Quaternion.Euler(xAngle, yAngle, zAngle);

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    }

    public class GameObject
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject() { Engine.objects.Add(this); }

        public string tag { get; set; }
        public int layer { get; set; }
        public Transform transform { get; } = new Transform();

        /// <summary>
        /// A tag with no match gives null, as in Unity, but an undefined tag also gives null here,
        /// where Unity throws.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => Engine.objects.FirstOrDefault(o => o.tag == tag);

        /// <summary>
        /// Transform is not a Component in this stub, so GetComponent&lt;Transform&gt;() gives
        /// null, unlike Unity, which returns the object's Transform.
        /// </summary>
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Awake is never called in this stub; Unity calls it as soon as the component is added,
        /// while Start still waits for the next frame here.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            Engine.components.Add(component);
            return component;
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Engine.repeating.Add(new Engine.Repeating { target = this, method = methodName, due = Engine.clock + time, rate = repeatRate });
    }

    // The engine's frame loop, which the start and the tests call once a frame.
    public static class Engine
    {
        internal class Repeating { public MonoBehaviour target; public string method; public double due, rate; }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<Repeating> repeating = new List<Repeating>();
        internal static double clock;
        private static readonly HashSet<Component> started = new HashSet<Component>();

        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            clock += deltaTime;
            foreach (Component c in components.ToList().Where(started.Add)) Call(c, "Start");
            foreach (Component c in components.ToList()) Call(c, "Update");
            foreach (Repeating r in repeating.ToList())
            {
                for (; r.due <= clock; r.due += r.rate) Call(r.target, r.method);
            }
        }

        private static void Call(Component target, string name)
        {
            MethodInfo method = target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException);
            }
        }
    }
}
