// Stand-in for the host game's grabbable objects and valuables (global namespace): physics objects
// with timed overrides, impact detectors whose Break lowers the value and Heal raises it, and
// valuables whose value the host sets and sends to the clients.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool grabbed;
    public bool grabbedLocal;
    public bool heldByLocalPlayer;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public float massOriginal = 1f;
    public bool isValuable;
    public bool isNonValuable;
    public bool isCart;
    public bool isPlayer;
    public bool isEnemy;
    public bool hasValuableDiscoverCustom;
    public ValuableDiscoverCustom valuableDiscoverCustom;

    /// <summary>
    /// Active overrides (zero gravity, mass, material, drag, fragility, grab disable) with the time
    /// they have left.
    /// </summary>
    public readonly TimedOverrides overrides = new TimedOverrides();
    public PhysicMaterial materialOverride;

    private void Awake() => rb = GetComponent<Rigidbody>();
    private void Update() => overrides.Tick(Time.deltaTime);

    public void OverrideZeroGravity(float time) => overrides.Set("zeroGravity", 1f, time);
    public void OverrideMass(float value, float time) => overrides.Set("mass", value, time);
    public void OverrideDrag(float value, float time) => overrides.Set("drag", value, time);
    public void OverrideFragility(float multiplier) => overrides.Set("fragility", multiplier, float.MaxValue);

    public void OverrideMaterial(PhysicMaterial material, float time)
    {
        materialOverride = material;
        overrides.Set("material", 1f, time);
    }

    /// <summary>
    /// Everyone holding the object lets go, and it can't be grabbed until the time runs out.
    /// </summary>
    public void OverrideGrabDisable(float time)
    {
        foreach (PhysGrabber grabber in playerGrabbing.ToArray()) grabber.Release();
        overrides.Set("grabDisable", 1f, time);
    }

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        if (rb != null) rb.velocity = Vector3.zero;
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool isValuable;
    public bool inCart;
    public float fragilityMultiplier = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(float valueLost, Vector3 contactPoint, int breakLevel)
    {
        ValuableObject valuable = GetComponent<ValuableObject>();
        if (valuable != null) valuable.dollarValueCurrent = Mathf.Max(0f, valuable.dollarValueCurrent - valueLost);
    }

    /// <summary>
    /// Restores a share of the original value, never past it.
    /// </summary>
    public void Heal(float healPercent, Vector3 healingPoint)
    {
        ValuableObject valuable = GetComponent<ValuableObject>();
        if (valuable != null) valuable.dollarValueCurrent = Mathf.Min(valuable.dollarValueOriginal, valuable.dollarValueCurrent + valuable.dollarValueOriginal * healPercent);
    }
}

public class ValuableObject : MonoBehaviour
{
    /// <summary>
    /// The value the game rolls for this valuable when the host sets it.
    /// </summary>
    public float dollarValueBase;
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    public bool dollarValueSet;
    public bool discovered;
    public PhotonView photonView;
    public PhysGrabObject physGrabObject;
    public PhysGrabObjectImpactDetector impactDetector;
    public Rigidbody rb;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        rb = GetComponent<Rigidbody>();
        if (physGrabObject != null) physGrabObject.isValuable = true;
        if (impactDetector != null) impactDetector.isValuable = true;
    }

    /// <summary>
    /// The host sets the value and sends it to everyone through DollarValueSetRPC.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DollarValueSetLogic()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) DollarValueSetRPC(dollarValueBase);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DollarValueSetRPC(float value)
    {
        dollarValueOriginal = value;
        dollarValueCurrent = value;
        dollarValueSet = true;
    }

    /// <summary>
    /// True when this call discovered the valuable, false when it already was.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Discover()
    {
        if (discovered) return false;
        discovered = true;
        return true;
    }
}

public class ValuableDiscoverCustom : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public Color colorCorner;
    public Color colorMiddle;
    public float waitTime;
}
