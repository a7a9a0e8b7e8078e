// Stand-in for the host game's players (global namespace): avatars, health, tumbling, the local
// controller and the grabber. They keep what the plug-in does to them so a run can show it. The main
// camera follows the local avatar, and the controller takes the cursor back once its unlock window
// has passed.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public bool isLocal;
    public bool deadSet;
    public bool isGrounded = true;
    public bool isCrouching;
    public bool isCrawling;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;

    /// <summary>
    /// What the plug-in did to this player: flashlight flickers, short glitches and the last push.
    /// </summary>
    public int flashlightFlickers;
    public int glitches;
    public Vector3 lastImpulse;

    private void Awake()
    {
        playerHealth = GetComponent<PlayerHealth>();
        tumble = GetComponent<PlayerTumble>();
    }

    private void Update()
    {
        if (isLocal && Camera.main != null) Camera.main.transform.position = transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    public void FlashlightFlicker(float multiplier) => flashlightFlickers++;
    public void PlayerGlitchShort() => glitches++;
    public void ForceImpulse(Vector3 force) => lastImpulse = force;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex)
    {
        health = Mathf.Clamp(health - damage, 0, maxHealth);
        if (health == 0 && GetComponent<PlayerAvatar>() is PlayerAvatar avatar) avatar.deadSet = true;
    }

    public void HealOther(int healAmount, bool effect) => health = Mathf.Clamp(health + healAmount, 0, maxHealth);
}

public class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;
    public Vector3 lastForce;

    public void TumbleRequest(bool isTumbling, bool playerInput) => this.isTumbling = isTumbling;
    public void TumbleForce(Vector3 force) => lastForce = force;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;
    public bool Crouching;

    /// <summary>
    /// Active speed and voice pitch overrides with the time they have left.
    /// </summary>
    public readonly TimedOverrides overrides = new TimedOverrides();

    private void Awake() => instance = this;
    private void Update()
    {
        overrides.Tick(Time.deltaTime);
        if (Time.time > SemiFunc.CursorUnlockedUntil) (Cursor.visible, Cursor.lockState) = (false, CursorLockMode.Locked);
    }

    public void OverrideSpeed(float speedMulti, float time) => overrides.Set("speed", speedMulti, time);

    public void OverrideVoicePitch(float pitch, float inTime, float outTime, float overrideTime) => overrides.Set("voicePitch", pitch, overrideTime);
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;

    public PlayerAvatar playerAvatar;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public PhysGrabObject currentlyLookingAtPhysGrabObject;

    private void Awake()
    {
        instance = this;
        playerAvatar = GetComponent<PlayerAvatar>();
    }

    /// <summary>
    /// The local player takes hold of the object, letting go of anything held before.
    /// </summary>
    public void Grab(PhysGrabObject target)
    {
        Release();
        grabbed = true;
        grabbedPhysGrabObject = target;
        target.playerGrabbing.Add(this);
        target.grabbed = target.grabbedLocal = target.heldByLocalPlayer = true;
    }

    public void Release()
    {
        if (grabbedPhysGrabObject != null)
        {
            grabbedPhysGrabObject.playerGrabbing.Remove(this);
            bool stillHeld = grabbedPhysGrabObject.playerGrabbing.Count > 0;
            grabbedPhysGrabObject.grabbed = stillHeld;
            grabbedPhysGrabObject.grabbedLocal = grabbedPhysGrabObject.heldByLocalPlayer = false;
        }

        grabbed = false;
        grabbedPhysGrabObject = null;
    }
}
