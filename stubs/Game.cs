/*
 * Stand-in for the game's own classes that the plug-in reads, with the fields it reads by
 * reflection under exactly those names. They hold state only; the runner sets it.
 */
using UnityEngine;

public static class GameSession
{
    public static bool inMenus;
    private static bool initialized;

    public static bool IsInitialized()
    {
        return initialized;
    }
}

public sealed class GameSessionHandler : MonoBehaviour
{
    public static bool GameIsPaused;
    private static GameSessionHandler selfRef;
    private bool gameInProgress;

    private void Awake()
    {
        selfRef = this;
    }
}

public static class GameLobby
{
    public static bool isOnlineGame;
}

public static class Updater
{
    public static bool gameHasStopped;
}

public static class SceneBounds
{
    public static float WaterHeight = -4f;
}

public sealed class SlimeController : MonoBehaviour
{
    public SpriteRenderer spriteRen;
}

public sealed class PlayerBody : MonoBehaviour { }

public sealed class Ability : MonoBehaviour { }

public sealed class Dash : MonoBehaviour
{
    private SpriteRenderer SmearFrame;
}

public sealed class Beam : MonoBehaviour
{
    private SpriteRenderer handRenderer;
}

public sealed class MagnetGun : MonoBehaviour
{
    private SpriteRenderer magnetTOPRen;
    private SpriteRenderer magnetRen;
    private SpriteRenderer batteryRen;
}

public sealed class PlatformTransform : MonoBehaviour
{
    private ResizablePlatform platform;
    private int state;
}

public sealed class ResizablePlatform : MonoBehaviour { }

public sealed class TeleportedObjectEffect : MonoBehaviour
{
    private MonoBehaviour objectToReActivate;
}

public sealed class AbilityReadyIndicator : MonoBehaviour { }

public sealed class DynamicAbilityPickup : MonoBehaviour { }

public sealed class FlammableSmoke : MonoBehaviour { }

public sealed class Boulder : MonoBehaviour { }

public sealed class DeathEffect2 : MonoBehaviour { }

public sealed class MeteorSmear : MonoBehaviour { }

public sealed class Item : MonoBehaviour { }

public sealed class WinnerTriangleCanvas : MonoBehaviour { }
