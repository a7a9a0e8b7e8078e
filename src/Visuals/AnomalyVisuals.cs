/*
 * Gives one anomaly object its glowing aura. Initialize stores the definition and a random pulse
 * phase. If auras are enabled, it caches the child mesh renderers and adds a child point light and
 * a child particle emitter, each tuned by anomaly type and tier. Each frame, Update drives a sine
 * pulse into the light's intensity and colour and into the renderers' emission through one reused
 * property block. Instability set from outside speeds up and brightens that pulse. The particle
 * material and its soft-dot texture are static, built on first use and shared by all instances.
 */
using System.Collections.Generic;
using CursedCargo.Data;
using UnityEngine;

namespace CursedCargo.Visuals;

public sealed class AnomalyVisuals : MonoBehaviour
{
    /// <summary>
    /// The property ID is looked up once, so the per-frame SetColor avoids a string lookup.
    /// </summary>
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    /// <summary>
    /// Stays null if no fallback shader exists; the particle emitter is then never built.
    /// </summary>
    private static Material? _sharedParticleMat;
    private static Texture2D? _softDotTexture;

    private AnomalyDefinition? _def;
    private Light? _auraLight;
    private ParticleSystem? _particles;
    private readonly List<Renderer> _renderers = new();
    private MaterialPropertyBlock? _mpb;
    private float _baseLightIntensity;
    private float _baseLightRange;
    private float _pulseSpeed;
    /// <summary>
    /// A random offset of up to about 2π, so anomalies with equal pulse speed do not glow in step.
    /// </summary>
    private float _phaseOffset;
    private float _instability01;

    public void Initialize(AnomalyDefinition def)
    {
        _def = def;
        _phaseOffset = Random.Range(0f, 6.28f);
        _mpb = new MaterialPropertyBlock();

        // When auras are off, no renderer cache, light or particles are built. Update also returns
        // early, so this object gets no aura at all.
        if (!Config.ModConfig.EnableVisualAuras.Value) return;

        CacheRenderers();
        BuildAuraLight();
        BuildParticles();
    }

    public void SetInstabilityVisual(float normalized)
    {
        _instability01 = Mathf.Clamp01(normalized);
    }

    public void BurstParticles(int count)
    {
        if (_particles != null)
            _particles.Emit(count);
    }

    private void CacheRenderers()
    {
        _renderers.Clear();
        // Passing true includes inactive children. Renderers without a shared material are
        // skipped.
        var meshRenderers = GetComponentsInChildren<MeshRenderer>(true);
        foreach (var r in meshRenderers)
        {
            if (r != null && r.sharedMaterial != null)
                _renderers.Add(r);
        }
    }

    private void BuildAuraLight()
    {
        var go = new GameObject("CursedCargo_AuraLight");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = Vector3.up * 0.18f;

        _auraLight = go.AddComponent<Light>();
        _auraLight.type = LightType.Point;
        // The null-forgiving operator holds because Initialize sets _def before calling this.
        _auraLight.color = _def!.PrimaryColor;
        _auraLight.shadows = LightShadows.None;

        // SolarBeacon ignores its tier and gets a much larger, brighter light.
        if (_def.Type == AnomalyType.SolarBeacon)
        {
            _baseLightIntensity = 3.2f;
            _baseLightRange = 11.5f;
            _pulseSpeed = 2.0f;
        }
        else
        {
            _baseLightIntensity = _def.Tier switch
            {
                AnomalyTier.Eldritch => 1.75f,
                AnomalyTier.Volatile => 1.55f,
                AnomalyTier.Rare => 1.25f,
                _ => 0.95f
            };
            _baseLightRange = _def.Tier switch
            {
                AnomalyTier.Eldritch => 4.2f,
                AnomalyTier.Volatile => 3.6f,
                AnomalyTier.Rare => 3.0f,
                _ => 2.4f
            };
            // Compares by the declared order of AnomalyTier: Rare and any tier ordered after it
            // get the faster pulse.
            _pulseSpeed = _def.Tier >= AnomalyTier.Rare ? 4.2f : 2.3f;
        }

        _auraLight.intensity = _baseLightIntensity;
        _auraLight.range = _baseLightRange;
    }

    private void BuildParticles()
    {
        EnsureParticleMaterial();
        if (_sharedParticleMat == null) return;

        var go = new GameObject("CursedCargo_AuraFX");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = Vector3.up * 0.1f;

        _particles = go.AddComponent<ParticleSystem>();
        var main = _particles.main;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.8f);
        main.startSpeed = _def!.Type == AnomalyType.HeliumInfused
            ? new ParticleSystem.MinMaxCurve(0.25f, 0.55f)
            : new ParticleSystem.MinMaxCurve(0.08f, 0.3f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.045f, 0.11f);
        main.maxParticles = 32;
        // World simulation leaves emitted particles behind as the cargo is carried.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Negative gravity makes particles drift upward; HeliumInfused rises faster, matching its
        // faster start speed.
        main.gravityModifier = _def.Type == AnomalyType.HeliumInfused ? -0.18f : -0.04f;
        main.startColor = new ParticleSystem.MinMaxGradient(
            _def.PrimaryColor,
            _def.SecondaryColor);

        var emission = _particles.emission;
        emission.rateOverTime = _def.Tier switch
        {
            AnomalyTier.Eldritch => 12f,
            AnomalyTier.Volatile => 10f,
            AnomalyTier.Rare => 7f,
            _ => 5f
        };

        var shape = _particles.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.28f;

        var size = _particles.sizeOverLifetime;
        size.enabled = true;
        // Each particle shrinks smoothly from full size at birth to zero at death.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0f));

        var renderer = go.GetComponent<ParticleSystemRenderer>();
        if (renderer != null)
        {
            renderer.sharedMaterial = _sharedParticleMat;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
        }
    }

    private void Update()
    {
        if (_def == null || !Config.ModConfig.EnableVisualAuras.Value) return;

        // For example, a base speed of 2.3 at instability 0.5 gives 2.3 + 4.5 = 6.8 radians per
        // second.
        float speed = _pulseSpeed + _instability01 * 9f;
        float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * speed + _phaseOffset);

        if (_auraLight != null)
        {
            float flicker = _def.Type == AnomalyType.VolatileNitro && _instability01 > 0.5f
                ? Random.Range(0.75f, 1.35f)
                : 1f;
            // For example, a base of 1.25 at pulse 1 gives 1.25 × 1.17 ≈ 1.46 with no instability,
            // and 1.25 × 2.07 ≈ 2.59 at full instability. VolatileNitro above half instability
            // also gets a random 0.75 to 1.35 factor each frame.
            _auraLight.intensity = _baseLightIntensity * (0.72f + 0.45f * pulse + _instability01 * 0.9f) * flicker;
            // At most halfway toward the secondary colour, reached at the pulse peak.
            _auraLight.color = Color.Lerp(_def.PrimaryColor, _def.SecondaryColor, pulse * 0.5f);
        }

        if (_mpb != null && _renderers.Count > 0)
        {
            // Ranges from 0.12 (trough, stable) to 0.75 (peak, full instability).
            float emissionScale = 0.12f + 0.18f * pulse + _instability01 * 0.45f;
            var emission = _def.PrimaryColor * emissionScale;
            for (int i = 0; i < _renderers.Count; i++)
            {
                var r = _renderers[i];
                if (r == null) continue;
                // Reading the renderer's current block first means the shared block carries that
                // renderer's other overrides, not the previous renderer's.
                r.GetPropertyBlock(_mpb);
                _mpb.SetColor(EmissionColorId, emission);
                r.SetPropertyBlock(_mpb);
            }
        }
    }

    private void OnDestroy()
    {
        // A null block means Initialize never ran, so no renderer was touched.
        if (_mpb == null) return;
        for (int i = 0; i < _renderers.Count; i++)
        {
            var r = _renderers[i];
            if (r == null) continue;
            // Clearing the block restores the material's own emission.
            r.SetPropertyBlock(null);
        }
    }

    private static void EnsureParticleMaterial()
    {
        if (_sharedParticleMat != null) return;

        if (_softDotTexture == null)
        {
            // A 32×32 alpha falloff with its centre at 15.5. Alpha is (1 − normalized distance)²,
            // so a pixel halfway to the edge gets 0.25, and the corners are fully transparent.
            const int size = 32;
            _softDotTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float center = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - center) / center;
                    float dy = (y - center) / center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - dist);
                    a *= a;
                    _softDotTexture.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            _softDotTexture.Apply();
            _softDotTexture.hideFlags = HideFlags.HideAndDontSave;
        }

        // Shader.Find returns null for a missing shader, so each ?? tries the next candidate.
        var shader =
            Shader.Find("Universal Render Pipeline/Particles/Unlit") ??
            Shader.Find("Particles/Standard Unlit") ??
            Shader.Find("Sprites/Default") ??
            Shader.Find("Legacy Shaders/Particles/Alpha Blended");

        if (shader == null) return;

        var mat = new Material(shader);
        mat.hideFlags = HideFlags.HideAndDontSave;
        mat.mainTexture = _softDotTexture;
        _sharedParticleMat = mat;
        // Some shaders, such as URP particle shaders, sample _BaseMap, so the texture is also
        // bound there when that property exists.
        if (_sharedParticleMat.HasProperty("_BaseMap"))
        {
            _sharedParticleMat.SetTexture("_BaseMap", _softDotTexture);
        }
    }
}
