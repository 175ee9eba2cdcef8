/*
 * Stand-in for the Unity engine: the value types, maths, time and input that the plugin calls, and
 * plain objects for meshes, materials and drawing. Graphics.DrawMesh keeps what is drawn in a frame
 * for the host to count; the host advances time and sets the keys held and pressed.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector3(float x, float y, float z) : IEquatable<Vector3>
    {
        public float x = x, y = y, z = z;

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 right => new(1f, 0f, 0f);

        public readonly float sqrMagnitude => x * x + y * y + z * z;
        public readonly float magnitude => MathF.Sqrt(sqrMagnitude);
        public readonly Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        /// <summary>
        /// This stub compares components exactly, unlike Unity, whose == counts vectors as equal
        /// when their difference is very small.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

        public readonly bool Equals(Vector3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        public override readonly bool Equals(object other) => other is Vector3 v && Equals(v);
        public override readonly int GetHashCode() => HashCode.Combine(x, y, z);
        public override readonly string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Color(float r, float g, float b, float a = 1f)
    {
        public float r = r, g = g, b = b, a = a;
        public static Color white => new(1f, 1f, 1f);
    }

    public struct Matrix4x4
    {
        /// <summary>
        /// All zeros in this stub, unlike Unity, whose identity matrix has ones on its diagonal.
        /// </summary>
        public static Matrix4x4 identity => default;
    }

    /// <summary>Round and RoundToInt round half to even, as Unity's do.</summary>
    public static class Mathf
    {
        public const float PI = MathF.PI;

        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Asin(float f) => MathF.Asin(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Abs(float f) => MathF.Abs(f);
        public static float Round(float f) => MathF.Round(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static float Repeat(float t, float length) => Math.Clamp(t - MathF.Floor(t / length) * length, 0f, length);
    }

    public static class Time
    {
        /// <summary>Advanced by the host, one frame at a time.</summary>
        public static float unscaledTime;
    }

    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
    }

    public static class Input
    {
        /// <summary>The keys the host holds this frame, and those of them that went down this frame.</summary>
        public static readonly HashSet<KeyCode> Held = new(), Pressed = new();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    }

    public class Object
    {
        public bool Destroyed { get; private set; }

        /// <summary>
        /// This stub only sets Destroyed, and at once. Unity destroys the object after the current
        /// update, and a destroyed object then compares equal to null, which this Object does not
        /// do.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
                obj.Destroyed = true;
        }
    }

    public class MonoBehaviour : Object { }
    public class Camera : Object { }
    public class MaterialPropertyBlock { }

    public sealed class Shader : Object
    {
        private static readonly HashSet<string> BuiltIn = new() { "Standard", "Sprites/Default", "UI/Default", "Unlit/Color" };

        public string name { get; private init; }

        public static Shader Find(string name) => BuiltIn.Contains(name) ? new Shader { name = name } : null;
    }

    public sealed class Material(Shader shader) : Object
    {
        public Shader shader = shader;
        public Color color;
        public int renderQueue;
    }

    /// <summary>Keeps what is set on it.</summary>
    public sealed class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat;
        public Vector3[] vertices = Array.Empty<Vector3>();
        public int[] triangles = Array.Empty<int>();
        public Color[] colors;

        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        /// <summary>
        /// The submesh argument is ignored here, unlike Unity, which sets the triangles of that
        /// submesh.
        /// </summary>
        public void SetTriangles(List<int> list, int submesh) => triangles = list.ToArray();
        /// <summary>
        /// Empty body here, while Unity recomputes the bounds from the vertices.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public static class Graphics
    {
        /// <summary>The meshes drawn this frame; the host clears it when a frame starts.</summary>
        public static readonly List<Mesh> Drawn = new();

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, Rendering.ShadowCastingMode castShadows, bool receiveShadows) => Drawn.Add(mesh);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}
