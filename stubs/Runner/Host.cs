/*
 * Stand-in for the game executable: loads the plug-in through the loader stand-in, builds the
 * game's menu and level scenes from stand-in objects, runs frames and carries out typed commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public sealed class Host : IDisposable
{
    [DllImport("user32.dll")]
    private static extern void StubSetKey(int key, int down);
    [DllImport("user32.dll")]
    private static extern void StubSetFocus(int value);

    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private readonly List<string> report = new List<string>();
    private Texture2D sheet;
    private TMP_FontAsset font;
    private bool quit;

    /// <summary>Starts the game in its boot scene with the loader, which loads the plug-in.</summary>
    public Host(string configDirectory)
    {
        Engine.Reset();
        StubSetKey(0x47, 0);
        StubSetFocus(1);
        SetField(typeof(GameSession), "initialized", false);
        GameSession.inMenus = GameSessionHandler.GameIsPaused = GameLobby.isOnlineGame = Updater.gameHasStopped = false;
        SceneManager.Load("Boot", 0);
        Style(true);
        Paths.ConfigPath = configDirectory;
        Chainloader.Load(Path.Combine(AppContext.BaseDirectory, "BoplYoutubeTools.dll"));
    }

    public bool Quit { get { return quit; } }

    private static void SetField(object target, string field, object value)
    {
        Type type = target as Type ?? target.GetType();
        type.GetField(field, Any).SetValue(target is Type ? null : target, value);
    }

    /// <summary>The game's style sheet and font, which the plug-in looks up among loaded assets.</summary>
    private void Style(bool present)
    {
        Object.Destroy(sheet);
        Object.Destroy(font);
        sheet = present ? new Texture2D(1869, 1086, TextureFormat.RGBA32, false) { name = "charSelect_Components" } : null;
        font = present ? new TMP_FontAsset("en_se_de_fr_it_es") : null;
    }

    public void Dispose()
    {
        if (!quit)
        {
            Execute("quit");
        }
    }

    private static GameObject Make(string name, Transform parent = null, int layer = 0, string material = null)
    {
        GameObject made = new GameObject(name) { layer = layer };
        if (parent != null)
        {
            made.transform.SetParent(parent, false);
        }
        if (material != null)
        {
            made.AddComponent<SpriteRenderer>().sharedMaterial = new Material(material);
        }
        return made;
    }

    private static T Part<T>(GameObject target, string field = null, object value = null) where T : Component
    {
        T part = target.AddComponent<T>();
        if (field != null)
        {
            SetField(part, field, value);
        }
        return part;
    }

    private static void Camera(string name, int mask, CameraClearFlags clear, Color colour)
    {
        Camera camera = Make(name).AddComponent<Camera>();
        camera.cullingMask = mask;
        camera.clearFlags = clear;
        camera.backgroundColor = colour;
        camera.orthographicSize = 10f;
        camera.aspect = 1.78f;
        camera.transform.position = new Vector3(0f, 0f, -10f);
    }

    private static void Canvas(string name)
    {
        Make(name).AddComponent<Canvas>();
    }

    private static void Level()
    {
        SceneManager.Load("Level", 6);
        Part<GameSessionHandler>(Make("GameSessionHandler"));
        SlimeController[] slimes = new SlimeController[2];
        for (int i = 0; i < 2; i++)
        {
            GameObject player = Make("Player" + (i + 1));
            Part<PlayerBody>(player);
            slimes[i] = Part<SlimeController>(player);
            slimes[i].spriteRen = Make("Body", player.transform, 8, "SlimeMaterial").GetComponent<SpriteRenderer>();
        }
        Transform owner = slimes[0].transform;
        GameObject dash = Make("Dash", owner, 8, "AbilityMaterial");
        Part<Ability>(dash);
        Part<Dash>(dash, "SmearFrame", Make("Smear", dash.transform, 8, "AbilityMaterial").GetComponent<SpriteRenderer>());
        GameObject beam = Make("Beam", owner, 8, "AbilityMaterial");
        Part<Ability>(beam);
        Part<Beam>(beam, "handRenderer", Make("Hand", beam.transform, 8, "AbilityMaterial").GetComponent<SpriteRenderer>());
        GameObject magnet = Make("MagnetGun", owner, 8, "AbilityMaterial");
        Part<Ability>(magnet);
        MagnetGun gun = Part<MagnetGun>(magnet);
        foreach (string part in new[] { "magnetTOPRen", "magnetRen", "batteryRen" })
        {
            SetField(gun, part, Make(part, magnet.transform, 8, "AbilityMaterial").GetComponent<SpriteRenderer>());
        }
        GameObject made = Make("Made platform", null, 0, "PlatformMaterial");
        GameObject shaper = Make("PlatformTransform", owner, 8, "AbilityMaterial");
        Part<Ability>(shaper);
        Part<PlatformTransform>(shaper, "platform", Part<ResizablePlatform>(made));
        Part<TeleportedObjectEffect>(Make("Teleport", null, 8, "TeleportMaterial"), "objectToReActivate", slimes[1]);
        Part<FlammableSmoke>(Make("Smoke", null, 0, "SmokeMaterial"));
        Make("Sparks").AddComponent<ParticleSystemRenderer>();
        Make("Trail").AddComponent<TrailRenderer>();
        Make("Arrow", null, 9, "ArrowMaterial");
        Part<AbilityReadyIndicator>(Make("AbilityReadyIndicator", null, 0, "IconMaterial"));
        Part<DynamicAbilityPickup>(Make("Pickup", null, 0, "IconMaterial"));
        Part<ResizablePlatform>(Make("Platform", null, 0, "PlatformMaterial"));
        Part<Boulder>(Make("Boulder", null, 0, "PlatformMaterial"));
        Material water = Make("ReflectiveWater", null, 4, "WaterMaterial").GetComponent<SpriteRenderer>().sharedMaterial;
        water.SetColor("_WaterColor", new Color32(30, 80, 160, 255));
        water.SetFloat("_WorldHorizonHeight", -3f);
        water.SetFloat("_ReflH", 1f);
        Make("WaterGradient", null, 20, "GradientMaterial").GetComponent<SpriteRenderer>().bounds = new Bounds(new Vector3(0f, -10f, 0f), new Vector3(60f, 10f, 0f));
        GameObject background = Make("Background");
        Make("Sky", background.transform, 20, "SkyMaterial");
        Make("Clouds", background.transform, 20, "SkyMaterial");
        Canvas("HUD");
        Canvas("AbilityCanvas");
        Canvas("WinnerTriangleCanvas");
        Part<WinnerTriangleCanvas>(Make("Results")).gameObject.AddComponent<Canvas>();
        Camera("BackgroundCamera", 1 << 20, CameraClearFlags.SolidColor, new Color32(32, 153, 238, 255));
        Camera("Main Camera", ~(1 << 20), CameraClearFlags.Depth, Color.black);
        Camera("ReflectiveCamera", (1 << 8) | (1 << 0), CameraClearFlags.SolidColor, Color.clear);
        Camera("platform+WaterMaskCamera", 1 << 4, CameraClearFlags.SolidColor, Color.clear);
        Camera("WaveCam", 1 << 4, CameraClearFlags.SolidColor, Color.clear);
    }

    private static void Menu()
    {
        SceneManager.Load("MainMenu", 1);
        GameSession.inMenus = true;
        Camera("Main Camera", -1, CameraClearFlags.SolidColor, Color.black);
        Make("Logo", null, 0, "LogoMaterial");
        Canvas("MenuCanvas");
    }

    private static IEnumerable<GameObject> Objects(Scene scene)
    {
        List<GameObject> roots = new List<GameObject>();
        scene.GetRootGameObjects(roots);
        return roots.SelectMany(Tree);
    }

    private static IEnumerable<GameObject> Tree(GameObject top)
    {
        yield return top;
        List<Transform> all = new List<Transform>();
        top.GetComponentsInChildren(true, all);
        foreach (Transform child in all.Skip(1))
        {
            yield return child.gameObject;
        }
    }

    private static IEnumerable<GameObject> Loaded()
    {
        return Objects(SceneManager.GetActiveScene()).Concat(Objects(SceneManager.Persistent()));
    }

    private static string Label(Component part)
    {
        Transform parent = part.transform.parent;
        return parent == null ? part.name : parent.name + "/" + part.name;
    }

    /// <summary>Per renderer the state a camera's hooks may change, to check it comes back.</summary>
    private static string Snapshot(Camera camera)
    {
        return camera.clearFlags + " " + camera.backgroundColor + " " + string.Join(",", Loaded().Select(o => o.GetComponent<Renderer>()).Where(r => r != null).Select(r => r.enabled + "" + r.forceRenderingOff + r.sharedMaterial?.name));
    }

    /// <summary>One frame: input, before-render, then each active camera culls and renders.</summary>
    private void Frame()
    {
        Time.Advance(1f / 60f);
        InputSystem.Update();
        Application.BeforeRender();
        report.Clear();
        // Cameras run in the order their objects are found, with the active scene before the
        // DontDestroyOnLoad scene, and are not sorted by depth as Unity sorts them. Culling checks
        // only active state, layer mask and the renderer flags, with no view-frustum test.
        foreach (Camera camera in Loaded().Where(o => o.activeInHierarchy).Select(o => o.GetComponent<Camera>()).Where(c => c != null && c.enabled).ToList())
        {
            string before = Snapshot(camera);
            UnityEngine.Camera.onPreCull?.Invoke(camera);
            List<string> drawn = new List<string>();
            string cover = "none";
            foreach (Renderer renderer in Loaded().Where(o => o.activeInHierarchy && (camera.cullingMask & (1 << o.layer)) != 0).Select(o => o.GetComponent<Renderer>()).Where(r => r != null && r.enabled && !r.forceRenderingOff))
            {
                // A sprite in the DontDestroyOnLoad scene is reported as the cover and left out of
                // the drawn list, and only the last one found is kept. Unity draws such renderers
                // like any others.
                if (renderer.gameObject.scene == SceneManager.Persistent() && renderer is SpriteRenderer key)
                {
                    Transform place = key.transform;
                    cover = key.color + " at y " + place.position.y.ToString("0.0") + " size " + place.localScale.x.ToString("0.0") + "x" + place.localScale.y.ToString("0.0");
                    continue;
                }
                drawn.Add(Label(renderer) + (renderer.sharedMaterial == null ? "" : "[" + renderer.sharedMaterial.name + "]"));
            }
            report.Add(camera.name + ": clear " + camera.clearFlags + " " + camera.backgroundColor + "; draws " + string.Join(" ", drawn) + "; cover " + cover);
            UnityEngine.Camera.onPostRender?.Invoke(camera);
            report.Add("  rolled back: " + (Snapshot(camera) == before ? "yes" : "no"));
        }
    }

    private static string Hex(Sprite sprite)
    {
        if (sprite == null)
        {
            return "none";
        }
        Rect area = sprite.rect;
        return sprite.texture.pixels[(int)(area.y + area.height / 2) * sprite.texture.width + (int)(area.x + area.width / 2)].ToString();
    }

    private static GameObject PanelRoot()
    {
        return Objects(SceneManager.Persistent()).FirstOrDefault(o => o.name == "BoplYoutubeTools");
    }

    private static Image Button(string label)
    {
        GameObject root = PanelRoot();
        return root == null ? null : Tree(root).Select(o => o.GetComponent<Image>()).FirstOrDefault(i => i != null && i.name == label);
    }

    private void Print()
    {
        report.ForEach(Console.WriteLine);
        Console.WriteLine("HUD: " + string.Join(" ", Objects(SceneManager.GetActiveScene()).Select(o => o.GetComponent<Canvas>()).Where(c => c != null).Select(c => c.name + (c.enabled ? " on" : " off"))));
        GameObject root = PanelRoot();
        if (root == null)
        {
            Console.WriteLine("Panel: none");
            return;
        }
        RectTransform panel = (RectTransform)Tree(root).First(o => o.name == "Tools").transform;
        Console.WriteLine("Panel: " + (root.activeSelf ? "active" : "inactive") + " alpha " + panel.GetComponent<CanvasGroup>().alpha.ToString("0.00") + " y " + panel.anchoredPosition.y.ToString("0") + ", pointer " + (Tree(root).First(o => o.name == "Pointer").activeSelf ? "shown" : "hidden") + ", heading font " + Tree(root).First(o => o.name == "Screen Layers").GetComponent<TextMeshProUGUI>().font?.name);
        foreach (Image button in Tree(root).Select(o => o.GetComponent<Image>()).Where(i => i != null && i.transform.parent == panel.transform && i.name != "Menu"))
        {
            Image check = Tree(button.gameObject).Select(o => o.GetComponent<Image>()).FirstOrDefault(i => i != null && i.name == "Toggle");
            Console.WriteLine("  " + button.name + ": art " + (button.sprite?.name == "charSelect_Components" ? "capsule" : Hex(button.sprite)) + " check " + (check == null ? "-" : Hex(check.sprite)) + " border " + button.color);
        }
    }

    private void Mouse(string label, bool right, bool? down)
    {
        Image button = Button(label);
        if (button == null)
        {
            Console.WriteLine("No button " + label);
            return;
        }
        float scale;
        Rect area = RectTransformUtility.ScreenRect(button.rectTransform, out scale);
        UnityEngine.InputSystem.Mouse.current.position.value = new Vector2(area.x + area.width / 2, area.y + area.height / 2);
        ButtonControl control = right ? UnityEngine.InputSystem.Mouse.current.rightButton : UnityEngine.InputSystem.Mouse.current.leftButton;
        Press(held => control.target = held, down);
    }

    private void G(bool os, bool? down)
    {
        Press(held => { if (os) StubSetKey(0x47, held ? 1 : 0); else Keyboard.current.gKey.target = held; }, down);
    }

    /// <summary>Holds (true), releases (false) or clicks (null) an input, a frame after each step.</summary>
    private void Press(Action<bool> hold, bool? down)
    {
        if (down != false)
        {
            hold(true);
            Frame();
        }
        if (down != true)
        {
            hold(false);
            Frame();
        }
    }

    /// <summary>Carries out one typed command; see the README for the list.</summary>
    public void Execute(string line)
    {
        string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string argument = words.Length > 1 ? words[1] : "";
        object handler = typeof(GameSessionHandler).GetField("selfRef", Any).GetValue(null);
        switch (words.Length == 0 ? "" : words[0])
        {
            case "g": G(argument == "os", null); break;
            case "gdown": G(argument == "os", true); break;
            case "gup": G(argument == "os", false); break;
            case "focus": StubSetFocus(1); break;
            case "unfocus": StubSetFocus(0); break;
            case "click": Mouse(argument, false, null); break;
            case "rclick": Mouse(argument, true, null); break;
            case "down": Mouse(argument, false, true); break;
            case "up": Mouse(argument, false, false); break;
            case "cursor": Cursor.visible = argument != "hide"; break;
            case "scene": if (argument == "menu") Menu(); else Level(); break;
            case "start":
                SetField(typeof(GameSession), "initialized", true);
                GameSession.inMenus = GameSessionHandler.GameIsPaused = Updater.gameHasStopped = false;
                if (handler != null) SetField(handler, "gameInProgress", true);
                break;
            case "online": GameLobby.isOnlineGame = argument != "off"; break;
            case "pause": GameSessionHandler.GameIsPaused = true; break;
            case "resume": GameSessionHandler.GameIsPaused = false; break;
            case "stop":
                Updater.gameHasStopped = true;
                if (handler != null) SetField(handler, "gameInProgress", false);
                break;
            case "style": Style(argument != "off"); break;
            case "frames":
                for (int i = int.Parse(argument); i > 0; i--) Frame();
                break;
            case "print": Print(); break;
            case "quit":
                Application.Quit();
                quit = true;
                Console.WriteLine("Quit. Callbacks left: " + Application.Listeners() + ", panel " + (PanelRoot() == null ? "gone" : "left") + ", hidden renderers " + Loaded().Select(o => o.GetComponent<Renderer>()).Count(r => r != null && r.forceRenderingOff) + ", canvases off " + Loaded().Select(o => o.GetComponent<Canvas>()).Count(c => c != null && !c.enabled));
                break;
            case "": break;
            default: Console.WriteLine("Unknown command " + words[0]); break;
        }
    }
}
