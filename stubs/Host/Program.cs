// Stand-in for the game with the plug-in loader: loads the built plug-in as the loader would,
// builds the level and runs the frame loop on typed commands (see README, "Run it").
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Host
{
    /// <summary>Finds each plug-in class in the assembly and adds it to a kept manager object.</summary>
    public static void Load(string pluginPath, string configFolder)
    {
        BaseUnityPlugin.ConfigFolder = configFolder;
        var manager = new GameObject("Keep:BepInEx_Manager");
        foreach (var type in Assembly.LoadFrom(pluginPath).GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            manager.AddComponent(type);
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>Carries out one command line; "run" answers with the frame's GUI text and the level's state.</summary>
    public static string Do(string line)
    {
        var words = line.Trim().Split(' ', 2); string rest = words.Length > 1 ? words[1].Trim() : "";
        var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var player = PlayerAvatar.instance;
        switch (words[0])
        {
            case "press": Input.Press(Enum.Parse<KeyCode>(rest, true)); break;
            case "release": Input.Release(Enum.Parse<KeyCode>(rest, true)); break;
            case "mouse": Input.mousePosition = new Vector3(F(args[0]), F(args[1]), 0f); break;
            case "click": GUI.Click(rest); break;
            case "set": int cut = rest.LastIndexOf(' '); GUI.Set(rest.Substring(0, cut), float.TryParse(rest.Substring(cut + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : (object)rest.Substring(cut + 1)); break;
            case "move": player.transform.position = new Vector3(F(args[0]), F(args[1]), F(args[2])); break;
            case "turn":
                player.transform.eulerAngles = new Vector3(0f, F(args[0]), 0f);
                player.GetComponentInChildren<Camera>().transform.localRotation = Quaternion.Euler(args.Length > 1 ? F(args[1]) : 0f, 0f, 0f);
                break;
            case "scene": Level.Unload(); SceneManager.LoadScene(rest); if (!rest.Contains("Menu")) Level.Build(); break;
            case "extraction": RoundDirector.instance.extractionPointActive = rest == "on"; break;
            case "room":
                if (args[0] == "leave") PhotonNetwork.Leave(); else PhotonNetwork.Join(args[1], args[0] == "host");
                break;
            case "run":
                int frames = args.Length > 0 ? int.Parse(args[0]) : 1;
                for (int i = 0; i < frames; i++) World.Step(.02f);
                return string.Join("\n", GUI.Drawn.Concat(Level.Report()));
            default: return "unknown command: " + words[0];
        }
        return "";
    }

    public static void Main(string[] args)
    {
        string folder = Path.GetDirectoryName(typeof(Host).Assembly.Location);
        Load(args.Length > 0 ? args[0] : Path.Combine(folder, "VelriRix.dll"), args.Length > 1 ? args[1] : "config");
        Do("scene Level");
        for (string line; (line = Console.ReadLine()) != null;)
        {
            if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
            if (line.Trim() == "quit") break;
            string answer = Do(line);
            if (answer.Length > 0) Console.WriteLine(answer);
        }
        Quit();
    }

    /// <summary>Ends the game as the engine does at quit: every object goes, kept ones too, so each behaviour's OnDestroy runs; then the room is left.</summary>
    public static void Quit()
    {
        foreach (var g in World.Objects.ToList()) UnityEngine.Object.Destroy(g);
        PhotonNetwork.Leave();
    }
}
