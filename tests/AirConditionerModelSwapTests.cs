using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The tests share the stand-in's scene and the plug-in's static hook, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AirConditionerAlive.Tests
{
    public sealed class AirConditionerModelSwapTests : IDisposable
    {
        /// <summary>
        /// A root camera at eye height over the origin; it is the Camera that Camera.main finds.
        /// </summary>
        private const string Camera = "MainCamera at 0 1.6 0 Camera\n";
        /// <summary>
        /// Both wall units sit at z = 2 and, turned 180° about y, face back toward the camera at z
        /// = 0; their box sizes give the renderer bounds that the fit is checked against.
        /// </summary>
        private const string UnitA = "245_WallAirConditionerA at -2 2.4 2 turn 0 180 0 box 1.2 0.3 0.25\n";
        private const string UnitB = "246_WallAirConditionerB at 2 2.2 2 turn 0 180 0 box 0.9 0.3 0.22\n";
        /// <summary>
        /// The ceiling unit's mesh and its AirConditioning component sit on a child named Body, not
        /// on the root.
        /// </summary>
        private const string Ceiling = "247_CeilingAirConditioner at 0 3 0\n247_CeilingAirConditioner/Body box 0.8 0.2 0.8 AirConditioning\n";
        private readonly StringWriter _log = new StringWriter();
        private readonly GameObject _host;

        public AirConditionerModelSwapTests()
        {
            // Redirected before the plug-in is added, so its load messages land in _log for
            // LoadReadsBothModelsAndInstallsTheHook.
            Console.SetOut(_log);
            // As the loader does: a kept object carries the plug-in, whose Awake runs as it is added.
            _host = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(_host);
            _host.AddComponent<AirConditionerModelSwap>();
        }

        public void Dispose() => UnityEngine.Object.Destroy(_host);

        private static void Load(string scene)
        {
            // LoadScene takes a path, so the scene goes through a temporary file; it can be
            // deleted at once because Build has already read all of its lines.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, scene);
            SceneManager.LoadScene(path);
            File.Delete(path);
        }

        private static void Run(float seconds)
        {
            // Fixed 1/30 s frames, seconds × 30 of them: Run(0.1f) gives 3 frames and Run(6f)
            // gives 180.
            for (int frame = 0; frame < seconds * 30f; frame++) PlayerLoop.RunFrame(1f / 30f);
        }

        private static Transform Unit(string name) =>
            SceneManager.GetActiveScene().GetRootGameObjects().Single(root => root.name == name).transform;

        private static Bounds Union(Renderer[] renderers)
        {
            // Seeded with the first renderer's box, so the union does not also stretch out to the
            // origin; an empty array throws.
            Bounds union = renderers[0].bounds;
            foreach (Renderer renderer in renderers) union.Encapsulate(renderer.bounds);
            return union;
        }

        /// <summary>
        /// The fit check compares only this largest side, to three decimals, together with the
        /// centres.
        /// </summary>
        private static float Largest(Vector3 size) => Math.Max(size.x, Math.Max(size.y, size.z));

        /// <summary>
        /// Start is non-public, so it is invoked by reflection; calling it a second time checks
        /// that the unit still ends up with a single replacement.
        /// </summary>
        private static void Start(AirConditioning component) =>
            typeof(AirConditioning).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(component, null);

        [Fact]
        public void LoadReadsBothModelsAndInstallsTheHook()
        {
            string log = _log.ToString();
            Assert.Contains("Replacement AC model loaded", log);
            Assert.Contains("Ceiling AC model loaded", log);
            Assert.Contains("placement hook ready", log);
        }

        [Fact]
        public void WallUnitBGetsTheReplacementFittedToItsBounds()
        {
            Load(Camera + UnitB);
            Transform unit = Unit("246_WallAirConditionerB");
            Bounds original = unit.GetComponent<Renderer>().bounds;
            Run(0.1f);

            Transform replacement = unit.Find("ACAlive_Replacement");
            Renderer[] renderers = replacement.GetComponentsInChildren<MeshRenderer>(true);
            Bounds fitted = Union(renderers);
            Assert.Equal(Largest(original.size), Largest(fitted.size), 3);
            Assert.True((fitted.center - original.center).magnitude < 0.001f);
            Assert.False(unit.GetComponent<Renderer>().enabled);
            Assert.False(Assert.Single(replacement.GetComponentsInChildren<Collider>(true)).enabled);
            Assert.All(renderers, renderer => Assert.Equal("Universal Render Pipeline/Lit", renderer.sharedMaterial.shader.name));
            Assert.Equal(2f, unit.GetComponent<AudioSource>().clip.length);
            Assert.NotNull(replacement.GetComponent<AirConditionerCycle>());
            // The stream leaves the grille on the camera's side of the unit.
            Vector3 stream = unit.Find("ACAlive_Airflow").position - original.center;
            Assert.True(Vector3.Dot(stream, Unit("MainCamera").position - original.center) > 0f);
        }

        [Fact]
        public void WallUnitAKeepsItsModelAndGetsOneAirCurtain()
        {
            Load(Camera + UnitA);
            Transform unit = Unit("245_WallAirConditionerA");
            Bounds body = unit.GetComponent<Renderer>().bounds;
            // The first scan, then one more 5 s later.
            Run(6f);

            Transform stream = unit.Find("ACAlive_Airflow");
            // The curtain starts in the lower half of the body and blows along the unit's down
            // direction, within about 8° (cos 8° ≈ 0.99).
            Assert.InRange(stream.position.y, body.min.y, body.center.y);
            Assert.True(Vector3.Dot(stream.forward, -unit.up) > 0.99f);
            Assert.Equal(8f, Assert.Single(unit.gameObject.GetComponents<AudioSource>()).clip.length);
            // The airflow is the only child, so no replacement model was added to unit A.
            Assert.Single(unit.Cast<Transform>());
            Assert.True(unit.GetComponent<Renderer>().enabled);
        }

        [Fact]
        public void CeilingUnitIsReplacedOnceThroughTheHook()
        {
            Load(Camera + Ceiling);
            Transform unit = Unit("247_CeilingAirConditioner");
            Transform body = unit.Find("Body");
            Vector3 centre = body.GetComponent<Renderer>().bounds.center;
            Run(0.1f);

            Transform replacement = unit.Find("ACAlive_CeilingReplacement");
            Assert.NotNull(replacement.GetComponent<CeilingAirConditionerCycle>());
            Assert.False(body.GetComponent<Renderer>().enabled);
            for (int vent = 1; vent <= 4; vent++)
            {
                Transform stream = replacement.Find("ACAlive_CeilingAirflow_" + vent);
                Assert.True(stream.forward.y < 0f);
                // Each vent blows downward and outward: its horizontal offset from the body's
                // centre points the same way as its direction.
                Assert.True(Vector3.Dot(Vector3.ProjectOnPlane(stream.position - centre, Vector3.up), stream.forward) > 0f);
            }
            Start(body.GetComponent<AirConditioning>());
            Assert.Single(unit.Cast<Transform>(), child => child.name == "ACAlive_CeilingReplacement");
        }

        [Fact]
        public void CeilingFitOverThreeMetresIsRolledBack()
        {
            // A 4 m box exceeds the 3-metre limit named in the log, so nothing that was added may
            // remain.
            Load("247_CeilingAirConditioner at 0 3 0 box 4 0.3 4 AirConditioning");
            Run(0.1f);

            Transform unit = Unit("247_CeilingAirConditioner");
            Assert.Empty(unit.Cast<Transform>());
            Assert.True(unit.GetComponent<Renderer>().enabled);
            Assert.Null(unit.GetComponent<AudioSource>());
            Assert.Contains("exceeds 3 metres", _log.ToString());
        }

        [Fact]
        public void WallUnitsWithNoVisibleRendererWaitForALaterScan()
        {
            Load(Camera + UnitA + UnitB);
            Renderer[] renderers = { Unit("245_WallAirConditionerA").GetComponent<Renderer>(), Unit("246_WallAirConditionerB").GetComponent<Renderer>() };
            foreach (Renderer renderer in renderers) renderer.enabled = false;
            // Three frames with both renderers disabled leave both units unset, which shows as a
            // missing AudioSource.
            Run(0.1f);
            Assert.All(renderers, renderer => Assert.Null(renderer.GetComponent<AudioSource>()));

            foreach (Renderer renderer in renderers) renderer.enabled = true;
            // Five more seconds reach the later scan, this time with visible renderers.
            Run(5f);
            Assert.All(renderers, renderer => Assert.NotNull(renderer.GetComponent<AudioSource>()));
            Assert.NotNull(Unit("246_WallAirConditionerB").Find("ACAlive_Replacement"));
        }

        [Fact]
        public void CyclesSwitchUnitsOnAndOffAndOpenTheModels()
        {
            Load(Camera + UnitA + UnitB + Ceiling);
            // One frame sets the units up; the cycles start at the next.
            PlayerLoop.RunFrame(1f / 30f);
            Transform flap = Unit("246_WallAirConditionerB").Find("ACAlive_Replacement/Flap");
            // Compared as text rounded to two decimals, so tiny float differences after the flap
            // closes again do not count.
            string closed = (flap.localRotation * Vector3.forward).ToString();
            AudioSource[] hums = SceneManager.GetActiveScene().GetRootGameObjects().Select(root => root.GetComponent<AudioSource>()).Where(hum => hum != null).ToArray();
            ParticleSystem[] airflows = UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None);
            // Three hums, one per unit; six airflows: one for each wall unit and four for the
            // ceiling vents.
            Assert.Equal(3, hums.Length);
            Assert.Equal(6, airflows.Length);

            // Running: the clip has opened the flap.
            Run(3f);
            Assert.All(hums, hum => Assert.True(hum.isPlaying));
            Assert.All(airflows, airflow => Assert.True(airflow.isPlaying));
            Assert.NotEqual(closed, (flap.localRotation * Vector3.forward).ToString());

            // Resting after 30 s: all stopped and the flap closed again.
            Run(30f);
            Assert.All(hums, hum => Assert.False(hum.isPlaying));
            Assert.All(airflows, airflow => Assert.False(airflow.isPlaying));
            Assert.Equal(closed, (flap.localRotation * Vector3.forward).ToString());
            Assert.Contains("246_WallAirConditionerB switched off", _log.ToString());

            // And again after the 10 s rest.
            Run(10f);
            Assert.All(hums, hum => Assert.True(hum.isPlaying));
        }

        [Fact]
        public void UnloadRemovesTheHook()
        {
            // Destroying the host early sends OnDestroy to the plug-in before the ceiling scene
            // loads, so the Harmony id checked below should have no patches left.
            UnityEngine.Object.Destroy(_host);
            Load(Ceiling);
            Run(0.1f);

            Assert.False(Harmony.HasAnyPatches("jalvora.airconditioneralive.placement"));
            Assert.Null(Unit("247_CeilingAirConditioner").Find("ACAlive_CeilingReplacement"));
        }
    }
}
