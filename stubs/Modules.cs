/*
 * Stand-in for the Unity modules the plug-in uses beside the core: UnityEngine.UI (Image,
 * CanvasScaler), TMPro (fonts and labels), UnityEngine.InputSystem (keyboard and mouse whose
 * state the runner sets, stepped by InputSystem.Update) and UnityEngine.SceneManagement (scenes
 * with build index and roots, loaded by the runner through SceneManager.Load).
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public sealed class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Sliced
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public sealed class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }

        /// <summary>Screen pixels per canvas unit, matching width and height in log space.</summary>
        internal float Factor()
        {
            // Any mode other than ScaleWithScreenSize gives 1 here, where Unity's
            // ConstantPixelSize uses the scaler's scaleFactor. screenMatchMode is not modelled, so
            // matching width or height is the only way of scaling, without Unity's Expand and
            // Shrink.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize)
            {
                return 1f;
            }
            double wide = Math.Log(Screen.width / referenceResolution.x, 2);
            double tall = Math.Log(Screen.height / referenceResolution.y, 2);
            return (float)Math.Pow(2, wide + (tall - wide) * matchWidthOrHeight);
        }
    }
}

namespace TMPro
{
    public sealed class TMP_FontAsset : UnityEngine.Object
    {
        public TMP_FontAsset(string name)
        {
            this.name = name;
        }
    }

    public static class TMP_Settings
    {
        internal static TMP_FontAsset fallback;

        public static TMP_FontAsset defaultFontAsset
        {
            get { return fallback ?? (fallback = new TMP_FontAsset("LiberationSans SDF")); }
        }
    }

    public enum TextAlignmentOptions
    {
        Left = 257,
        Center = 514
    }

    public sealed class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }
        public string text { get; set; }
    }
}

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        public static event Action onAfterUpdate
        {
            add { after += value; }
            remove { after -= value; }
        }

        private static Action after;

        /// <summary>Moves each device's controls to the state the runner set, then reports.</summary>
        public static void Update()
        {
            Keyboard.current?.Step();
            Mouse.current?.Step();
            after?.Invoke();
        }

        internal static int Listeners()
        {
            return after?.GetInvocationList().Length ?? 0;
        }

        internal static void Reset()
        {
            after = null;
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
        }
    }

    public sealed class ButtonControl
    {
        /// <summary>Whether the runner holds the button down; read at the next update.</summary>
        public bool target;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal void Step()
        {
            wasPressedThisFrame = target && !isPressed;
            wasReleasedThisFrame = !target && isPressed;
            isPressed = target;
        }
    }

    public sealed class Vector2Control
    {
        public Vector2 value;

        public Vector2 ReadValue()
        {
            return value;
        }
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; set; }
        public ButtonControl gKey { get; set; } = new ButtonControl();

        internal void Step()
        {
            gKey?.Step();
        }
    }

    public sealed class Mouse
    {
        public static Mouse current { get; set; }
        public Vector2Control position { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();

        internal void Step()
        {
            leftButton.Step();
            rightButton.Step();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        internal string name;
        internal int buildIndex;
        internal bool loaded = true;
        internal readonly List<GameObject> roots = new List<GameObject>();
    }

    public struct Scene
    {
        private readonly SceneData data;

        internal Scene(SceneData data)
        {
            this.data = data;
        }

        public string name { get { return data?.name; } }
        public int buildIndex { get { return data == null ? -1 : data.buildIndex; } }
        public bool isLoaded { get { return data != null && data.loaded; } }

        public bool IsValid()
        {
            return data != null;
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            // An invalid scene throws NullReferenceException here, and an unloaded one still lists
            // its roots. Unity throws ArgumentException in both cases.
            rootGameObjects.AddRange(data.roots);
        }

        public static bool operator ==(Scene a, Scene b)
        {
            return a.data == b.data;
        }

        public static bool operator !=(Scene a, Scene b)
        {
            return a.data != b.data;
        }
    }

    public static class SceneManager
    {
        internal static SceneData active;
        internal static SceneData persistent;

        public static Scene GetActiveScene()
        {
            return new Scene(active);
        }

        /// <summary>The scene that DontDestroyOnLoad moves objects into.</summary>
        public static Scene Persistent()
        {
            return new Scene(persistent);
        }

        /// <summary>Unloads the active scene with all its objects and makes a new, empty one active.</summary>
        public static Scene Load(string name, int buildIndex)
        {
            if (active != null)
            {
                active.loaded = false;
                foreach (GameObject root in active.roots.ToArray())
                {
                    UnityEngine.Object.Destroy(root);
                }
            }
            // The new scene is active as soon as this returns, while Unity's
            // SceneManager.LoadScene finishes loading in the next frame.
            active = new SceneData { name = name, buildIndex = buildIndex };
            return new Scene(active);
        }

        internal static void Reset()
        {
            active = null;
            persistent = new SceneData { name = "DontDestroyOnLoad", buildIndex = -1 };
        }
    }
}
