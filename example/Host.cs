// Plays the host's part that Unity plays: builds the launcher's two scenes, loads scene 0 and runs the player loop,
// then clicks the buttons that standard input names ("play ID", "reinstall ID").
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Host
{
    public static GameObject List;
    public static Image Background;

    public static void Start(string serverUrl)
    {
        Setting.ServerURL = Setting.FilesURL = serverUrl;
        SceneManager.scenes.Clear();
        SceneManager.scenes.Add(() => new GameObject("LoadInfo").AddComponent<LoadInfo>());
        SceneManager.scenes.Add(() =>
        {
            var background = new GameObject("Background");
            Background = background.AddComponent<Image>();
            background.AddComponent<BackgroundChanger>().backgroundImage = Background;
            List = new GameObject("GameList");
            List.AddComponent<GameList_LoadPrefabs>();
        });
        SceneManager.LoadScene(0);
        PlayerLoop.Run();
    }

    /// <summary>Calls the game's button as a click would; false when the list has no such game.</summary>
    public static bool Click(string action, string id)
    {
        GameListButton button = List.transform.Find("Game_" + id)?.GetComponent<GameListButton>();
        if (button == null) return false;
        if (action == "reinstall") button.Reinstall();
        else button.PlayNow();
        PlayerLoop.Run();
        return true;
    }

    static void Show()
    {
        foreach (Transform button in List.transform)
        {
            bool picture = button.Find("IMAGE").GetComponent<RawImage>().texture != null;
            Console.WriteLine($"[{button.gameObject.name}] {button.Find("NAME").GetComponent<Text>().text}, picture {(picture ? "loaded" : "missing")}");
        }
    }

    static void Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Example SERVER_URL (such as http://127.0.0.1:8000/)");
            return;
        }
        Start(args[0]);
        Show();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 2 || (words[0] != "play" && words[0] != "reinstall")) Console.WriteLine("type: play ID | reinstall ID");
            else if (!Click(words[0], words[1])) Console.WriteLine("unknown game ID: " + words[1]);
            else Show();
        }
    }
}
