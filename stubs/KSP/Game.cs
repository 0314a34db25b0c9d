// Stand-in for KSP's game-wide services (FlightGlobals, HighLogic, GameEvents,
// TimeWarp, cameras, screen messages, input locks, toolbar, GameDatabase),
// written for this plug-in; not KSP's code. The host (KSPStandIn.Game) drives them.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public delegate void Callback();

public enum GameScenes { LOADING, MAINMENU, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION }

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    /// <summary>
    /// This is a new, default GUISkin; KSP's HighLogic.Skin is the game's own styled skin.
    /// </summary>
    public static GUISkin Skin { get; } = new GUISkin();
}

public static class FlightGlobals
{
    public static bool ready;
    public static Vessel ActiveVessel;
    public static readonly List<Vessel> Vessels = new List<Vessel>();

    public static Vessel FindVessel(Guid id) => Vessels.Find(v => v != null && v.id == id);

    public static PartPointer GetPartPointerUpwardsCached(GameObject start) => start == null ? null : start.GetComponentInParent<PartPointer>();
    public static Part GetPartUpwardsCached(GameObject start) => start == null ? null : start.GetComponentInParent<Part>();
}

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) => handlers.Add(handler);
    public void Remove(OnEvent handler) => handlers.Remove(handler);
    public void Fire() { foreach (OnEvent handler in handlers.ToArray()) handler(); }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) => handlers.Add(handler);
    public void Remove(OnEvent handler) => handlers.Remove(handler);
    public void Fire(T data) { foreach (OnEvent handler in handlers.ToArray()) handler(data); }
}

public class EventData<T, U>
{
    public delegate void OnEvent(T first, U second);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) => handlers.Add(handler);
    public void Remove(OnEvent handler) => handlers.Remove(handler);
    public void Fire(T first, U second) { foreach (OnEvent handler in handlers.ToArray()) handler(first, second); }
}

public static class GameEvents
{
    public static readonly EventData<Vessel> onVesselChange = new EventData<Vessel>();
    public static readonly EventData<Vessel, Vessel> onVesselSwitching = new EventData<Vessel, Vessel>();
    public static readonly EventData<bool> OnFlightGlobalsReady = new EventData<bool>();
    public static readonly EventVoid onTimeWarpRateChanged = new EventVoid();
    public static readonly EventData<Vessel> onVesselGoOnRails = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselGoOffRails = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselDestroy = new EventData<Vessel>();
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static readonly EventVoid onGUIApplicationLauncherDestroyed = new EventVoid();
}

public static class TimeWarp
{
    public enum Modes { HIGH, LOW }
    public static Modes WarpMode { get; private set; } = Modes.HIGH;
    public static float CurrentRate { get; private set; } = 1f;

    /// <summary>What the player's warp keys do: set mode and rate, then tell the game.</summary>
    public static void SetRate(Modes mode, float rate)
    {
        WarpMode = mode;
        CurrentRate = rate;
        GameEvents.onTimeWarpRateChanged.Fire();
    }
}

public static class Planetarium
{
    internal static double universalTime;
    public static double GetUniversalTime() => universalTime;
}

public static class Krakensbane
{
    // The velocity of the scene's frame, moved there from the active vessel by the host (KSPStandIn/Warp.cs).
    internal static Vector3d frameVelocity;
    public static Vector3d GetFrameVelocity() => frameVelocity;
}

public static class MapView
{
    public static bool MapIsEnabled { get; set; }
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
    public Camera[] cameras = new Camera[0];
}

public class CameraManager : MonoBehaviour
{
    public enum CameraMode { Flight, Map, External, IVA, Internal }
    public static CameraManager Instance;
    public CameraMode currentCameraMode = CameraMode.Flight;
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public class ScreenMessage
{
    public string message;
    public float duration;
    public ScreenMessageStyle style;
}

public static class ScreenMessages
{
    public static readonly List<ScreenMessage> Posted = new List<ScreenMessage>();

    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        ScreenMessage posted = new ScreenMessage { message = message, duration = duration, style = style };
        // The message is only recorded in Posted and logged, never drawn; KSP shows it on screen
        // in the given style for duration seconds.
        Posted.Add(posted);
        Debug.Log("[Screen] " + message);
        return posted;
    }
}

[Flags]
public enum ControlTypes : ulong
{
    None = 0, CAMERACONTROLS = 1, TIMEWARP = 2, THROTTLE = 4, PITCH = 8, ROLL = 16, YAW = 32, STAGING = 64,
    ALL_SHIP_CONTROLS = THROTTLE | PITCH | ROLL | YAW | STAGING
}

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static void SetControlLock(ControlTypes controls, string lockID) => lockStack[lockID] = controls;
    public static void RemoveControlLock(string lockID) => lockStack.Remove(lockID);
    public static bool IsLocked(ControlTypes controls)
    {
        foreach (ControlTypes locked in lockStack.Values)
            if ((locked & controls) != 0) return true;
        return false;
    }
}

public class GameDatabase
{
    public static GameDatabase Instance { get; } = new GameDatabase();
    public string root = "GameData";
    readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

    /// <summary>A texture from GameData/URL.png, sized from its PNG header; null when there is none.</summary>
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        string path = Path.Combine(root, url + ".png");
        if (textures.TryGetValue(path, out Texture2D known) && known != null) return known;
        if (!File.Exists(path)) return null;
        // Only the PNG's IHDR width and height are read, as big-endian integers. The texture gets
        // that size but no image data, and asNormalMap is ignored. KSP's GetTexture returns
        // textures that GameDatabase loaded from GameData at startup.
        byte[] header = new byte[24];
        using (FileStream file = File.OpenRead(path)) file.Read(header, 0, header.Length);
        int width = header[16] << 24 | header[17] << 16 | header[18] << 8 | header[19];
        int height = header[20] << 24 | header[21] << 16 | header[22] << 8 | header[23];
        Texture2D texture = new Texture2D(Math.Max(1, width), Math.Max(1, height)) { name = url };
        return textures[path] = texture;
    }
}

public class VesselLabel : MonoBehaviour { }

namespace KSP.UI
{
    public class UIMasterController : MonoBehaviour
    {
        public static UIMasterController Instance;
        public bool IsUIShowing = true;
    }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton
    {
        readonly Callback onTrue, onFalse;
        public Texture Texture;
        public bool IsOn { get; private set; }

        internal ApplicationLauncherButton(Callback onTrue, Callback onFalse, Texture texture)
        {
            this.onTrue = onTrue;
            this.onFalse = onFalse;
            Texture = texture;
        }

        public void SetTrue(bool makeCall = true) { IsOn = true; if (makeCall) onTrue?.Invoke(); }
        public void SetFalse(bool makeCall = true) { IsOn = false; if (makeCall) onFalse?.Invoke(); }

        /// <summary>The player's click on the toolbar button.</summary>
        public void Click() { if (IsOn) SetFalse(); else SetTrue(); }
    }

    public class ApplicationLauncher : MonoBehaviour
    {
        [Flags]
        public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32, ALWAYS = 63 }
        public static ApplicationLauncher Instance;
        public static bool Ready;
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            // The hover, hover-out, enable and disable callbacks and visibleInScenes are dropped,
            // and no button is drawn. In KSP, those callbacks run on those events, and the button
            // appears only in the scenes listed.
            ApplicationLauncherButton button = new ApplicationLauncherButton(onTrue, onFalse, texture);
            Buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) => Buttons.Remove(button);
    }
}
