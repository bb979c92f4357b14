/*
 * Each test starts from fresh copies of the served files and an empty launcher folder, and points
 * info.txt at a listener on a free loopback port, so every download the launcher makes comes from
 * those copies. A test then calls Host.Start, which returns only after the player loop has loaded
 * both scenes and finished all coroutines, and checks the files the launcher wrote and the buttons
 * under Host.List. Host.Click runs the loop again after pressing a button, but the game's start is
 * awaited by polling for a file. Errors are read by swapping Console.Error, where the stub's
 * Debug.LogError writes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The launcher works in the process's current directory and the engine stand-in is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs the example's scenes in a temporary launcher folder against stubs/files served on loopback.</summary>
public class LauncherTests : IDisposable
{
    /// <summary>
    /// Tests wait for this file to appear as the sign that the game was started after unpacking.
    /// </summary>
    const string Played = "C:/games/space/played.txt";
    readonly string files = NewFolder();
    readonly string launcher = NewFolder();
    readonly HttpListener server = new HttpListener();
    readonly string url;

    public LauncherTests()
    {
        // Climbs from the build output folder to the project root to reach stubs/files; copying
        // lets tests edit or delete served files without touching the originals.
        string source = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/files");
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(files, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        // Port 0 makes the system choose a free port, and the probe is stopped at once so
        // HttpListener can take that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        Edit("info.txt", "http://127.0.0.1:8000/", url);
        server.Prefixes.Add(url);
        server.Start();
        new Thread(Serve) { IsBackground = true }.Start();
        // Set last, so relative paths such as version.txt, info.txt and images, in the tests and
        // in the launcher, resolve inside the empty launcher folder.
        Directory.SetCurrentDirectory(launcher);
    }

    public void Dispose()
    {
        server.Close();
        // Leaves the launcher folder first so the process is no longer in a folder that is about
        // to be deleted.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(files, true);
        Directory.Delete(launcher, true);
    }

    static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    void Edit(string served, string from, string to)
    {
        string path = Path.Combine(files, served);
        File.WriteAllText(path, File.ReadAllText(path).Replace(from, to));
    }

    void Serve()
    {
        try
        {
            // Serves one request at a time; a path with no file gets 404, which
            // PlayWithAMissingZipLogsTheErrorAndHidesTheBar relies on for the racer zip.
            while (true)
            {
                HttpListenerContext context = server.GetContext();
                // The URL path maps straight onto the copied folder, so /pictures/space.png reads
                // pictures/space.png under files.
                string path = Path.Combine(files, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(path)) context.Response.Close(File.ReadAllBytes(path), false);
                else
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
        }
        catch (Exception) { } // the listener was closed
    }

    Transform StartLauncher()
    {
        // Host.List is static and outlives each test, so a newly built scene 1 is recognised by
        // the reference changing.
        GameObject before = Host.List;
        Host.Start(url);
        Assert.NotSame(before, Host.List); // scene 1 was loaded
        return Host.List.transform;
    }

    static string Text(Transform button, string name) => button.Find(name).GetComponent<Text>().text;

    static void WaitFor(string path)
    {
        // Polls at most 100 times at 100 ms, about ten seconds, before the assertion fails naming
        // the path.
        for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(100);
        Assert.True(File.Exists(path), path);
    }

    static string CaptureErrors(Action action)
    {
        // The old writer is restored in finally, so a throwing action cannot leave later error
        // output captured.
        TextWriter error = Console.Error;
        var captured = new StringWriter();
        Console.SetError(captured);
        try { action(); }
        finally { Console.SetError(error); }
        return captured.ToString();
    }

    [Fact]
    public void StartUpUpdateSavesFilesAndUnpacksImages()
    {
        // An older version than the served 2 makes the launcher update: it saves version and info,
        // unpacks the images and removes the zip.
        File.WriteAllText("version.txt", "1");
        StartLauncher();
        Assert.Equal("2", File.ReadAllText("version.txt").Trim());
        Assert.Equal(File.ReadAllText(Path.Combine(files, "info.txt")), File.ReadAllText("info.txt"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(files, "pictures/space.png")), File.ReadAllBytes("images/space.png"));
        Assert.False(File.Exists("images.zip"));
    }

    [Fact]
    public void SameVersionGoesStraightToTheList()
    {
        // Matching the served version skips the update, so no images folder appears, yet the list
        // still shows both active games.
        File.WriteAllText("version.txt", "2");
        Assert.Equal(2, StartLauncher().Cast<Transform>().Count());
        Assert.False(Directory.Exists("images"));
    }

    [Fact]
    public void ServerDownShowsTheSavedList()
    {
        // A saved info.txt lets the list be built while closing the listener turns every request
        // into a connection error.
        File.Copy(Path.Combine(files, "info.txt"), "info.txt");
        server.Close();
        Transform list = StartLauncher();
        Assert.Equal("Road Racer", Text(list.Find("Game_2"), "NAME"));
    }

    [Fact]
    public void GameListMakesAButtonForEachActiveGame()
    {
        // Empties only racer's image URL, so Game_2 gets no picture and the launcher logs that the
        // URL is empty.
        Edit("info.txt", url + "pictures/racer.png", "");
        Transform list = null;
        string errors = CaptureErrors(() => list = StartLauncher());
        // Game 3 gets no button because it is not active.
        Assert.Equal(new[] { "Game_1", "Game_2" }, list.Cast<Transform>().Select(b => b.gameObject.name));
        Transform space = list.Find("Game_1");
        Assert.Equal(new[] { "1", "Space Run", "C:/games/space", "space.exe", "1", url + "space.zip" },
            new[] { "ID", "NAME", "URL", "EXE", "STATUS", "ZIP" }.Select(n => Text(space, n)));
        Assert.NotNull(space.Find("IMAGE").GetComponent<RawImage>().texture);
        Assert.Null(list.Find("Game_2/IMAGE").GetComponent<RawImage>().texture);
        Assert.Contains("Image URL is empty", errors);
        // With no version.txt beforehand, this start still saves the served info and version 2.
        Assert.Equal(File.ReadAllText(Path.Combine(files, "info.txt")), File.ReadAllText("info.txt"));
        Assert.Equal("2", File.ReadAllText("version.txt"));
    }

    [Fact]
    public void BackgroundTakesTheSpriteFromResources()
    {
        StartLauncher();
        // The stub's Resources names a loaded Sprite after the file asked for.
        Assert.Equal("background", Host.Background.sprite.name);
    }

    [Fact]
    public void PlayDownloadsUnpacksAndLaunchesThenLaunchesAtOnce()
    {
        Transform space = StartLauncher().Find("Game_1");
        Assert.True(Host.Click("play", "1"));
        WaitFor(Played);
        // After unpacking, the zip downloaded beside the game folder is removed and the progress
        // bar is hidden again.
        Assert.False(File.Exists("C:/games/space.zip"));
        Assert.False(space.Find("PROGRESS").gameObject.activeSelf);

        File.Delete(Played);
        // With the served zip gone, any download would fail with 404, so the second launch proves
        // the installed game is used.
        File.Delete(Path.Combine(files, "space.zip")); // installed: nothing is downloaded
        Host.Click("play", "1");
        WaitFor(Played);
    }

    [Fact]
    public void PlayWithAMissingZipLogsTheErrorAndHidesTheBar()
    {
        StartLauncher();
        string errors = CaptureErrors(() => Host.Click("play", "2"));
        // The stub reports a failing status as HTTP/1.1 with its code, which the launcher puts
        // into its error message.
        Assert.Contains("Download failed! Error: HTTP/1.1 404", errors);
        Assert.False(Host.List.transform.Find("Game_2/PROGRESS").gameObject.activeSelf);
        Assert.False(Directory.Exists("C:/games/racer"));
        Assert.False(Host.Click("play", "3")); // not active: no button
    }

    [Fact]
    public void ReinstallReplacesTheGameAndLaunchesIt()
    {
        StartLauncher();
        // A leftover save and zip beside an old exe: reinstalling must clear the folder and the
        // zip, not just unpack over them.
        Directory.CreateDirectory("C:/games/space");
        File.WriteAllText("C:/games/space/space.exe", "old");
        File.WriteAllText("C:/games/space/save.dat", "old");
        File.WriteAllText("C:/games/space.zip", "old");
        Host.Click("reinstall", "1");
        WaitFor(Played);
        Assert.False(File.Exists("C:/games/space/save.dat"));
        Assert.False(File.Exists("C:/games/space.zip"));
        Assert.StartsWith("#!/bin/sh", File.ReadAllText("C:/games/space/space.exe"));
    }

    [Fact]
    public void UnpackingSkipsEntriesOutsideTheGameFolder()
    {
        // Adds an entry whose path climbs two levels out of the game folder; the assertion checks
        // that nothing was written at C:/evil.txt.
        using (ZipArchive zip = ZipFile.Open(Path.Combine(files, "space.zip"), ZipArchiveMode.Update))
            zip.CreateEntry("../../evil.txt");
        StartLauncher();
        Host.Click("play", "1");
        WaitFor(Played);
        Assert.False(File.Exists("C:/evil.txt"));
    }
}
