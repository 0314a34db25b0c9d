// Stand-in for the Unity engine's Time, Input, Screen, Debug and Camera,
// written for this plug-in; not Unity's code. The host advances Time and sets Input.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; } = .02f;
        public static float fixedDeltaTime { get; set; } = .02f;
        public static float unscaledDeltaTime { get; internal set; } = .02f;
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Here this equals unscaledTime, so it moves only when the host calls Advance; in Unity it
        /// reads the real clock since startup and keeps growing between frames.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; internal set; }

        /// <summary>Advances the clocks by one frame of the given length.</summary>
        public static void Advance(float seconds)
        {
            frameCount++;
            deltaTime = unscaledDeltaTime = seconds;
            time += seconds;
            unscaledTime += seconds;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// These have setters here, so the host can choose the resolution; in Unity Screen.width
        /// and height report the window's size and cannot be set.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Input
    {
        static readonly bool[] held = new bool[3], down = new bool[3], up = new bool[3];
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static bool GetMouseButton(int button) => held[button];
        public static bool GetMouseButtonDown(int button) => down[button];

        /// <summary>Presses or releases a mouse button; the change counts for this frame.</summary>
        public static void SetMouseButton(int button, bool pressed)
        {
            if (held[button] == pressed) return;
            held[button] = pressed;
            if (pressed) down[button] = true; else up[button] = true;
        }

        /// <summary>Ends the frame: presses and releases no longer count as new.</summary>
        public static void EndFrame()
        {
            for (int i = 0; i < 3; i++) down[i] = up[i] = false;
            mouseScrollDelta = Vector2.zero;
        }
    }

    public static class Debug
    {
        public static readonly List<string> Lines = new List<string>();
        static void Write(string level, object message)
        {
            string line = level + message;
            Lines.Add(line);
            Console.WriteLine(line);
        }
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("[WRN] ", message);
        public static void LogError(object message) => Write("[ERR] ", message);
        public static void LogException(Exception exception) => Write("[EXC] ", exception);
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera camera);
        public static CameraCallback onPreCull, onPostRender;
        static readonly List<Camera> all = new List<Camera>();
        public float fieldOfView = 60f, nearClipPlane = .3f;

        public Camera() { all.Add(this); }

        /// <summary>
        /// Gives the first enabled camera on an active object, in order of creation, whatever its
        /// tag; Unity's Camera.main looks only at enabled cameras tagged MainCamera.
        /// </summary>
        public static Camera main
        {
            get
            {
                all.RemoveAll(c => c == null);
                return all.Find(c => c.enabled && c.gameObject.activeInHierarchy);
            }
        }

        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)Screen.width / Screen.height;
        float Tan => Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);

        public Ray ScreenPointToRay(Vector3 screen)
        {
            Vector3 local = new Vector3((2f * screen.x / pixelWidth - 1f) * Tan * aspect,
                (2f * screen.y / pixelHeight - 1f) * Tan, 1f);
            Quaternion rotation = transform.rotation;
            return new Ray(transform.position + rotation * (local * nearClipPlane), rotation * local.normalized);
        }

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float depth = local.z;
            return new Vector3((local.x / (depth * Tan * aspect) + 1f) * .5f * pixelWidth,
                (local.y / (depth * Tan) + 1f) * .5f * pixelHeight, depth);
        }

        /// <summary>What this camera drew in its last render: the renderers enabled and active once it had culled.</summary>
        public readonly List<Renderer> Drawn = new List<Renderer>();

        /// <summary>A render of this camera: its callbacks, and between them what it draws.</summary>
        public void Render()
        {
            onPreCull?.Invoke(this);
            Renderer.all.RemoveAll(r => r == null);
            Drawn.Clear();
            Drawn.AddRange(Renderer.all.FindAll(r => r.enabled && r.gameObject.activeInHierarchy));
            onPostRender?.Invoke(this);
        }
    }
}
