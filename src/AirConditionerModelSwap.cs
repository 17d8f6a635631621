/*
 * Turns specific air conditioner objects in a Unity scene into animated, sounding units. Wall unit
 * A gets an air-curtain stream and noise, wall unit B and the ceiling unit get a prefab from an
 * asset bundle next to the plugin, and the originals are hidden only once everything is set up.
 * Awake loads the bundles and builds the sounds in code, then installs a Harmony postfix so new
 * units are handled as they start. Update also rescans the whole scene every five seconds. Marker
 * child names and an added AirCurtainCycle keep a unit from being processed twice.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace AirConditionerAlive
{
    /// <summary>
    /// BepInEx plugin that owns every swap. Awake must run before either the Harmony postfix or the
    /// periodic scan can do anything useful.
    /// </summary>
    [BepInPlugin("jalvora.airconditioneralive", "Air Conditioner Alive", "0.2.21")]
    public sealed class AirConditionerModelSwap : BaseUnityPlugin
    {
        /// <summary>
        /// Static so the static Harmony postfix can reach the live plugin. It is set only when
        /// Awake installs the patch and cleared in OnDestroy.
        /// </summary>
        private static AirConditionerModelSwap _active;
        /// <summary>
        /// Harmony instance with its own id, so OnDestroy's UnpatchSelf removes only the patches
        /// this plugin applied.
        /// </summary>
        private Harmony _placementHarmony;
        private AssetBundle _bundle;
        private AssetBundle _ceilingBundle;
        /// <summary>
        /// Prefab named AirConditionerReplacement from the wall bundle. When null, B units are left
        /// alone.
        /// </summary>
        private GameObject _replacementB;
        /// <summary>
        /// Prefab named CeilingAirConditionerReplacement from the ceiling bundle. When null,
        /// ceiling units are skipped in the postfix.
        /// </summary>
        private GameObject _replacementCeiling;
        /// <summary>
        /// Unscaled time at which Update may scan again. It starts at zero, so the first Update
        /// scans at once.
        /// </summary>
        private float _nextScan;
        private AudioClip _hum;
        private AudioClip _airCurtainSound;
        /// <summary>
        /// One particle material shared by every airflow stream, built lazily by EnsureAirMaterial.
        /// </summary>
        private static Material _airMaterial;

        /// <summary>
        /// Postfix on the Start method of the game's AirConditioning component, so units placed
        /// after load are converted without waiting for the next scan.
        /// </summary>
        [HarmonyPatch(typeof(AirConditioning), "Start")]
        private static class AirConditionerPlacementPatch
        {
            private static void Postfix(AirConditioning __instance)
            {
                // Covers the plugin having been destroyed while the patch is still applied.
                if (_active == null) return;

                // Climbs from the component's object to the nearest ancestor (or itself) whose
                // name matches one of the three unit names, because the component may sit on a
                // child of the named root.
                Transform candidate = __instance.transform;
                while (candidate != null &&
                    !IsCeilingAirConditioner(candidate.name) &&
                    !IsWallAirConditionerA(candidate.name) &&
                    !IsWallAirConditionerB(candidate.name))
                {
                    candidate = candidate.parent;
                }

                // Stops for no matching ancestor, for objects outside a loaded scene such as
                // prefab assets, and for anything nested inside a replacement this plugin created.
                if (candidate == null || !candidate.gameObject.scene.IsValid() || IsInsideReplacement(candidate)) return;
                if (IsCeilingAirConditioner(candidate.name))
                {
                    // The ACAlive_CeilingReplacement child is the marker that the unit was already
                    // converted.
                    if (_active._replacementCeiling != null && candidate.Find("ACAlive_CeilingReplacement") == null)
                        _active.TryReplaceCeiling(candidate);
                    return;
                }
                // Wall units go through the same routine as the scan, which does its own duplicate
                // checks for both A and B.
                _active.ScanWallUnits(new[] { candidate });
            }
        }

        /// <summary>
        /// Builds both sounds first so any unit converted later can use them. It then loads each
        /// bundle from the plugin's own folder. A missing file is only a warning, and a bundle
        /// without the expected prefab name leaves that unit type unconverted.
        /// </summary>
        private void Awake()
        {
            _hum = MakeHum();
            _airCurtainSound = MakeAirCurtainSound();
            string folder = System.IO.Path.GetDirectoryName(Info.Location);

            string wallBundlePath = System.IO.Path.Combine(folder, "airconditioner");
            if (System.IO.File.Exists(wallBundlePath))
            {
                _bundle = AssetBundle.LoadFromFile(wallBundlePath);
                if (_bundle == null)
                    Logger.LogError("Could not load airconditioner bundle.");
                else
                {
                    foreach (GameObject prefab in _bundle.LoadAllAssets<GameObject>())
                    {
                        // Exact name match. If several assets share the name, the last one
                        // enumerated wins.
                        if (prefab.name == "AirConditionerReplacement") _replacementB = prefab;
                    }
                    if (_replacementB == null)
                        Logger.LogError("Bundle has no prefab named AirConditionerReplacement.");
                    else
                        Logger.LogInfo("Replacement AC model loaded from " + wallBundlePath);
                }
            }
            else
            {
                Logger.LogWarning("No B model bundle at " + wallBundlePath);
            }

            string ceilingBundlePath = System.IO.Path.Combine(folder, "ceilingairconditioner");
            if (System.IO.File.Exists(ceilingBundlePath))
            {
                _ceilingBundle = AssetBundle.LoadFromFile(ceilingBundlePath);
                if (_ceilingBundle == null)
                    Logger.LogError("Could not load ceilingairconditioner bundle.");
                else
                {
                    foreach (GameObject prefab in _ceilingBundle.LoadAllAssets<GameObject>())
                    {
                        if (prefab.name == "CeilingAirConditionerReplacement") _replacementCeiling = prefab;
                    }
                    if (_replacementCeiling == null)
                        Logger.LogError("Ceiling bundle has no prefab named CeilingAirConditionerReplacement.");
                    else
                        Logger.LogInfo("Ceiling AC model loaded from " + ceilingBundlePath);
                }
            }
            else
            {
                Logger.LogWarning("No ceiling model bundle at " + ceilingBundlePath);
            }

            // The placement hook is installed only when at least one feature has something to work
            // with. Update scanning does not depend on this check.
            if (_replacementCeiling != null || _replacementB != null || _airCurtainSound != null)
            {
                _active = this;
                _placementHarmony = new Harmony("jalvora.airconditioneralive.placement");
                // PatchAll finds AirConditionerPlacementPatch through its HarmonyPatch attribute
                // in this assembly.
                _placementHarmony.PatchAll(typeof(AirConditionerModelSwap).Assembly);
                Logger.LogInfo("Air conditioner placement hook ready");
            }
        }

        private void OnDestroy()
        {
            if (_placementHarmony != null) _placementHarmony.UnpatchSelf();
            if (_active == this) _active = null;
        }

        /// <summary>
        /// Full-scene scans are throttled to one every five seconds. Unscaled time keeps them
        /// running while the game's time scale is zero.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + 5f;
            // Every Transform in the loaded scenes is passed in. The name checks inside
            // ScanWallUnits filter out everything but the wall units.
            ScanWallUnits(FindObjectsByType<Transform>(FindObjectsSortMode.None));
        }

        /// <summary>
        /// Handles wall units only. A units get an air curtain unless they already carry an
        /// AirCurtainCycle, which serves as their done marker. B units are overlaid with the
        /// replacement prefab, fitted to the original's size and position. On every failure path
        /// the half-built replacement is destroyed and the original stays visible, because old
        /// renderers are disabled only as the last step.
        /// </summary>
        private void ScanWallUnits(Transform[] units)
        {
            foreach (Transform unit in units)
            {
                if (IsWallAirConditionerA(unit.name))
                {
                    if (unit.gameObject.scene.IsValid() &&
                        !IsInsideReplacement(unit) &&
                        unit.GetComponent<AirCurtainCycle>() == null)
                        TrySetUpAirCurtain(unit);
                    continue;
                }
                if (_replacementB == null || !IsWallAirConditionerB(unit.name)) continue;
                // An existing ACAlive_Replacement child means this B unit was already converted.
                if (!unit.gameObject.scene.IsValid() || IsInsideReplacement(unit) || unit.Find("ACAlive_Replacement") != null)
                    continue;

                try
                {
                    // Collected before instantiation so the replacement's own renderers are not
                    // measured as part of the original.
                    Renderer[] oldRenderers = unit.GetComponentsInChildren<Renderer>(true);
                    if (!TryGetBounds(oldRenderers, out Bounds oldBounds)) continue;

                    GameObject replacement = Instantiate(_replacementB, unit, false);
                    replacement.name = "ACAlive_Replacement";
                    // Starts from the unit's pivot with no extra rotation or scale, so only the
                    // fit below moves it.
                    replacement.transform.localPosition = Vector3.zero;
                    replacement.transform.localRotation = Quaternion.identity;
                    replacement.transform.localScale = Vector3.one;
                    // Colliders on the overlay are disabled, so the original unit's colliders stay
                    // the only ones.
                    foreach (Collider collider in replacement.GetComponentsInChildren<Collider>(true))
                        collider.enabled = false;

                    Renderer[] replacementRenderers = replacement.GetComponentsInChildren<Renderer>(true);
                    // TryGetBounds ignores disabled renderers, so they are switched on before
                    // measuring.
                    foreach (Renderer renderer in replacementRenderers) renderer.enabled = true;
                    if (!TryGetBounds(replacementRenderers, out Bounds replacementBounds))
                    {
                        Destroy(replacement);
                        Logger.LogWarning("B replacement has no visible mesh; kept the original model.");
                        continue;
                    }

                    // Uniform scale from the ratio of the largest sides. For example, an original
                    // 0.9 long over a prefab 1.8 long gives 0.5. The clamp keeps the factor
                    // between 0.01 and 100.
                    float targetSize = LargestDimension(oldBounds.size);
                    float sourceSize = LargestDimension(replacementBounds.size);
                    float scale = Mathf.Clamp(targetSize / sourceSize, 0.01f, 100f);
                    replacement.transform.localScale = Vector3.one * scale;
                    // Renderer bounds are world-space AABBs, so they must be measured again after
                    // scaling before they can be used for centring.
                    if (!TryGetBounds(replacementRenderers, out replacementBounds))
                    {
                        Destroy(replacement);
                        Logger.LogWarning("B replacement bounds vanished after scaling; kept the original model.");
                        continue;
                    }
                    // Moves the overlay in world space until its bounds centre matches the
                    // original's centre.
                    replacement.transform.position += oldBounds.center - replacementBounds.center;
                    if (!PrepareMaterials(replacementRenderers))
                    {
                        Destroy(replacement);
                        Logger.LogWarning("URP/Lit shader was unavailable; kept the original B model.");
                        continue;
                    }
                    Logger.LogInfo("B bounds: original " + oldBounds.size + " at " + oldBounds.center +
                        ", replacement " + replacementBounds.size + " at " + replacementBounds.center +
                        ", scale " + scale + ", renderers " + replacementRenderers.Length);

                    // Quieter hum than the air curtain's 0.12. The source is added to the unit,
                    // not the replacement, so it is destroyed separately on failure.
                    AudioSource hum = CreateAudio(unit, 0.08f);
                    ParticleSystem airflow = CreateAirflow(unit, oldBounds, false);
                    Animator animator = replacement.GetComponentInChildren<Animator>(true);
                    AirConditionerCycle cycle = replacement.AddComponent<AirConditionerCycle>();
                    // The cycle drives the animator, hum and airflow. A false return means it
                    // found no usable animation, and everything created for this unit is removed.
                    if (!cycle.Initialize(animator, hum, airflow, message => Logger.LogInfo(message)))
                    {
                        // airflow is null when the particle shader was missing, so it is checked
                        // before being destroyed.
                        if (airflow != null) Destroy(airflow.gameObject);
                        Destroy(hum);
                        Destroy(replacement);
                        Logger.LogWarning("B animation clip was unavailable; kept the original model.");
                        continue;
                    }
                    // Hiding the original is the only change made to the existing unit's
                    // renderers, and it happens after every check has passed.
                    foreach (Renderer renderer in oldRenderers) renderer.enabled = false;
                    Logger.LogInfo("Replaced model on " + unit.name);
                }
                catch (Exception exception)
                {
                    Logger.LogError("Could not replace " + unit.name + ": " + exception);
                }
            }
        }

        /// <summary>
        /// Adds a downward airflow stream and a looping noise source to an A unit and attaches an
        /// AirCurtainCycle to run them. The original model is not replaced. On an exception, the
        /// stream and audio created so far are removed.
        /// </summary>
        private void TrySetUpAirCurtain(Transform unit)
        {
            AudioSource hum = null;
            ParticleSystem airflow = null;
            try
            {
                // A unit with no enabled, non-degenerate renderer gets nothing.
                if (!TryGetBounds(unit.GetComponentsInChildren<Renderer>(true), out Bounds bounds))
                    return;
                airflow = CreateAirflow(unit, bounds, true);
                hum = CreateAudio(unit, 0.12f);
                // Overrides the hum that CreateAudio assigns with the generated air-curtain noise.
                hum.clip = _airCurtainSound;
                AirCurtainCycle cycle = unit.gameObject.AddComponent<AirCurtainCycle>();
                cycle.Initialize(hum, airflow, message => Logger.LogInfo(message));
                Logger.LogInfo("Air curtain ready on " + unit.name);
            }
            catch (Exception exception)
            {
                if (airflow != null) Destroy(airflow.gameObject);
                if (hum != null) Destroy(hum);
                Logger.LogError("Could not set up air curtain on " + unit.name + ": " + exception);
            }
        }

        /// <summary>
        /// Ceiling counterpart of the B swap. Every failure after instantiation is thrown so one
        /// catch can undo everything. The cycle is initialised before the prefab is measured, and
        /// the result is fitted, re-measured and rejected if larger than 3 on any side. Only then
        /// are materials converted, vent streams attached and the original hidden.
        /// </summary>
        private void TryReplaceCeiling(Transform unit)
        {
            GameObject replacement = null;
            AudioSource hum = null;
            ParticleSystem[] airflows = null;
            try
            {
                Renderer[] oldRenderers = unit.GetComponentsInChildren<Renderer>(true);
                if (!TryGetBounds(oldRenderers, out Bounds oldBounds)) return;

                replacement = Instantiate(_replacementCeiling, unit, false);
                replacement.name = "ACAlive_CeilingReplacement";
                replacement.transform.localPosition = Vector3.zero;
                replacement.transform.localRotation = Quaternion.identity;
                replacement.transform.localScale = Vector3.one;
                foreach (Collider collider in replacement.GetComponentsInChildren<Collider>(true))
                    collider.enabled = false;

                Renderer[] replacementRenderers = replacement.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer renderer in replacementRenderers) renderer.enabled = true;
                hum = CreateAudio(unit, 0.08f);
                Animator animator = replacement.GetComponentInChildren<Animator>(true);
                CeilingAirConditionerCycle cycle = replacement.AddComponent<CeilingAirConditionerCycle>();
                // Unlike the B path, this runs before the prefab is measured, so the bounds below
                // reflect the model after the cycle has set it up.
                if (!cycle.Initialize(animator, hum, message => Logger.LogInfo(message)))
                    throw new Exception("Ceiling animation clip is unavailable.");

                if (!TryGetBounds(replacementRenderers, out Bounds replacementBounds))
                    throw new Exception("Ceiling prefab has no visible mesh.");
                Logger.LogInfo("Ceiling closed bounds: original " + oldBounds.size + " at " + oldBounds.center +
                    ", replacement " + replacementBounds.size + " at " + replacementBounds.center);
                // Same largest-side ratio fit as the wall B unit, clamped to between 0.01 and 100.
                float scale = Mathf.Clamp(LargestDimension(oldBounds.size) / LargestDimension(replacementBounds.size), 0.01f, 100f);
                replacement.transform.localScale = Vector3.one * scale;
                if (!TryGetBounds(replacementRenderers, out replacementBounds))
                    throw new Exception("Ceiling replacement bounds vanished.");
                replacement.transform.position += oldBounds.center - replacementBounds.center;
                // Third measurement, taken after the move, so the size check sees the final
                // placement.
                if (!TryGetBounds(replacementRenderers, out replacementBounds))
                    throw new Exception("Ceiling alignment failed.");
                // Rejects a fit whose largest world-space side exceeds 3 units.
                if (LargestDimension(replacementBounds.size) > 3f)
                    throw new Exception("Ceiling replacement exceeds 3 metres; kept the original model. Bounds: " +
                        replacementBounds.size + ", scale " + scale);

                // Passing true replaces every material slot, including ones already on a URP
                // shader.
                if (!PrepareMaterials(replacementRenderers, true))
                    throw new Exception("URP/Lit shader unavailable.");
                // oldBounds is used as the unit centre. After alignment it equals the
                // replacement's centre, so vent directions point away from the middle.
                airflows = CreateCeilingAirflow(unit, replacement, oldBounds);
                cycle.SetAirflow(airflows);
                foreach (Renderer renderer in oldRenderers) renderer.enabled = false;
                Logger.LogInfo("Replaced ceiling AC on " + unit.name + ", scale " + scale +
                    ", bounds " + replacementBounds.size + " at " + replacementBounds.center +
                    ", vents " + airflows.Length + ", renderers " + replacementRenderers.Length);
            }
            catch (Exception exception)
            {
                // Streams are children of the replacement, which is destroyed below anyway. If
                // CreateCeilingAirflow threw, airflows is still null and only that destroy removes
                // its partial streams.
                if (airflows != null)
                    foreach (ParticleSystem airflow in airflows)
                        if (airflow != null) Destroy(airflow.gameObject);
                // The hum lives on the unit rather than the replacement, so it needs its own
                // Destroy.
                if (hum != null) Destroy(hum);
                if (replacement != null) Destroy(replacement);
                Logger.LogError("Could not replace ceiling AC on " + unit.name + ": " + exception);
            }
        }

        /// <summary>
        /// Adds a separate AudioSource to the unit's GameObject on each call. It is set up as a
        /// fully 3D loop that fades linearly from 1 to 7 units of distance and does not start
        /// playing by itself. Callers start it and may swap the clip.
        /// </summary>
        private AudioSource CreateAudio(Transform unit, float volume)
        {
            AudioSource source = unit.gameObject.AddComponent<AudioSource>();
            source.clip = _hum;
            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1f;
            source.maxDistance = 7f;
            source.volume = volume;
            return source;
        }

        /// <summary>
        /// Case-insensitive exact match on the scene name or the "(Clone)" form Unity gives
        /// instantiated copies. The two predicates below work the same way.
        /// </summary>
        private static bool IsWallAirConditionerA(string name)
        {
            return string.Equals(name, "245_WallAirConditionerA", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "245_WallAirConditionerA(Clone)", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsWallAirConditionerB(string name)
        {
            return string.Equals(name, "246_WallAirConditionerB", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "246_WallAirConditionerB(Clone)", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCeilingAirConditioner(string name)
        {
            return string.Equals(name, "247_CeilingAirConditioner", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "247_CeilingAirConditioner(Clone)", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks ancestors only, not the candidate itself, and walks all the way to the root.
        /// Anything under either replacement marker is excluded from conversion.
        /// </summary>
        private static bool IsInsideReplacement(Transform candidate)
        {
            for (Transform parent = candidate.parent; parent != null; parent = parent.parent)
            {
                if (parent.name == "ACAlive_Replacement" || parent.name == "ACAlive_CeilingReplacement")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Unions the world-space bounds of enabled renderers, skipping nulls and any whose largest
        /// side is under 0.001. The first valid bounds seed the result rather than a default
        /// Bounds, which would wrongly include the world origin. Returns false when nothing
        /// qualifies.
        /// </summary>
        private static bool TryGetBounds(Renderer[] renderers, out Bounds bounds)
        {
            bounds = new Bounds();
            bool found = false;
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || !renderer.enabled)
                    continue;

                Bounds rendererBounds = renderer.bounds;
                if (LargestDimension(rendererBounds.size) < 0.001f)
                    continue;

                if (found)
                    bounds.Encapsulate(rendererBounds);
                else
                {
                    bounds = rendererBounds;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Largest of the three components, used for every size comparison and scale ratio.
        /// </summary>
        private static float LargestDimension(Vector3 size)
        {
            return Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        }

        /// <summary>
        /// Builds one stopped, looping particle stream as a child of the unit. It returns null when
        /// the URP particle shader cannot be found. Air-curtain mode emits straight down from just
        /// above the body's bottom. The other mode emits from in front of the grille, tilted
        /// downward.
        /// </summary>
        private ParticleSystem CreateAirflow(Transform unit, Bounds bounds, bool airCurtain)
        {
            if (!EnsureAirMaterial()) return null;

            GameObject stream = new GameObject("ACAlive_Airflow");
            stream.transform.SetParent(unit, false);
            Vector3 right = unit.right;
            Vector3 up = unit.up;
            Vector3 forward = unit.forward;
            Vector3 extents = bounds.extents;
            // Length of the world AABB projected onto the unit's right axis, which is 2 times the
            // sum of |right_i| times extent_i. With extents (0.4, 0.15, 0.1), right (1,0,0) gives
            // 0.8, while right (0,0,1) gives 0.2. Height and depth use the same formula with up
            // and forward.
            float widthOverBody = 2f * (Mathf.Abs(right.x) * extents.x + Mathf.Abs(right.y) * extents.y + Mathf.Abs(right.z) * extents.z);
            float heightOverBody = 2f * (Mathf.Abs(up.x) * extents.x + Mathf.Abs(up.y) * extents.y + Mathf.Abs(up.z) * extents.z);
            float depthOverBody = 2f * (Mathf.Abs(forward.x) * extents.x + Mathf.Abs(forward.y) * extents.y + Mathf.Abs(forward.z) * extents.z);
            Camera camera = Camera.main;
            // Chooses whichever face, front or back, points toward the main camera at setup time.
            // With no main camera it falls back to -forward.
            Vector3 grilleSide = camera != null && Vector3.Dot(camera.transform.position - bounds.center, forward) > 0f
                ? forward
                : -forward;

            if (airCurtain)
            {
                // 0.47 of the height below centre sits just inside the bottom face, since the
                // bottom lies at 0.5.
                stream.transform.position = bounds.center - up * (heightOverBody * 0.47f);
                stream.transform.rotation = Quaternion.LookRotation(-up, forward);
                Logger.LogInfo("A air curtain at " + stream.transform.position + " toward " + (-up));
            }
            else
            {
                // 0.43 of the height down, then 0.75 of the depth out along the chosen side, which
                // is one and a half half-depths and so past the face of the box.
                Vector3 grilleCentre = bounds.center - up * (heightOverBody * 0.43f) + grilleSide * (depthOverBody * 0.75f);
                // Mostly outward with a downward tilt of about 19 degrees, since atan(0.30/0.86)
                // is about 19.2.
                Vector3 direction = (grilleSide * 0.86f - up * 0.30f).normalized;
                stream.transform.position = grilleCentre;
                stream.transform.rotation = Quaternion.LookRotation(direction, up);
                Logger.LogInfo("B airflow at " + stream.transform.position + " toward " + grilleSide);
            }

            ParticleSystem system = stream.AddComponent<ParticleSystem>();
            var main = system.main;
            main.playOnAwake = false;
            main.loop = true;
            // World simulation keeps particles already emitted from following the unit if it
            // moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = airCurtain ? new ParticleSystem.MinMaxCurve(0.75f, 1.10f) : new ParticleSystem.MinMaxCurve(0.55f, 0.90f);
            main.startSpeed = airCurtain ? new ParticleSystem.MinMaxCurve(0.8f, 1.25f) : new ParticleSystem.MinMaxCurve(0.55f, 0.90f);
            main.startSize = airCurtain ? new ParticleSystem.MinMaxCurve(0.018f, 0.035f) : new ParticleSystem.MinMaxCurve(0.025f, 0.040f);
            main.startColor = new Color(0.68f, 0.90f, 1f, 0.22f);
            // Ample headroom: for example, 22 per second over at most 1.1 seconds of lifetime
            // keeps about 24 alive.
            main.maxParticles = 48;
            var emission = system.emission;
            emission.rateOverTime = airCurtain ? 22 : 16;
            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A thin bar spanning 80 percent of the body width, so air leaves along the whole
            // outlet.
            shape.scale = new Vector3(widthOverBody * 0.8f, 0.015f, 0.015f);
            var colour = system.colorOverLifetime;
            colour.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0.35f, 0.6f), new GradientAlphaKey(0f, 1f) });
            colour.color = gradient;

            // Adding a ParticleSystem also adds this renderer, so GetComponent does not return
            // null here.
            ParticleSystemRenderer renderer = stream.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = _airMaterial;
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 1.8f;
            renderer.velocityScale = 0.15f;
            // Streams stay silent and empty until a cycle component plays them.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            return system;
        }

        /// <summary>
        /// Creates the shared transparent particle material once and reuses it afterwards. It
        /// returns false only when the URP particle shader is missing. In that case nothing is
        /// cached, and later calls try again.
        /// </summary>
        private bool EnsureAirMaterial()
        {
            if (_airMaterial == null)
            {
                Shader particleShader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
                if (particleShader == null)
                {
                    Logger.LogWarning("URP particle shader unavailable; airflow particles disabled.");
                    return false;
                }
                _airMaterial = new Material(particleShader);
                _airMaterial.name = "ACAlive Soft Air";
                // In URP material properties, 1 selects a transparent surface and 0 selects alpha
                // blending. The keyword below matches that choice.
                _airMaterial.SetFloat("_Surface", 1f);
                _airMaterial.SetFloat("_Blend", 0f);
                // Standard alpha blending with no depth writes, in the transparent queue.
                _airMaterial.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                _airMaterial.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                _airMaterial.SetInt("_ZWrite", 0);
                _airMaterial.renderQueue = (int)RenderQueue.Transparent;
                _airMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");

                const int size = 32;
                Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
                texture.name = "ACAlive Air Wisp";
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                Color[] colours = new Color[size * size];
                for (int y = 0; y < size; y++)
                {
                    // Maps indices 0 to 31 onto -1 to 1 around a centre of 15.5.
                    float dy = (y - (size - 1) * 0.5f) / ((size - 1) * 0.5f);
                    for (int x = 0; x < size; x++)
                    {
                        float dx = (x - (size - 1) * 0.5f) / ((size - 1) * 0.5f);
                        // Soft round wisp: alpha = (1 - r²)², clamped at zero. For example, dx =
                        // 0.5 and dy = 0 give 0.75² = 0.5625, and any pixel with r of 1 or more is
                        // transparent.
                        float radial = Mathf.Clamp01(1f - dx * dx - dy * dy);
                        float alpha = Mathf.Pow(radial, 2f);
                        colours[y * size + x] = new Color(1f, 1f, 1f, alpha);
                    }
                }
                texture.SetPixels(colours);
                // No mipmaps. The second argument drops the CPU-side pixel copy, so the texture
                // cannot be read back afterwards.
                texture.Apply(false, true);
                _airMaterial.SetTexture("_BaseMap", texture);
                _airMaterial.SetColor("_BaseColor", Color.white);
            }
            return true;
        }

        /// <summary>
        /// Puts one downward-and-outward stream on each of four named vent meshes of the ceiling
        /// model. Streams are parented to the model, so destroying the replacement removes them. A
        /// missing vent, a vent without a renderer or a vent at the unit centre throws, and
        /// TryReplaceCeiling's catch undoes the swap. With no particle shader it returns an empty
        /// array, and the swap goes ahead without airflow.
        /// </summary>
        private ParticleSystem[] CreateCeilingAirflow(Transform unit, GameObject model, Bounds bounds)
        {
            if (!EnsureAirMaterial()) return new ParticleSystem[0];

            // These are the visible grille slots on the imported modular model.
            string[] ventNames = { "SubMesh_0.002", "SubMesh_0.003", "SubMesh_0.004", "SubMesh_0.007" };
            ParticleSystem[] systems = new ParticleSystem[ventNames.Length];
            Transform[] transforms = model.GetComponentsInChildren<Transform>(true);
            for (int index = 0; index < ventNames.Length; index++)
            {
                Transform vent = null;
                // Takes the first transform anywhere under the model with that exact name.
                foreach (Transform candidate in transforms)
                {
                    if (candidate.name == ventNames[index])
                    {
                        vent = candidate;
                        break;
                    }
                }
                if (vent == null)
                    throw new Exception("Missing ceiling vent " + ventNames[index]);
                Renderer ventRenderer = vent.GetComponent<Renderer>();
                if (ventRenderer == null)
                    throw new Exception("Ceiling vent has no renderer: " + ventNames[index]);

                Vector3 normal = unit.up;
                Vector3 ventCenter = ventRenderer.bounds.center;
                // Horizontal direction from the unit centre to the vent, measured in the plane
                // perpendicular to the unit's up axis.
                Vector3 radial = Vector3.ProjectOnPlane(ventCenter - bounds.center, normal).normalized;
                // Normalising a near-zero vector yields zero, so a vent sitting over the centre
                // has no outward direction and is rejected.
                if (radial.sqrMagnitude < 0.01f)
                    throw new Exception("Cannot determine ceiling vent direction: " + ventNames[index]);
                // Perpendicular to both up and outward, so it runs along the length of the slot.
                // The projection below uses it to measure the vent's width the same way
                // CreateAirflow does.
                Vector3 ventSide = Vector3.Cross(normal, radial).normalized;
                Vector3 ventExtents = ventRenderer.bounds.extents;
                float ventWidth = 2f * (Mathf.Abs(ventSide.x) * ventExtents.x +
                    Mathf.Abs(ventSide.y) * ventExtents.y + Mathf.Abs(ventSide.z) * ventExtents.z);

                GameObject stream = new GameObject("ACAlive_CeilingAirflow_" + (index + 1));
                stream.transform.SetParent(model.transform, false);
                // Starts 0.015 below the vent surface along the unit's down direction.
                stream.transform.position = ventCenter - normal * 0.015f;
                // Aims about 35 degrees below horizontal and outward, since atan(0.45/0.65) is
                // about 34.7.
                stream.transform.rotation = Quaternion.LookRotation((-normal * 0.45f + radial * 0.65f).normalized, normal);

                ParticleSystem system = stream.AddComponent<ParticleSystem>();
                var main = system.main;
                main.playOnAwake = false;
                main.loop = true;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.50f, 0.75f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.50f, 0.85f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.018f, 0.032f);
                main.startColor = new Color(0.68f, 0.90f, 1f, 0.20f);
                main.maxParticles = 24;

                var emission = system.emission;
                emission.rateOverTime = 10;
                var shape = system.shape;
                shape.shapeType = ParticleSystemShapeType.Box;
                // 75 percent of the vent width, held between 0.20 and 0.55. A width of 0.5 gives
                // 0.375, and a width of 1.0 is capped at 0.55.
                shape.scale = new Vector3(Mathf.Clamp(ventWidth * 0.75f, 0.20f, 0.55f), 0.012f, 0.012f);

                var colour = system.colorOverLifetime;
                colour.enabled = true;
                Gradient gradient = new Gradient();
                gradient.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0.35f, 0.65f), new GradientAlphaKey(0f, 1f) });
                colour.color = gradient;

                ParticleSystemRenderer renderer = stream.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = _airMaterial;
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                renderer.lengthScale = 1.0f;
                renderer.velocityScale = 0.08f;
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                systems[index] = system;
                Logger.LogInfo("Ceiling vent " + (index + 1) + " airflow at " + stream.transform.position +
                    " toward " + stream.transform.forward);
            }
            return systems;
        }

        /// <summary>
        /// Rebuilds materials on URP/Lit, keeping base texture, colour, normal map and emission
        /// where the old material has them. It returns false, with nothing changed, when URP/Lit
        /// cannot be found. Slots already on a URP shader are kept unless replaceImportedShader is
        /// true. Each rebuilt slot gets a new Material on that renderer only.
        /// </summary>
        private static bool PrepareMaterials(Renderer[] renderers, bool replaceImportedShader = false)
        {
            Shader urpLit = Shader.Find("Universal Render Pipeline/Lit");
            if (urpLit == null) return false;
            foreach (Renderer renderer in renderers)
            {
                Material[] materials = renderer.sharedMaterials;
                // A renderer with no material slots gets one slot, which is then filled with plain
                // URP/Lit.
                if (materials.Length == 0) materials = new Material[1];
                bool changed = false;
                for (int index = 0; index < materials.Length; index++)
                {
                    Material old = materials[index];
                    if (!replaceImportedShader && old != null && old.shader != null &&
                        old.shader.name.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal))
                        continue;
                    Material upgraded = new Material(urpLit);
                    if (old != null)
                    {
                        // Falls back to the built-in pipeline's _MainTex and _Color names when the
                        // URP names are absent.
                        if (old.HasProperty("_BaseMap")) upgraded.SetTexture("_BaseMap", old.GetTexture("_BaseMap"));
                        else if (old.HasProperty("_MainTex")) upgraded.SetTexture("_BaseMap", old.GetTexture("_MainTex"));
                        if (old.HasProperty("_BaseColor")) upgraded.SetColor("_BaseColor", old.GetColor("_BaseColor"));
                        else if (old.HasProperty("_Color")) upgraded.SetColor("_BaseColor", old.GetColor("_Color"));
                        if (old.HasProperty("_BumpMap"))
                        {
                            upgraded.SetTexture("_BumpMap", old.GetTexture("_BumpMap"));
                            // The keyword is needed for URP/Lit to sample the copied normal map.
                            // _EMISSION below works the same way for emission.
                            upgraded.EnableKeyword("_NORMALMAP");
                        }
                        if (old.HasProperty("_EmissionColor"))
                        {
                            upgraded.SetColor("_EmissionColor", old.GetColor("_EmissionColor"));
                            upgraded.EnableKeyword("_EMISSION");
                        }
                    }
                    materials[index] = upgraded;
                    changed = true;
                }
                // The array is assigned back only when a slot changed. Assigning sharedMaterials
                // is what applies the edits to the renderer.
                if (changed) renderer.sharedMaterials = materials;
            }
            return true;
        }

        /// <summary>
        /// Two seconds of mono audio at 22050 Hz. Both the 60 Hz tone and its 120 Hz partial fit a
        /// whole number of cycles in that time (120 and 240), so the loop has no seam. The peak
        /// stays at or below 0.42.
        /// </summary>
        private static AudioClip MakeHum()
        {
            const int sampleRate = 22050;
            float[] samples = new float[sampleRate * 2];
            for (int i = 0; i < samples.Length; i++)
            {
                float t = (float)i / sampleRate;
                samples[i] = 0.32f * Mathf.Sin(2f * Mathf.PI * 60f * t) +
                    0.10f * Mathf.Sin(2f * Mathf.PI * 120f * t);
            }
            AudioClip clip = AudioClip.Create("AC fan hum", samples.Length, 1, sampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Eight-second looping fan noise. Seeded white noise passes through two one-pole low-pass
        /// filters. The difference between the fast and slow filters forms a mid band, and some
        /// slow rumble and raw noise are added on top. The fixed seed makes the clip identical on
        /// every run.
        /// </summary>
        private static AudioClip MakeAirCurtainSound()
        {
            const int sampleRate = 22050;
            const int sourceSamples = sampleRate * 8;
            const int fade = sampleRate / 4;
            // A quarter-second (5512 samples) is generated past the eight seconds to supply the
            // crossfade tail.
            float[] fanSource = new float[sourceSamples + fade];

            // White noise is lowpassed into low-frequency turbulence.
            System.Random random = new System.Random(245);
            float slow = 0f;
            float medium = 0f;
            for (int i = 0; i < fanSource.Length; i++)
            {
                float white = (float)(random.NextDouble() * 2d - 1d);
                // One-pole smoothing: each step moves the filter 1.5 percent toward the new
                // sample, or 22 percent for medium, so slow keeps only the lowest frequencies.
                slow += 0.015f * (white - slow);
                medium += 0.22f * (white - medium);
                fanSource[i] = 0.34f * (medium - slow) + 0.14f * slow + 0.025f * white;
            }

            // Overlap the end with the start so the AudioSource
            // loop has no click at the turnover.
            for (int i = 0; i < fade; i++)
            {
                // Runs from 0 to 1 across the fade. Sine and cosine gains keep the combined power
                // constant.
                float position = (float)i / (fade - 1);
                float fadeIn = Mathf.Sin(0.5f * Mathf.PI * position);
                float fadeOut = Mathf.Cos(0.5f * Mathf.PI * position);
                // At i = 0 the value is purely the sample just past the loop end, so playback
                // wrapping from the last kept sample continues the same signal.
                fanSource[i] = fanSource[sourceSamples + i] * fadeOut + fanSource[i] * fadeIn;
            }

            // Only the first eight seconds are kept. The extra tail exists only to feed the
            // crossfade above.
            float[] samples = new float[sourceSamples];
            for (int i = 0; i < samples.Length; i++)
            {
                float t = (float)i / sampleRate;
                // 97 Hz and 194 Hz complete 776 and 1552 whole cycles in eight seconds, so the
                // tone also loops without a jump.
                float bladePass = 0.040f * Mathf.Sin(2f * Mathf.PI * 97f * t) +
                    0.015f * Mathf.Sin(2f * Mathf.PI * 194f * t);
                samples[i] = fanSource[i] + bladePass;
            }

            AudioClip clip = AudioClip.Create("Air curtain airflow", samples.Length, 1, sampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
