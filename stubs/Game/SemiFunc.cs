// Stand-in for the host game's helper functions (SemiFunc, global namespace): run state, peer role,
// run currency, players, objects and level points within range, enemy investigation, camera shake,
// cursor and input locks. The host sets the peer role; the rest is read off the live objects.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum PeerRole
{
    Solo,
    Host,
    Client
}

public static class SemiFunc
{
    private static int _runCurrency;
    private static readonly PhysicMaterial SlipperyPlus = new PhysicMaterial("SlipperyPlus");

    /// <summary>
    /// This machine's part in the session: solo, the host (master client) or a client.
    /// </summary>
    public static PeerRole Peer { get; set; } = PeerRole.Solo;

    /// <summary>
    /// The frame in which the game's movement and aiming input were last disabled, and the time
    /// until which the cursor stays unlocked.
    /// </summary>
    public static int InputDisabledFrame { get; private set; } = -1;
    public static float CursorUnlockedUntil { get; private set; } = -1f;

    public static bool IsMultiplayer() => Peer != PeerRole.Solo;
    public static bool IsMasterClient() => Peer == PeerRole.Host;
    public static bool IsMasterClientOrSingleplayer() => Peer != PeerRole.Client;

    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.LevelType.Level;
    public static bool RunIsShop() => RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.LevelType.Shop;
    public static bool IsMainMenu() => RunManager.instance == null || RunManager.instance.levelCurrent == RunManager.LevelType.MainMenu;

    public static int StatGetRunCurrency() => _runCurrency;
    public static void StatSetRunCurrency(int value) => _runCurrency = value;

    public static List<PlayerAvatar> PlayerGetAll() => Object.FindObjectsOfType<PlayerAvatar>().ToList();

    public static PlayerAvatar PlayerAvatarLocal() => Object.FindObjectsOfType<PlayerAvatar>().FirstOrDefault(p => p.isLocal);

    public static PlayerAvatar PlayerGetNearestPlayerAvatarWithinRange(float range, Vector3 position, bool doRaycastCheck, LayerMask layerMask) =>
        Object.FindObjectsOfType<PlayerAvatar>()
            .Where(p => !p.deadSet && Vector3.Distance(p.transform.position, position) <= range)
            .OrderBy(p => Vector3.Distance(p.transform.position, position))
            .FirstOrDefault();

    /// <summary>
    /// A player sees a point within range that lies within 60 degrees of where they face.
    /// </summary>
    public static bool PlayerVisionCheck(Vector3 position, float range, PlayerAvatar player, bool previouslySeen)
    {
        Vector3 toPoint = position - player.transform.position;
        return toPoint.magnitude <= range && Vector3.Dot(player.transform.forward, toPoint.normalized) >= 0.5f;
    }

    public static PhysGrabObject PhysGrabberLocalGetGrabbedPhysGrabObject() =>
        PhysGrabber.instance != null && PhysGrabber.instance.grabbed ? PhysGrabber.instance.grabbedPhysGrabObject : null;

    public static LayerMask LayerMaskGetPhysGrabObject() => new LayerMask { value = 1 << 16 };

    public static List<PhysGrabObject> PhysGrabObjectGetAllWithinRange(float range, Vector3 position, bool doRaycastCheck, LayerMask layerMask, PhysGrabObject ignore) =>
        Object.FindObjectsOfType<PhysGrabObject>()
            .Where(o => o != ignore && Vector3.Distance(o.transform.position, position) <= range)
            .ToList();

    public static List<PhysGrabObject> PhysGrabObjectAllValuablesWithinRange(float range, Vector3 position, bool doRaycastCheck, LayerMask layerMask) =>
        PhysGrabObjectGetAllWithinRange(range, position, doRaycastCheck, layerMask, null).Where(o => o.isValuable).ToList();

    public static List<LevelPoint> LevelPointGetWithinDistance(Vector3 position, float minDistance, float maxDistance) =>
        Object.FindObjectsOfType<LevelPoint>()
            .Where(p => Vector3.Distance(p.transform.position, position) >= minDistance && Vector3.Distance(p.transform.position, position) <= maxDistance)
            .ToList();

    /// <summary>
    /// Every spawned enemy within range goes to investigate the point.
    /// </summary>
    public static void EnemyInvestigate(Vector3 position, float range, bool pathfindOnly)
    {
        foreach (Enemy enemy in Object.FindObjectsOfType<Enemy>())
        {
            if (Vector3.Distance(enemy.transform.position, position) <= range) enemy.investigatePoint = position;
        }
    }

    public static void CameraShakeDistance(Vector3 position, float strength, float time, float distanceMin, float distanceMax)
    {
    }

    public static Camera MainCamera() => Camera.main;

    public static PhysicMaterial PhysicMaterialSlipperyPlus() => SlipperyPlus;

    public static bool NoTextInputsActive() => true;

    public static void CursorUnlock(float time) => CursorUnlockedUntil = Time.time + time;
    public static void InputDisableAiming() => InputDisabledFrame = Time.frameCount;
    public static void InputDisableMovement() => InputDisabledFrame = Time.frameCount;
}

/// <summary>
/// Timed overrides the game keeps on an object (speed, mass, drag...): each holds its value until
/// its time runs out.
/// </summary>
public sealed class TimedOverrides
{
    private readonly Dictionary<string, (float value, float time)> _active = new Dictionary<string, (float, float)>();

    public void Set(string name, float value, float time) => _active[name] = (value, time);

    public bool TryGet(string name, out float value)
    {
        bool found = _active.TryGetValue(name, out var entry);
        value = entry.value;
        return found;
    }

    public void Tick(float deltaTime)
    {
        foreach (string name in _active.Keys.ToList())
        {
            var entry = _active[name];
            if (entry.time - deltaTime <= 0f) _active.Remove(name);
            else _active[name] = (entry.value, entry.time - deltaTime);
        }
    }

    public override string ToString() =>
        string.Join(" ", _active.Select(a => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}={1:0.##}", a.Key, a.Value.value)));
}
