/*
 * Runs the tool as one object hooked into Unity's per-frame and per-camera callbacks: Install
 * subscribes Poll, Frame, BeforeCamera and AfterCamera, and Stop unsubscribes them when the
 * application quits. Poll turns a fresh G press into the queued flag. Frame runs once per frame:
 * it follows scene changes, steps the incremental art loader, builds the panel, consumes the
 * queued toggle and animates the panel, whose clicks reach Select to change the key colour or the
 * mask of visible layers. Just before each recognised level camera culls, BeforeCamera sorts the
 * level's renderers into layer bits, switches off those outside the mask and repaints the camera
 * clear and a keyed cover over sky or water. AfterCamera rolls back the camera, renderer and
 * material changes, while HUD canvases hidden during keying stay off until RestoreHud. An
 * exception in Frame tears the panel down and resets the layers, and a later G press retries the
 * build.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BoplYoutubeTools
{
    /// <summary>
    /// All state lives in instance fields of the single object Install creates. The static instance
    /// field stops a second install and is cleared again by Stop.
    /// </summary>
    internal sealed class ToolsRuntime
    {
        /// <summary>
        /// Backdrop fill set by the first two panel buttons. With Off, the game's own clear is kept
        /// unless the background layer is hidden, in which case DrawBackdrop clears to black.
        /// </summary>
        private enum KeyColour
        {
            Off = 0,
            Green = 1,
            Blue = 2
        }

        private static ToolsRuntime instance;
        /// <summary>
        /// Flags used for every reflected lookup below, so both private and public, instance and
        /// static fields are found. GetField yields null for a name that isn't there, and each use
        /// checks for that before reading.
        /// </summary>
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Bits combined in the visible masks. Classify returns one of these bits or 0, and because
        /// 0 shares no bit with any mask, a renderer of category 0 is always hidden while filtering
        /// is on.
        /// </summary>
        private const int Effects = 1, Abilities = 2, Platforms = 4, Water = 8, Background = 16, PlayerLayer = 32, Icons = 64;
        /// <summary>
        /// All seven bits together, 127. A visible mask equal to this with no key colour means
        /// nothing is filtered.
        /// </summary>
        private const int AllLayers = Effects | Abilities | Platforms | Water | Background | PlayerLayer | Icons;
        /// <summary>
        /// Reflected fields that RoundActive, IsolatePlayers and ColourTransfer use to reach the
        /// player's sprite renderer and, in online games, the session object's in-progress flag.
        /// </summary>
        private static readonly FieldInfo SpriteField = typeof(SlimeController).GetField("spriteRen", Fields);
        private static readonly FieldInfo Session = typeof(GameSessionHandler).GetField("selfRef", Fields);
        private static readonly FieldInfo Playing = typeof(GameSessionHandler).GetField("gameInProgress", Fields);
        /// <summary>
        /// Shader property IDs are computed once here. DrawBackdrop reads them from the material of
        /// the water surface to get its colour and the height of its horizon.
        /// </summary>
        private static readonly int WaterColourId = Shader.PropertyToID("_WaterColor");
        private static readonly int HorizonId = Shader.PropertyToID("_WorldHorizonHeight");
        private static readonly int OffsetId = Shader.PropertyToID("_ReflH");
        private static readonly Color Ink = new Color32(29, 33, 62, 255);
        /// <summary>
        /// Row labels of the layer panel. Row i of the button arrays shows layers[i - 3] and
        /// toggles layerBits[i - 3], so this array and layerBits must keep the same length and
        /// order.
        /// </summary>
        private static readonly string[] layers = { "Show Bopl", "Show abilities", "Show effects", "Show projectiles", "Show platforms", "Show water", "Show background" };
        /// <summary>
        /// Parallel to layers. The row labelled projectiles toggles the Abilities bit and the row
        /// labelled abilities toggles Icons, so a label and the name of its bit do not always
        /// match.
        /// </summary>
        private static readonly int[] layerBits = { PlayerLayer, Icons, Effects, Abilities, Platforms, Water, Background };
        private static readonly Color Orange = new Color(1f, 0.558984f, 0.108491f);
        private static readonly Color Rim = new Color(0.641509f, 0.360476f, 0.10591f);
        private static readonly Color Navy = new Color32(21, 85, 130, 255);
        private static readonly Color Sky = new Color32(32, 153, 238, 255);
        /// <summary>
        /// Reflected private fields that hold renderers belonging to abilities, teleport targets
        /// and platforms made by an ability. They are all gathered into bodies so that they follow
        /// the player layer.
        /// </summary>
        private static readonly FieldInfo Destination = typeof(TeleportedObjectEffect).GetField("objectToReActivate", Fields);
        private static readonly FieldInfo DashFrame = typeof(Dash).GetField("SmearFrame", Fields);
        private static readonly FieldInfo Hand = typeof(Beam).GetField("handRenderer", Fields);
        private static readonly FieldInfo Tip = typeof(MagnetGun).GetField("magnetTOPRen", Fields);
        private static readonly FieldInfo Magnet = typeof(MagnetGun).GetField("magnetRen", Fields);
        private static readonly FieldInfo Battery = typeof(MagnetGun).GetField("batteryRen", Fields);
        private static readonly FieldInfo Created = typeof(PlatformTransform).GetField("platform", Fields);
        private static readonly FieldInfo Phase = typeof(PlatformTransform).GetField("state", Fields);
        /// <summary>
        /// Win32 calls. They catch G even when the Input System keyboard misses it, and they count
        /// a press only while this process owns the foreground window.
        /// </summary>
        [DllImport("user32.dll", ExactSpelling = true)]
        private static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll", ExactSpelling = true)]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", ExactSpelling = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint owner);
        private ManualLogSource Logger;
        /// <summary>
        /// State of G at the previous Poll. Only the change from up to down sets queued, which
        /// stays set until Frame consumes it once the panel is prepared.
        /// </summary>
        private bool gHeld;
        private bool queued;
        /// <summary>
        /// Log-once flags, so repeated frames or failures write a single line each.
        /// </summary>
        private bool loggedInput;
        private bool loggedPress;
        private bool inputError;
        /// <summary>
        /// Recomputed on every Frame. It gates the green and blue buttons and their hover glow, and
        /// it is true only when the panel is open or a key colour is on, and a round is running.
        /// </summary>
        private bool canKey;
        private Sprite off;
        private Sprite on;
        private Sprite greyOff;
        private Sprite greyOn;
        /// <summary>
        /// Time.frameCount of the last Frame body. It lets the many callers share one run per
        /// frame.
        /// </summary>
        private int lastFrame = -1;
        /// <summary>
        /// Reusable buffers refilled by GetRootGameObjects and GetComponentsInChildren on every
        /// scan, so scans allocate no new lists. Restore empties them.
        /// </summary>
        private readonly List<GameObject> roots = new List<GameObject>();
        private readonly List<Renderer> renderers = new List<Renderer>();
        private readonly List<Canvas> canvases = new List<Canvas>();
        /// <summary>
        /// Root canvases that this code disabled. RestoreHud enables them again.
        /// </summary>
        private readonly List<Canvas> hiddenHud = new List<Canvas>();
        private readonly List<Ability> forms = new List<Ability>();
        private readonly List<Texture2D> artwork = new List<Texture2D>();
        private readonly Sprite[] normal = new Sprite[2];
        private readonly Sprite[] grey = new Sprite[2];
        private readonly List<SlimeController> players = new List<SlimeController>();
        /// <summary>
        /// Renderers that belong to players, their abilities and teleport copies of them. Visible
        /// judges these by the player bit and does not use Classify.
        /// </summary>
        private readonly HashSet<Renderer> bodies = new HashSet<Renderer>();
        private readonly uint processId = (uint)Process.GetCurrentProcess().Id;
        /// <summary>
        /// Renderers forced off for the camera now rendering. UndoCamera turns exactly these back
        /// on.
        /// </summary>
        private readonly List<Renderer> hidden = new List<Renderer>();
        private readonly List<Sprite> slices = new List<Sprite>();
        private KeyColour mode = KeyColour.Off;
        /// <summary>
        /// Frame of the last scan. The value -1 forces BeforeCamera to scan again.
        /// </summary>
        private int scannedFrame = -1;
        /// <summary>
        /// Renderers outside the mask found by the last scan. Each camera hides only those on
        /// layers it draws.
        /// </summary>
        private readonly List<Renderer> excluded = new List<Renderer>();
        private readonly List<TeleportedObjectEffect> playerCopies = new List<TeleportedObjectEffect>();
        private ConfigEntry<bool> diagnostics;
        /// <summary>
        /// Clear flags and colour of the camera now being altered. They are saved in BeforeCamera
        /// and written back by UndoCamera.
        /// </summary>
        private Camera savedCamera;
        private int savedMask;
        private Scene scannedLevel;
        private SpriteRenderer cover;
        private Sprite keyPixel;
        private Color savedColour;
        private CameraClearFlags savedClear;
        private Scene scene;
        private bool inLevel;
        private bool open;
        private bool failed;
        /// <summary>
        /// Panel tween. progress runs from 0 (hidden) to 1 (open) and may briefly pass 1 while
        /// opening; start and end bound the current tween, and a duration of 0 means no tween is
        /// running.
        /// </summary>
        private float progress;
        private float start;
        private float end;
        private float elapsed;
        private float duration;
        private RectTransform root;
        private RectTransform panel;
        private RectTransform pointer;
        private CanvasGroup opacity;
        private Sprite plate;
        private Sprite box;
        private Sprite cross;
        private TMP_FontAsset font;
        private Sprite capsule;
        /// <summary>
        /// Button index 0 is green, 1 is blue, 2 is close and 3 onward are the layer rows. checks
        /// has no entry at 2, and fills and titles are filled only for the rows.
        /// </summary>
        private readonly Image[] buttons = new Image[3 + layers.Length];
        private readonly Image[] checks = new Image[3 + layers.Length];
        /// <summary>
        /// Hover glow per button, from 0 to 1, eased toward its target in Animate.
        /// </summary>
        private readonly float[] heat = new float[3 + layers.Length];
        /// <summary>
        /// Button under the mouse when the current press began, or -1 for none.
        /// </summary>
        private int pressed = -1;
        private readonly Image[] highlights = new Image[3];
        private readonly Image[] fills = new Image[3 + layers.Length];
        private readonly TextMeshProUGUI[] titles = new TextMeshProUGUI[3 + layers.Length];
        private TextMeshProUGUI heading;
        /// <summary>
        /// Two copies of the layer state: visible, previous and solo apply now, while the other
        /// fields hold the set for the other side of the Off/keyed switch, and SwitchMode swaps
        /// them. Install calls ResetLayers, which replaces these starting values.
        /// </summary>
        private int visible = PlayerLayer;
        private int previous = PlayerLayer;
        private int otherVisible = AllLayers;
        private int otherPrevious = AllLayers;
        private readonly Sprite[] orangeArt = new Sprite[3];
        /// <summary>
        /// Assets enumerator that is partway through. Frame advances it by one step per frame and
        /// ClearUI disposes it.
        /// </summary>
        private IEnumerator<int> loading;
        private bool prepared;
        /// <summary>
        /// Unscaled time of the next BindStyle retry, made while the preferred font or capsule art
        /// is still missing.
        /// </summary>
        private float retryFont;
        /// <summary>
        /// Cache of Classify results per renderer. It is cleared on a scene change and whenever it
        /// grows past 2048 entries.
        /// </summary>
        private readonly Dictionary<Renderer, int> categories = new Dictionary<Renderer, int>();
        private int solo;
        private int otherSolo;
        /// <summary>
        /// Water renderers found by the first scan of a level. They are kept until ChangeScene
        /// resets them.
        /// </summary>
        private Renderer waterSurface;
        private Renderer waterGradient;
        private readonly List<TeleportedObjectEffect> transfers = new List<TeleportedObjectEffect>();
        /// <summary>
        /// Original material of each teleport copy whose material was swapped for the current
        /// camera. UndoCamera restores and clears it.
        /// </summary>
        private readonly Dictionary<SpriteRenderer, Material> transferMaterials = new Dictionary<SpriteRenderer, Material>();
        /// <summary>
        /// Which mouse button began the current press, so the release is read from that same
        /// button.
        /// </summary>
        private bool rightPress;
        /// <summary>
        /// True when keying or when any layer is hidden. When false, Frame and BeforeCamera leave
        /// the scene untouched.
        /// </summary>
        private bool Filtering { get { return mode != KeyColour.Off || visible != AllLayers; } }
        /// <summary>
        /// Creates the single instance and subscribes its callbacks; a second call does nothing.
        /// </summary>
        internal static void Install(ManualLogSource log, ConfigEntry<bool> debug)
        {
            if (instance != null)
            {
                return;
            }
            // Logger and diagnostics are set before ResetLayers and ChangeScene run, because
            // ChangeScene reads diagnostics.
            instance = new ToolsRuntime { Logger = log, diagnostics = debug };
            instance.ResetLayers();
            instance.ChangeScene(SceneManager.GetActiveScene());
            Application.quitting += instance.Stop;
            // Poll runs after each input update and Frame runs before rendering, while the camera
            // hooks surround each camera's culling and rendering.
            InputSystem.onAfterUpdate += instance.Poll;
            Application.onBeforeRender += instance.Frame;
            Camera.onPreCull += instance.BeforeCamera;
            Camera.onPostRender += instance.AfterCamera;
            log.LogInfo("BoplYoutubeTools 1.0.0 loaded. G toggles the panel.");
        }
        /// <summary>
        /// Undoes Install on quit. Restore runs before the backdrop and panel are destroyed so that
        /// hidden renderers and canvases come back on.
        /// </summary>
        private void Stop()
        {
            Application.quitting -= Stop;
            InputSystem.onAfterUpdate -= Poll;
            Application.onBeforeRender -= Frame;
            Camera.onPreCull -= BeforeCamera;
            Camera.onPostRender -= AfterCamera;
            Restore();
            if (cover != null)
            {
                Object.Destroy(cover.gameObject);
            }
            if (keyPixel != null)
            {
                Object.Destroy(keyPixel);
            }
            ClearUI();
            instance = null;
        }
        /// <summary>
        /// Stops a half-finished load, then destroys the panel and every sprite and texture this
        /// code created. With prepared false, Frame loads and builds again when its conditions next
        /// hold.
        /// </summary>
        private void ClearUI()
        {
            if (loading != null)
            {
                loading.Dispose();
            }
            loading = null;
            prepared = false;
            if (root != null)
            {
                Object.Destroy(root.gameObject);
            }
            root = null;
            foreach (var item in slices)
            {
                if (item != null)
                {
                    Object.Destroy(item);
                }
            }
            slices.Clear();
            foreach (var item in artwork)
            {
                if (item != null)
                {
                    Object.Destroy(item);
                }
            }
            artwork.Clear();
            open = false;
            progress = end = duration = 0f;
            pressed = -1;
        }
        /// <summary>
        /// True only when the foreground window belongs to this process. A zero handle or a failed
        /// thread lookup, which returns 0, counts as unfocused.
        /// </summary>
        private bool Focused()
        {
            uint owner;
            IntPtr window = GetForegroundWindow();
            return window != IntPtr.Zero && GetWindowThreadProcessId(window, out owner) != 0 && owner == processId;
        }
        private void Poll()
        {
            try
            {
                Keyboard keyboard = Keyboard.current;
                // Key code 0x47 is the Win32 virtual key for G, and bit 0x8000 of the result is
                // set while the key is down; either source counts as held.
                bool held = (keyboard != null && keyboard.gKey.isPressed) || (GetAsyncKeyState(0x47) & 0x8000) != 0;
                // Focus is checked only on the down edge, and gHeld is still updated, so holding G
                // while the window regains focus does not fire.
                if (held && !gHeld && Focused())
                {
                    queued = true;
                }
                gHeld = held;
            }
            catch (Exception exception)
            {
                // Only the first failure is logged; later polls keep failing quietly.
                if (!inputError)
                {
                    Logger.LogWarning("G polling failed: " + exception.Message);
                }
                inputError = true;
            }
        }
        /// <summary>
        /// Drops all per-scene state when the active scene changes. Mode and layer masks are kept,
        /// so a key colour carries into the next scene.
        /// </summary>
        private void ChangeScene(Scene next)
        {
            Restore();
            categories.Clear();
            waterSurface = null;
            waterGradient = null;
            retryFont = 0f;
            scene = next;
            canKey = false;
            // Only scenes with build index 5 or more count as levels; BeforeCamera applies the
            // same bound to camera scenes.
            inLevel = next.IsValid() && next.buildIndex >= 5;
            failed = false;
            pressed = -1;
            if (diagnostics != null && diagnostics.Value)
            {
                Logger.LogInfo("Scene " + next.name + ", key " + mode);
            }
        }
        /// <summary>
        /// Tells whether a round is running. Offline rounds use the game's stop flag, and online
        /// rounds read the session handler's private in-progress field through reflection, giving
        /// false if either field is missing.
        /// </summary>
        private bool RoundActive()
        {
            if (!inLevel || !scene.isLoaded || !GameSession.IsInitialized() || GameSession.inMenus || GameSessionHandler.GameIsPaused)
            {
                return false;
            }
            if (!GameLobby.isOnlineGame)
            {
                return !Updater.gameHasStopped;
            }
            object owner = Session == null ? null : Session.GetValue(null);
            return owner != null && Playing != null && (bool)Playing.GetValue(owner);
        }
        /// <summary>
        /// Called from onBeforeRender and again from every BeforeCamera. The frame-count check
        /// makes the body run once per frame, whichever comes first.
        /// </summary>
        private void Frame()
        {
            if (lastFrame == Time.frameCount)
            {
                return;
            }
            lastFrame = Time.frameCount;
            try
            {
                // Polls here as well as from the input callback, so the G edge is sampled at least
                // once per rendered frame.
                Poll();
                Scene active = SceneManager.GetActiveScene();
                if (active != scene)
                {
                    ChangeScene(active);
                }
                if (!loggedInput && active.buildIndex > 0)
                {
                    loggedInput = true;
                    Logger.LogInfo("G listener active in " + active.name);
                }
                // Loading starts once a scene past index 0 is loaded, or sooner if G is pressed.
                // After a failure it waits for a new G press. One MoveNext per frame spreads
                // decoding and tinting over several frames.
                if (!prepared && (!failed || queued) && active.isLoaded && (active.buildIndex > 0 || queued))
                {
                    if (loading == null)
                    {
                        loading = Assets().GetEnumerator();
                    }
                    if (!loading.MoveNext())
                    {
                        loading.Dispose();
                        loading = null;
                        // The panel is built hidden and inactive. prepared stops further loading
                        // and lets a queued press through.
                        Build();
                        opacity.alpha = 0f;
                        root.gameObject.SetActive(false);
                        prepared = true;
                    }
                }
                if (queued && prepared)
                {
                    queued = false;
                    // Focus is checked again because the press may have been queued many frames
                    // earlier while art was still loading.
                    if (Focused())
                    {
                        if (!loggedPress || diagnostics.Value)
                        {
                            Logger.LogInfo("G detected in " + active.name);
                        }
                        loggedPress = true;
                        Toggle();
                    }
                }
                canKey = (open || mode != KeyColour.Off) && RoundActive();
                // Everything is undone when nothing is filtered, or outside levels except scene
                // index 4. HUD canvases alone come back while keying is off or the game is paused.
                if (!Filtering || (!inLevel && active.buildIndex != 4))
                {
                    Restore();
                }
                else if (mode == KeyColour.Off || GameSessionHandler.GameIsPaused)
                {
                    RestoreHud();
                }
                // Keeps animating while open and also while a closing tween runs, so the panel can
                // slide out before being deactivated.
                if (open || progress > 0f || duration > 0f)
                {
                    Animate();
                }
            }
            catch (Exception exception)
            {
                // The panel and layers are reset and the error is logged once. failed then blocks
                // rebuilding until G is pressed again.
                if (!failed)
                {
                    Logger.LogError("Panel reset. Press G to retry. " + exception);
                }
                failed = true;
                queued = false;
                ResetLayers();
                Restore();
                ClearUI();
            }
        }
        /// <summary>
        /// Carries out a click. Index 2 closes, row buttons change layers (right-click isolates),
        /// and the key buttons work only while canKey holds.
        /// </summary>
        private void Select(int index, bool right)
        {
            if (index == 2)
            {
                Toggle();
                return;
            }
            if (index >= 3)
            {
                // Example: index 5 is the third row, layerBits[2] = Effects.
                SetLayer(layerBits[index - 3], right);
                if (diagnostics.Value)
                {
                    Logger.LogInfo("Layers " + visible);
                }
                return;
            }
            if (!canKey)
            {
                return;
            }
            KeyColour next = index == 0 ? KeyColour.Green : KeyColour.Blue;
            // Clicking the active colour turns keying off. Going from Green to Blue switches
            // straight across, so SwitchMode does not swap the layer sets.
            SwitchMode(mode == next ? KeyColour.Off : next);
            if (mode == KeyColour.Off)
            {
                Restore();
            }
            if (diagnostics.Value)
            {
                Logger.LogInfo("Screen " + mode);
            }
        }
        /// <summary>
        /// Off-mode starts with every layer shown and keyed mode starts with only players shown,
        /// with no row isolated in either.
        /// </summary>
        private void ResetLayers()
        {
            mode = KeyColour.Off;
            visible = previous = AllLayers;
            otherVisible = otherPrevious = PlayerLayer;
            solo = otherSolo = 0;
        }
        /// <summary>
        /// Each side of the Off/keyed switch keeps its own mask. Example after ResetLayers: turning
        /// Green on swaps visible from 127 to PlayerLayer (32), and turning it off swaps 127 back
        /// in.
        /// </summary>
        private void SwitchMode(KeyColour next)
        {
            if ((mode == KeyColour.Off) != (next == KeyColour.Off))
            {
                int mask = visible;
                int last = previous;
                int selected = solo;
                visible = otherVisible;
                previous = otherPrevious;
                solo = otherSolo;
                otherVisible = mask;
                otherPrevious = last;
                otherSolo = selected;
            }
            mode = next;
            // Forces a fresh scan, so exclusions and HUD hiding follow the new mode on the next
            // camera.
            scannedFrame = -1;
        }
        /// <summary>
        /// Left-click flips one bit; right-click shows that layer alone or undoes isolation.
        /// Example: visible 127, right-click Water → previous 127 and visible 8; right-click
        /// Platforms → visible 4 with previous still 127; right-click Platforms again → visible
        /// 127.
        /// </summary>
        private void SetLayer(int bit, bool isolate)
        {
            if (isolate)
            {
                if (solo == bit)
                {
                    visible = previous;
                    solo = 0;
                }
                else
                {
                    if (solo == 0)
                    {
                        previous = visible;
                    }
                    solo = visible = bit;
                }
                return;
            }
            // A plain toggle ends isolation and keeps the isolated mask as its base. Example: from
            // solo 8, left-click Platforms gives visible 8 ^ 4 = 12.
            solo = 0;
            visible ^= bit;
        }
        /// <summary>
        /// Reads a renderer held in a reflected field of source and adds it to bodies. A missing
        /// component, a missing field or a non-renderer value is skipped.
        /// </summary>
        private void Keep(Component source, FieldInfo field)
        {
            if (source == null || field == null)
            {
                return;
            }
            Renderer renderer = field.GetValue(source) as Renderer;
            if (renderer != null)
            {
                bodies.Add(renderer);
            }
        }
        /// <summary>
        /// Adds an ability's own sprite and its helper renderers to bodies, plus the platform a
        /// PlatformTransform has made, so these follow the player layer and not Classify.
        /// </summary>
        private void IncludeForm(Ability form)
        {
            SpriteRenderer sprite = form.GetComponent<SpriteRenderer>();
            if (sprite != null)
            {
                bodies.Add(sprite);
            }
            Keep(form.GetComponent<Dash>(), DashFrame);
            Keep(form.GetComponent<Beam>(), Hand);
            MagnetGun magnet = form.GetComponent<MagnetGun>();
            if (magnet != null)
            {
                Keep(magnet, Tip);
                Keep(magnet, Magnet);
                Keep(magnet, Battery);
            }
            PlatformTransform transform = form.GetComponent<PlatformTransform>();
            if (transform == null || Created == null || Phase == null)
            {
                return;
            }
            // The phase is read as an integer, and when it equals 3 the created platform is not
            // added.
            int state = Convert.ToInt32(Phase.GetValue(transform));
            if (state == 3)
            {
                return;
            }
            ResizablePlatform platform = Created.GetValue(transform) as ResizablePlatform;
            if (platform == null)
            {
                return;
            }
            Renderer platformSprite = platform.GetComponent<SpriteRenderer>();
            if (platformSprite != null)
            {
                bodies.Add(platformSprite);
            }
        }
        /// <summary>
        /// Counts a teleport effect as part of the player only when its target carries a
        /// PlayerBody, SlimeController or Ability. Its sprite then joins bodies and the effect is
        /// kept for ColourTransfer.
        /// </summary>
        private void IncludeTransfer(TeleportedObjectEffect transfer)
        {
            if (transfer == null || Destination == null)
            {
                return;
            }
            Component target = Destination.GetValue(transfer) as Component;
            if (target == null || (target.GetComponent<PlayerBody>() == null && target.GetComponent<SlimeController>() == null && target.GetComponent<Ability>() == null))
            {
                return;
            }
            SpriteRenderer drawn = transfer.GetComponent<SpriteRenderer>();
            if (drawn == null)
            {
                return;
            }
            bodies.Add(drawn);
            playerCopies.Add(transfer);
        }
        /// <summary>
        /// For the current camera, gives a player's teleport copy the material of its target's
        /// sprite, so the copy is drawn like the player; UndoCamera restores the original.
        /// </summary>
        private void ColourTransfer(TeleportedObjectEffect transfer)
        {
            if (transfer == null)
            {
                return;
            }
            Component target = Destination.GetValue(transfer) as Component;
            SpriteRenderer drawn = transfer.GetComponent<SpriteRenderer>();
            if (target == null || drawn == null)
            {
                return;
            }
            SpriteRenderer source = target.GetComponent<SpriteRenderer>();
            SlimeController slime = target.GetComponent<SlimeController>();
            // A slime without its own SpriteRenderer falls back to the renderer held in its
            // reflected field.
            if (source == null && slime != null && SpriteField != null)
            {
                source = SpriteField.GetValue(slime) as SpriteRenderer;
            }
            // Skipping copies already recorded keeps a borrowed material from ever being stored as
            // the one to restore.
            if (source == null || source.sharedMaterial == null || transferMaterials.ContainsKey(drawn))
            {
                return;
            }
            transferMaterials.Add(drawn, drawn.sharedMaterial);
            drawn.sharedMaterial = source.sharedMaterial;
        }
        /// <summary>
        /// Maps a renderer to one layer bit, or to 0 to hide it whenever filtering is on. The first
        /// rule that matches wins, so order matters: a TrailRenderer on layer 9 becomes Effects
        /// before the Abilities layer test is reached.
        /// </summary>
        private static int Classify(Renderer r)
        {
            int layer = r.gameObject.layer;
            string name = r.name;
            if (layer == 13 || name.StartsWith("AbilityReady", StringComparison.Ordinal) || r.GetComponentInParent<AbilityReadyIndicator>() != null || r.GetComponentInParent<DynamicAbilityPickup>() != null)
            {
                return Icons;
            }
            if (layer == 5)
            {
                return 0;
            }
            if (r.GetComponentInParent<FlammableSmoke>() != null || layer == 22)
            {
                return Effects;
            }
            if (r.GetComponentInParent<ResizablePlatform>() != null || r.GetComponentInParent<Boulder>() != null || name.StartsWith("Boulder", StringComparison.Ordinal))
            {
                return Platforms;
            }
            if (name == "boulder_dummy" || (r.transform.parent != null && r.transform.parent.name == "boulder_dummy"))
            {
                return Platforms;
            }
            if (r is SpriteRenderer && (r.GetComponent<DeathEffect2>() != null || r.GetComponent<MeteorSmear>() != null))
            {
                return PlayerLayer;
            }
            if (layer == 4 || layer == 17 || layer == 25)
            {
                return Water;
            }
            // Particle systems on layer 20 skip this rule and, if nothing later matches, end up as
            // Background through the last line.
            if (layer == 15 || layer == 18 || layer == 19 || layer == 27 || (layer != 20 && r is ParticleSystemRenderer) || r is TrailRenderer)
            {
                return Effects;
            }
            if (layer == 9 || layer == 10 || layer == 16 || layer == 21 || layer == 23 || layer == 24)
            {
                return Abilities;
            }
            if (name.StartsWith("FadeInOnLoad") || name.StartsWith("FadeOut_gameEnded") || name.StartsWith("AimIndicator"))
            {
                return 0;
            }
            if (name.StartsWith("bgDeathEffect"))
            {
                return PlayerLayer;
            }
            if (name.StartsWith("WaterDeathEffect") || name.StartsWith("ExplosionWaterSplash"))
            {
                return Effects;
            }
            // Grass under an Item counts as an ability, and otherwise as a platform.
            if (name.StartsWith("AnimatedGrass") || layer == 11)
            {
                return r.GetComponentInParent<Item>() != null ? Abilities : Platforms;
            }
            // Walks from the renderer up through its parents; the nearest ancestor whose name
            // matches decides. A "Water" ancestor counts as background only for renderers on layer
            // 20.
            for (Transform current = r.transform; current != null; current = current.parent)
            {
                string ancestor = current.name;
                if (ancestor == "LevelWater" || ancestor == "WaterGradient" || ancestor == "WaveEffects" || ancestor == "ReflectiveWater")
                {
                    return Water;
                }
                if (ancestor == "Water" && layer == 20)
                {
                    return Background;
                }
                if (ancestor == "Background" || ancestor == "Background (1)" || ancestor == "BG" || ancestor == "Background_SNOW" || ancestor == "SpaceBG" || ancestor == "stars" || ancestor == "stars2")
                {
                    return Background;
                }
            }
            return layer == 20 ? Background : Effects;
        }
        /// <summary>
        /// Decides whether a renderer stays drawn under the current mask, classifying it once and
        /// caching the result.
        /// </summary>
        private bool Visible(Renderer r)
        {
            if (bodies.Contains(r))
            {
                // Example: a platform made by an ability is in bodies, so with visible = Platforms
                // (4) it stays drawn while the player sprites, which lack ResizablePlatform, are
                // hidden.
                return (visible & PlayerLayer) != 0 || ((visible & Platforms) != 0 && r.GetComponent<ResizablePlatform>() != null);
            }
            int category;
            if (!categories.TryGetValue(r, out category))
            {
                category = Classify(r);
                categories[r] = category;
            }
            return (visible & category) != 0;
        }
        /// <summary>
        /// Canvases in scene index 4 or belonging to the winner and ability-select screens are
        /// never hidden by keying.
        /// </summary>
        private static bool ResultsCanvas(Canvas canvas)
        {
            return canvas.gameObject.scene.buildIndex == 4 || canvas.name.StartsWith("WinnerTriangleCanvas", StringComparison.Ordinal) || canvas.name.StartsWith("AbilitySelectCanvas", StringComparison.Ordinal) || canvas.GetComponent<WinnerTriangleCanvas>() != null;
        }
        /// <summary>
        /// Rebuilds the exclusion list for one level scene in two passes. The first gathers
        /// player-owned renderers into bodies, and it must finish before the second, because
        /// Visible checks bodies. The second classifies every active renderer and, while keying
        /// outside pause, disables root HUD canvases.
        /// </summary>
        private void IsolatePlayers(Scene level)
        {
            bodies.Clear();
            excluded.Clear();
            playerCopies.Clear();
            // Caps the cache so renderers destroyed mid-level don't pile up; everything is
            // classified again afterwards.
            if (categories.Count > 2048)
            {
                categories.Clear();
            }
            level.GetRootGameObjects(roots);
            foreach (GameObject root in roots)
            {
                if (!root.activeInHierarchy)
                {
                    continue;
                }
                root.GetComponentsInChildren(false, players);
                foreach (SlimeController player in players)
                {
                    if (player == null)
                    {
                        continue;
                    }
                    SpriteRenderer sprite = SpriteField == null ? null : SpriteField.GetValue(player) as SpriteRenderer;
                    if (sprite == null)
                    {
                        sprite = player.GetComponent<SpriteRenderer>();
                    }
                    if (sprite != null)
                    {
                        bodies.Add(sprite);
                    }
                }
                root.GetComponentsInChildren(false, forms);
                foreach (Ability form in forms)
                {
                    if (form != null)
                    {
                        IncludeForm(form);
                    }
                }
                root.GetComponentsInChildren(false, transfers);
                foreach (TeleportedObjectEffect transfer in transfers)
                {
                    IncludeTransfer(transfer);
                }
            }
            foreach (GameObject root in roots)
            {
                if (!root.activeInHierarchy)
                {
                    continue;
                }
                root.GetComponentsInChildren(false, renderers);
                foreach (Renderer renderer in renderers)
                {
                    // Renderers already off are skipped, so those the game hides never enter the
                    // exclusion list.
                    if (renderer == null || renderer.forceRenderingOff)
                    {
                        continue;
                    }
                    // The first matching water renderers are kept for the rest of the scene,
                    // because ChangeScene alone clears them.
                    if (waterSurface == null && renderer.gameObject.layer == 4 && renderer.name == "ReflectiveWater")
                    {
                        waterSurface = renderer;
                    }
                    if (waterGradient == null && renderer.gameObject.layer == 20 && renderer.name == "WaterGradient")
                    {
                        waterGradient = renderer;
                    }
                    if (!Visible(renderer))
                    {
                        excluded.Add(renderer);
                    }
                }
                // HUD hiding applies only while keying and not paused; otherwise Frame's
                // RestoreHud brings canvases back.
                if (mode == KeyColour.Off || GameSessionHandler.GameIsPaused)
                {
                    continue;
                }
                root.GetComponentsInChildren(false, canvases);
                foreach (Canvas canvas in canvases)
                {
                    // Only enabled root canvases are disabled, and each is recorded once, so
                    // RestoreHud re-enables exactly what this code turned off.
                    if (canvas == null || !canvas.enabled || !canvas.isRootCanvas || ResultsCanvas(canvas) || hiddenHud.Contains(canvas))
                    {
                        continue;
                    }
                    hiddenHud.Add(canvas);
                    canvas.enabled = false;
                }
            }
        }

        /// <summary>
        /// Runs before every camera culls. It touches only the recognised main, background,
        /// reflection and water-effect cameras of level scenes, and everything it changes is undone
        /// by AfterCamera or the next UndoCamera.
        /// </summary>
        private void BeforeCamera(Camera camera)
        {
            Frame();
            if (!Filtering || camera == null)
            {
                return;
            }
            string name = camera.name;
            bool main = name == "Main Camera";
            bool background = name == "BackgroundCamera";
            bool reflective = name == "ReflectiveCamera";
            bool effect = name == "platform+WaterMaskCamera" || name.StartsWith("WaveCam", StringComparison.Ordinal);
            if (!main && !background && !reflective && !effect)
            {
                return;
            }
            Scene cameraScene = camera.gameObject.scene;
            // Camera scenes below index 5 are left alone, matching the level bound used in
            // ChangeScene.
            if (!cameraScene.IsValid() || !cameraScene.isLoaded || cameraScene.buildIndex < 5)
            {
                return;
            }
            try
            {
                // Rolls back whatever a previous camera left altered before its own values are
                // saved, so the saved values are always the game's own.
                UndoCamera();
                savedCamera = camera;
                savedClear = camera.clearFlags;
                savedColour = camera.backgroundColor;
                savedMask = camera.cullingMask;
                // Scans once per frame per scene, and all recognised cameras of that frame share
                // the result.
                if (scannedFrame != Time.frameCount || scannedLevel != cameraScene)
                {
                    IsolatePlayers(cameraScene);
                    scannedFrame = Time.frameCount;
                    scannedLevel = cameraScene;
                }
                foreach (Renderer renderer in excluded)
                {
                    // Renderers already off are skipped so UndoCamera won't switch on something
                    // the game disabled, and so are layers this camera's culling mask leaves out.
                    if (renderer == null || renderer.forceRenderingOff || (savedMask & (1 << renderer.gameObject.layer)) == 0)
                    {
                        continue;
                    }
                    hidden.Add(renderer);
                    renderer.forceRenderingOff = true;
                }
                // Only when players are shown and effects hidden. Example: visible =
                // PlayerLayer|Water gives 32 & 33 = 32, so copies are recoloured, while 127 gives
                // 33 and they are not.
                if ((main || reflective) && (visible & (PlayerLayer | Effects)) == PlayerLayer)
                {
                    foreach (TeleportedObjectEffect transfer in playerCopies)
                    {
                        ColourTransfer(transfer);
                    }
                }
                if (main || background)
                {
                    DrawBackdrop(camera, main);
                }
            }
            catch (Exception exception)
            {
                // A failure during camera setup turns keying off and shows every layer again, so a
                // broken state never persists into later frames.
                ResetLayers();
                Restore();
                Logger.LogError("Screen disabled: " + exception);
            }
        }
        /// <summary>
        /// Sets the clear colour for the main or background camera and, when only one of background
        /// and water is shown, covers the other's region with the key colour.
        /// </summary>
        private void DrawBackdrop(Camera camera, bool main)
        {
            bool background = (visible & Background) != 0;
            bool liquid = (visible & Water) != 0 && waterSurface != null;
            // Black is the fill when keying is off; it is used only when the background layer is
            // hidden.
            Color key = mode == KeyColour.Green ? Color.green : mode == KeyColour.Blue ? Color.blue : Color.black;
            Material water = waterSurface == null ? null : waterSurface.sharedMaterial;
            // The background camera only fills its clear with the water colour when water is shown
            // without a background, so the region behind the water isn't left empty.
            if (!main)
            {
                if (liquid && !background && water != null && water.HasProperty(WaterColourId))
                {
                    camera.clearFlags = CameraClearFlags.SolidColor;
                    camera.backgroundColor = water.GetColor(WaterColourId);
                }
                return;
            }
            if (mode != KeyColour.Off || !background)
            {
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = key;
            }
            // A cover is needed only when exactly one of background and water is shown. With no
            // water surface in the scene, nothing is covered.
            if (waterSurface == null || background == liquid)
            {
                return;
            }
            // The water line comes first from the top of the gradient renderer, then from the
            // horizon minus the reflection offset in the water material, and last from
            // SceneBounds.WaterHeight.
            float line = (float)SceneBounds.WaterHeight;
            if (waterGradient != null && waterGradient.bounds.size.y > 0f)
            {
                line = waterGradient.bounds.max.y;
            }
            else if (water != null && water.HasProperty(HorizonId) && water.HasProperty(OffsetId))
            {
                line = water.GetFloat(HorizonId) - water.GetFloat(OffsetId);
            }
            // With the background hidden the cover sits above the line; with the water hidden it
            // sits below.
            CoverRegion(camera, line, !background, key);
        }
        /// <summary>
        /// Stretches one keyed sprite from the water line past the camera edge. Example:
        /// orthographic size 10, aspect 1.78, camera at y 0, line -5: width 29.8, sprite 59.6 wide
        /// and 34.8 tall, centred at 12.4 when above, so it spans -5 to 29.8.
        /// </summary>
        private void CoverRegion(Camera camera, float line, bool above, Color key)
        {
            if (cover == null)
            {
                GameObject host = new GameObject("BoplYoutubeTools Backdrop");
                // The host is hidden, not saved, and moved out of the level scene, so
                // IsolatePlayers never scans or hides it.
                host.hideFlags = HideFlags.HideAndDontSave;
                host.layer = 5;
                Object.DontDestroyOnLoad(host);
                cover = host.AddComponent<SpriteRenderer>();
                cover.enabled = false;
                Texture2D pixel = Texture2D.whiteTexture;
                if (keyPixel == null)
                {
                    // Pixels per unit equal to the texture width make the sprite one world unit
                    // wide, so localScale gives its size in world units.
                    keyPixel = Sprite.Create(pixel, new Rect(0f, 0f, pixel.width, pixel.height), new Vector2(0.5f, 0.5f), pixel.width, 0u, SpriteMeshType.FullRect);
                }
                cover.sprite = keyPixel;
            }
            // Sorted just above the water surface, so the cover draws over the water and
            // everything sorted below it.
            cover.sortingLayerID = waterSurface.sortingLayerID;
            cover.sortingOrder = waterSurface.sortingOrder + 100;
            cover.color = key;
            Vector3 position = camera.transform.position;
            float width = camera.orthographicSize * (1f + camera.aspect) + 2f;
            float height = Mathf.Abs(position.y - line) + width;
            cover.transform.position = new Vector3(position.x, line + (above ? 0.5f : -0.5f) * height, waterSurface.transform.position.z);
            cover.transform.localScale = new Vector3(width * 2f, height, 1f);
            cover.enabled = true;
        }
        /// <summary>
        /// Restores only the camera BeforeCamera altered; other cameras pass through unchanged.
        /// </summary>
        private void AfterCamera(Camera camera)
        {
            if (camera == savedCamera)
            {
                UndoCamera();
            }
        }
        /// <summary>
        /// Reverses every per-camera change: the clear settings, the cover, the borrowed teleport
        /// materials and the renderers forced off. It is safe to call when nothing was changed.
        /// </summary>
        private void UndoCamera()
        {
            if (savedCamera != null)
            {
                savedCamera.clearFlags = savedClear;
                savedCamera.backgroundColor = savedColour;
            }
            if (cover != null && cover.enabled)
            {
                cover.enabled = false;
            }
            savedCamera = null;
            foreach (var pair in transferMaterials)
            {
                if (pair.Key != null)
                {
                    pair.Key.sharedMaterial = pair.Value;
                }
            }
            transferMaterials.Clear();
            foreach (Renderer renderer in hidden)
            {
                if (renderer != null)
                {
                    renderer.forceRenderingOff = false;
                }
            }
            hidden.Clear();
        }
        private void RestoreHud()
        {
            foreach (Canvas canvas in hiddenHud)
            {
                if (canvas != null)
                {
                    canvas.enabled = true;
                }
            }
            hiddenHud.Clear();
        }
        /// <summary>
        /// Full reset of filtering effects and scan buffers. The scan is forced to run again and
        /// HUD canvases come back on.
        /// </summary>
        private void Restore()
        {
            UndoCamera();
            RestoreHud();
            scannedFrame = -1;
            excluded.Clear();
            playerCopies.Clear();
            roots.Clear();
            bodies.Clear();
            renderers.Clear();
            players.Clear();
            forms.Clear();
            transfers.Clear();
            canvases.Clear();
        }
        /// <summary>
        /// Cuts a 9-sliced sprite at 400 pixels per unit and records it so ClearUI destroys it.
        /// </summary>
        private Sprite Slice(Texture2D texture, int x, int y, int width, int height, int inset)
        {
            if (texture == null)
            {
                return null;
            }
            Sprite sprite = Sprite.Create(texture, new Rect(x, y, width, height), new Vector2(0.5f, 0.5f), 400f, 0u, SpriteMeshType.FullRect, new Vector4(inset, inset, inset, inset));
            slices.Add(sprite);
            return sprite;
        }
        /// <summary>
        /// Loads one embedded PNG into a new texture. A missing or undecodable resource throws,
        /// which ends loading through Frame's catch.
        /// </summary>
        private Texture2D Decode(string name, bool readable)
        {
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // The texture is recorded before loading so ClearUI destroys it even when loading
            // throws.
            artwork.Add(texture);
            using (Stream stream = typeof(ToolsRuntime).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Missing panel art " + name);
                }
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // Readable textures keep a CPU copy so Assets can read their pixels; others
                    // release it after upload.
                    if (!ImageConversion.LoadImage(texture, reader.ReadBytes((int)stream.Length), !readable))
                    {
                        throw new InvalidOperationException("Invalid panel art " + name);
                    }
                }
            }
            return texture;
        }
        /// <summary>
        /// Turns a texture, or a same-sized copy holding the given pixels, into a whole-image
        /// sprite.
        /// </summary>
        private Sprite Art(Texture2D texture, Color32[] pixels)
        {
            if (pixels != null)
            {
                Texture2D tinted = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
                artwork.Add(tinted);
                tinted.SetPixels32(pixels);
                // Uploads without mipmaps and drops the CPU copy, since these copies are never
                // read back.
                tinted.Apply(false, true);
                texture = tinted;
            }
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            return Slice(texture, 0, 0, texture.width, texture.height, 0);
        }
        /// <summary>
        /// Prepares panel art in small steps; each yield ends one Frame's share of the work. Images
        /// 0 and 1 are the key buttons, 2 is close, and 3 and 4 are the off and on checks.
        /// </summary>
        private IEnumerable<int> Assets()
        {
            BindStyle();
            yield return 0;
            plate = Art(Decode("menu.png", false), null);
            yield return 0;
            string[] names = { "green.png", "blue.png", "close.png", "off.png", "on.png" };
            for (int i = 0; i < names.Length; i++)
            {
                Texture2D source = Decode(names[i], true);
                yield return 0;
                Color32[] input = source.GetPixels32();
                // After the pixels are copied, the source is made non-readable. Later Art calls
                // only take its size from it.
                source.Apply(false, true);
                Sprite original = Art(source, null);
                if (i < 2)
                {
                    normal[i] = original;
                }
                else if (i == 2)
                {
                    cross = original;
                }
                else if (i == 3)
                {
                    off = original;
                }
                else
                {
                    on = original;
                }
                // Hover art in orange is built only for the three top buttons, and grey art for
                // every image except close.
                Color32[] hot = i < 3 ? new Color32[input.Length] : null;
                Color32[] muted = i != 2 ? new Color32[input.Length] : null;
                for (int p = 0; p < input.Length; p++)
                {
                    // Yields every 131072 pixels on large images, so one frame never tints a whole
                    // large texture.
                    if (p % 131072 == 0 && input.Length > 131072)
                    {
                        yield return 0;
                    }
                    Color32 pixel = input[p];
                    // Transparent pixels are left at the arrays' default zero, which is also
                    // transparent.
                    if (pixel.a == 0)
                    {
                        continue;
                    }
                    if (muted != null)
                    {
                        // Integer luma whose weights sum to 256, so the shift divides by 256.
                        // Example: pure red (255,0,0) gives 54*255>>8 = 53.
                        byte luma = (byte)((54 * pixel.r + 183 * pixel.g + 19 * pixel.b) >> 8);
                        muted[p] = new Color32(luma, luma, luma, pixel.a);
                    }
                    if (hot == null)
                    {
                        continue;
                    }
                    if (i == 2)
                    {
                        // Close hover keeps red and scales green and blue from it. Example: r 255
                        // gives (255,143,28).
                        hot[p] = new Color32(pixel.r, (byte)(143 * pixel.r / 255), (byte)(28 * pixel.r / 255), pixel.a);
                        continue;
                    }
                    int ramp;
                    if (i == 0)
                    {
                        // ramp measures how far the button's own colour channel rises past its
                        // threshold, capped at 60, and strength is how dark the red channel is,
                        // capped at 201. Example: green pixel (0,187,0) gives ramp 60 and strength
                        // 201, so (255,143,28), while white gives strength 0 and stays white.
                        ramp = Math.Min(60, Math.Max(0, pixel.g - 127));
                    }
                    else
                    {
                        ramp = Math.Min(60, Math.Max(0, pixel.b - 130));
                    }
                    int strength = Math.Min(201, 255 - pixel.r);
                    hot[p] = new Color32((byte)(255 - (91 - 91 * ramp / 60) * strength / 201), (byte)(255 - (163 - 51 * ramp / 60) * strength / 201), (byte)(255 - 227 * strength / 201), pixel.a);
                }
                if (hot != null)
                {
                    orangeArt[i] = Art(source, hot);
                }
                yield return 0;
                if (i < 2)
                {
                    grey[i] = Art(source, muted);
                }
                if (i == 3)
                {
                    greyOff = Art(source, muted);
                }
                if (i == 4)
                {
                    greyOn = Art(source, muted);
                }
                yield return 0;
            }
        }
        /// <summary>
        /// Finds the game's capsule and box art and preferred font among loaded assets. Animate
        /// calls it again until they appear.
        /// </summary>
        private void BindStyle()
        {
            if (capsule == null)
            {
                foreach (Texture2D texture in Resources.FindObjectsOfTypeAll<Texture2D>())
                {
                    // A texture counts as the source sheet only when its name and exact size both
                    // match, so another texture of that name is ignored.
                    if (texture.name != "charSelect_Components" || texture.width != 1869 || texture.height != 1086)
                    {
                        continue;
                    }
                    capsule = Sprite.Create(texture, new Rect(910, 586 - 89, 88, 24), new Vector2(0.5f, 0.5f), 50f, 0u, SpriteMeshType.FullRect, new Vector4(13, 11, 13, 11));
                    slices.Add(capsule);
                    box = Slice(texture, 1558, 685, 90, 91, 39);
                    break;
                }
            }
            foreach (TMP_FontAsset candidate in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (candidate == null)
                {
                    continue;
                }
                // The preferred font name ends the search at once; the two fallback names are
                // taken but searching goes on, and the TMP default is the last choice.
                if (candidate.name == "en_se_de_fr_it_es")
                {
                    font = candidate;
                    break;
                }
                if (candidate.name == "Dynamic_en_se_fallbacks" || candidate.name == "stroke_en_se_de_fr_it_es")
                {
                    font = candidate;
                }
            }
            if (font == null)
            {
                font = TMP_Settings.defaultFontAsset;
            }
            // Logs only before Build, since heading is still null then, so the retries in Animate
            // add no lines.
            if (diagnostics.Value && heading == null)
            {
                Logger.LogInfo("Capsule " + (capsule != null) + ", font " + (font == null ? "default" : font.name));
            }
        }
        /// <summary>
        /// Creates a UI node parented without keeping world position, sized and placed in its
        /// parent's anchor space.
        /// </summary>
        private RectTransform Node(Transform parent, string label, float x, float y, float w, float h)
        {
            GameObject node = new GameObject(label, typeof(RectTransform));
            RectTransform transform = (RectTransform)node.transform;
            transform.SetParent(parent, false);
            transform.sizeDelta = new Vector2(w, h);
            transform.anchoredPosition = new Vector2(x, y);
            return transform;
        }
        /// <summary>
        /// Builds an Image that ignores raycasts; sprites with a border draw 9-sliced.
        /// </summary>
        private Image Shape(Transform parent, string label, Sprite sprite, Color colour, float x, float y, float width, float height)
        {
            Image image = Node(parent, label, x, y, width, height).gameObject.AddComponent<Image>();
            image.raycastTarget = false;
            image.sprite = sprite;
            if (sprite != null && sprite.border != Vector4.zero)
            {
                image.type = Image.Type.Sliced;
            }
            image.color = colour;
            return image;
        }
        private TextMeshProUGUI Label(Transform parent, string value, int size, float x, float y, float w, Color colour)
        {
            // The text box is 1.6 times the font size tall and doesn't wrap, so long labels
            // overflow rather than break.
            TextMeshProUGUI text = Node(parent, value, x, y, w, size * 1.6f).gameObject.AddComponent<TextMeshProUGUI>();
            text.raycastTarget = false;
            if (font != null)
            {
                text.font = font;
            }
            text.fontSize = size;
            text.enableWordWrapping = false;
            text.alignment = TextAlignmentOptions.Center;
            text.color = colour;
            text.text = value;
            return text;
        }
        /// <summary>
        /// Builds the overlay panel once, from the sprites Assets prepared, and must run after
        /// loading finishes.
        /// </summary>
        private void Build()
        {
            root = Node(null, "BoplYoutubeTools", 0, 0, 0, 0);
            Object.DontDestroyOnLoad(root.gameObject);
            Canvas canvas = root.gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sort order near the top keeps the panel above the game's own overlay canvases.
            canvas.sortingOrder = short.MaxValue - 7;
            CanvasScaler scaler = root.gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Scaling follows screen height only, so the panel keeps its proportions against a
            // 1080-pixel-tall reference.
            scaler.matchWidthOrHeight = 1f;
            panel = Node(root, "Tools", 0f, 0f, 561.66f, 921.36f);
            // Anchored to the right middle. Animate's x of -281 is about half the panel width, so
            // the panel sits flush with the right edge.
            panel.anchorMin = panel.anchorMax = new Vector2(1f, 0.5f);
            opacity = panel.gameObject.AddComponent<CanvasGroup>();
            opacity.blocksRaycasts = false;
            Shape(panel, "Menu", plate, Color.white, 0f, 0f, 561.66f, 921.36f);
            for (int i = 0; i < 3; i++)
            {
                bool close = i == 2;
                float width = close ? 80f : 350f;
                float height = close ? 76f : 106f;
                // Green sits at y 257, blue at 154 and close at -388; the close button alone has
                // no check.
                Image button = Shape(panel, close ? "Close" : i == 0 ? "Green Screen" : "Blue Screen", close ? cross : normal[i], Color.white, 2f, close ? -388f : 257f - 103f * i, width, height);
                buttons[i] = button;
                highlights[i] = Shape(button.transform, "Hover", orangeArt[i], Color.clear, 0f, 0f, width, height);
                if (!close)
                {
                    checks[i] = Shape(button.transform, "Toggle", off, Color.white, 111f, 0f, 76f, 73f);
                }
            }
            heading = Label(panel, "Screen Layers", 36, 2f, 73f, 420f, Color.white);
            for (int i = 3; i < buttons.Length; i++)
            {
                // Rows are 56 apart from y 16 down, so the seventh row sits at -320.
                buttons[i] = Shape(panel, layers[i - 3], capsule, Navy, 2f, 16f - 56f * (i - 3), 380f, 48f);
                Transform row = buttons[i].transform;
                fills[i] = Shape(row, "Fill", capsule, Sky, 0f, 0f, 372f, 40f);
                fills[i].pixelsPerUnitMultiplier = 1.2f;
                titles[i] = Label(row, layers[i - 3], 26, -23f, 0f, 296f, Navy);
                checks[i] = Shape(row, "Toggle", off, Color.white, 147f, 0f, 48f, 46f);
            }
            // A drawn pointer used while the system cursor is hidden; Animate moves it and shows
            // it.
            pointer = Shape(root, "Pointer", box, Ink, 0f, 0f, 20f, 20f).rectTransform;
            Shape(pointer, "Dot", box, Color.white, 0f, 0f, 13f, 13f);
        }
        /// <summary>
        /// Opens or closes the panel with a fresh tween. If the panel was torn down, it clears and
        /// re-queues the press so Frame rebuilds and then toggles.
        /// </summary>
        private void Toggle()
        {
            if (root == null)
            {
                ClearUI();
                queued = true;
                return;
            }
            root.gameObject.SetActive(true);
            open = !open;
            pressed = -1;
            // Starting from the current progress lets a close during the opening slide reverse
            // smoothly from where it is.
            start = progress;
            end = open ? 1f : 0f;
            elapsed = 0f;
            duration = open ? 0.43f : 0.21f;
        }
        /// <summary>
        /// Runs the tween, hit-tests the mouse and repaints every button once per frame.
        /// </summary>
        private void Animate()
        {
            // Retries styling every three seconds while the preferred font or capsule is still
            // missing, then reapplies whatever was found to the built rows.
            if (font == null || font.name != "en_se_de_fr_it_es" || capsule == null)
            {
                if (Time.unscaledTime >= retryFont)
                {
                    retryFont = Time.unscaledTime + 3f;
                    BindStyle();
                    if (font != null)
                    {
                        heading.font = font;
                    }
                    for (int row = 3; row < buttons.Length; row++)
                    {
                        if (font != null)
                        {
                            titles[row].font = font;
                        }
                        if (capsule != null)
                        {
                            buttons[row].sprite = capsule;
                            fills[row].sprite = capsule;
                            buttons[row].type = Image.Type.Sliced;
                            fills[row].type = Image.Type.Sliced;
                        }
                    }
                }
            }
            float delta = Time.unscaledDeltaTime;
            if (duration > 0f)
            {
                elapsed += delta;
                float raw = Mathf.Clamp01(elapsed / duration);
                float step = raw - 1f;
                // Opening eases past 1 and settles back: at raw 0.8, step -0.2 gives 1 + 0.04*0.88
                // ≈ 1.035. Closing uses smoothstep, which runs from 0 to 1 without overshoot.
                float eased = open ? 1f + step * step * (2.35f * step + 1.35f) : raw * raw * (3f - 2f * raw);
                progress = Mathf.LerpUnclamped(start, end, eased);
                if (raw >= 1f)
                {
                    duration = 0f;
                    progress = end;
                }
            }
            // The panel is deactivated once fully closed, which also ends Frame's calls to
            // Animate.
            if (!open && duration == 0f)
            {
                root.gameObject.SetActive(false);
                return;
            }
            // progress 0 puts the panel 1020 units below; alpha reaches 1 at progress ≈ 0.69.
            panel.anchoredPosition = new Vector2(-281f, -1020f * (1f - progress));
            opacity.alpha = Mathf.Clamp01(progress * 1.45f);
            Mouse mouse = Mouse.current;
            // Input is accepted only once the panel is mostly open, a mouse exists and the game
            // window has focus.
            bool active = open && progress > 0.85f && mouse != null && Focused();
            Vector2 position = active ? mouse.position.ReadValue() : Vector2.zero;
            int hovered = -1;
            if (active)
            {
                for (int i = 0; i < buttons.Length; i++)
                {
                    // Key buttons can't be hovered or clicked while keying is unavailable.
                    if (i < 2 && !canKey)
                    {
                        continue;
                    }
                    // When buttons overlap, the one with the highest index wins.
                    if (RectTransformUtility.RectangleContainsScreenPoint(buttons[i].rectTransform, position, null))
                    {
                        hovered = i;
                    }
                }
            }
            pointer.gameObject.SetActive(active && !Cursor.visible);
            Vector2 local;
            if (active && RectTransformUtility.ScreenPointToLocalPointInRectangle(root, position, null, out local))
            {
                pointer.anchoredPosition = local;
            }
            if (!active)
            {
                pressed = -1;
            }
            else
            {
                if (mouse.rightButton.wasPressedThisFrame || mouse.leftButton.wasPressedThisFrame)
                {
                    rightPress = mouse.rightButton.wasPressedThisFrame;
                    // Right-clicks on the three top buttons are ignored, so only layer rows take
                    // the isolate action.
                    pressed = rightPress && hovered < 3 ? -1 : hovered;
                }
                if (rightPress ? mouse.rightButton.wasReleasedThisFrame : mouse.leftButton.wasReleasedThisFrame)
                {
                    // A click fires only when release happens over the same button the press began
                    // on.
                    if (pressed >= 0 && pressed == hovered)
                    {
                        Select(pressed, rightPress);
                    }
                    pressed = -1;
                }
            }
            for (int i = 0; i < buttons.Length; i++)
            {
                // Glow moves at 10 per second, so it reaches full in 0.1 s.
                heat[i] = Mathf.MoveTowards(heat[i], hovered == i ? 1f : 0f, delta * 10f);
                float h = i >= 2 || canKey ? heat[i] : 0f;
                if (i < 3)
                {
                    highlights[i].color = new Color(1f, 1f, 1f, h);
                }
                if (i < 2)
                {
                    buttons[i].sprite = canKey ? normal[i] : grey[i];
                }
                if (i != 2)
                {
                    bool selected = i < 2 ? mode == (i == 0 ? KeyColour.Green : KeyColour.Blue) : (visible & layerBits[i - 3]) != 0;
                    // Layer checks always use the coloured art, while key checks go grey when
                    // keying is unavailable.
                    checks[i].sprite = i >= 3 || canKey ? selected ? on : off : selected ? greyOn : greyOff;
                }
                if (i >= 3)
                {
                    bool soloing = solo == layerBits[i - 3];
                    // An isolated row's border turns white instead of navy, and hover blends
                    // border, fill and label toward orange and white.
                    buttons[i].color = Color.Lerp(soloing ? Color.white : Navy, Rim, h);
                    fills[i].color = Color.Lerp(Sky, Orange, h);
                    titles[i].color = Color.Lerp(Navy, Color.white, h);
                }
                // Hover enlarges a button by up to 5.5% and a press shrinks it by 8%.
                buttons[i].transform.localScale = Vector3.one * (1f + heat[i] * 0.055f - (pressed == i ? 0.08f : 0f));
            }
        }
    }
}
