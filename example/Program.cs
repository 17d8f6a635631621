// The start: does the host's part around the plug-in, on the stand-ins, and prints the scene after.
// dotnet run --project example -- <scene file> [seconds]
using System;
using System.Globalization;
using AirConditionerAlive;
using UnityEngine;
using UnityEngine.SceneManagement;

// As BepInEx's chainloader: a kept object carries the plug-in, whose Awake runs as it is added.
GameObject host = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(host);
host.AddComponent<AirConditionerModelSwap>();

SceneManager.LoadScene(args[0]);
float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 20f;
// Frames of 1/30 s, as the engine runs them.
for (int frame = 0; frame < seconds * 30f; frame++) PlayerLoop.RunFrame(1f / 30f);

foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects()) Print(root.transform, 0);
// As the game does when it quits.
UnityEngine.Object.Destroy(host);

static void Print(Transform transform, int depth)
{
    string indent = new string(' ', depth * 2);
    Console.WriteLine(indent + transform.name + " at " + transform.position + ", scale " + transform.lossyScale);
    foreach (Component component in transform.gameObject.GetComponents<Component>())
    {
        string detail = component switch
        {
            Transform => null,
            Renderer renderer => renderer.GetType().Name + (renderer.enabled ? " on" : " off") + ", bounds " + renderer.bounds.center + " size " + renderer.bounds.size,
            AudioSource audio => "AudioSource " + audio.clip?.name + (audio.isPlaying ? ", playing" : ", stopped"),
            ParticleSystem particles => "ParticleSystem toward " + particles.transform.forward + (particles.isPlaying ? ", playing" : ", stopped"),
            _ => component.GetType().Name,
        };
        if (detail != null) Console.WriteLine(indent + "  - " + detail);
    }
    foreach (Transform child in transform) Print(child, depth + 1);
}
