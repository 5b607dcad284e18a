// Stand-in for the Unity engine: only what the plug-in, the stand-in game and the start use.
using System;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public bool useGUILayout = true;

        /// <summary>Calls the named method as the engine calls Awake, Update, FixedUpdate and OnDestroy, private or not.</summary>
        public void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null);
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float unscaledTime { get { return (float)clock.Elapsed.TotalSeconds; } }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float sqrMagnitude { get { return x * x + y * y; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
        public static Vector2 operator *(Vector2 vector, float scale) { return new Vector2(vector.x * scale, vector.y * scale); }
    }

    public class Rigidbody2D
    {
        public Vector2 linearVelocity;
    }
}
