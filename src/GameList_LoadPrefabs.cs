/*
 * Builds the game list at start by fetching info.txt and version.txt from Setting.ServerURL,
 * caching each in the working directory and reading the cached copy when a request fails. info.txt
 * is parsed as JSON. ProcessInfo adds one Button prefab for each entry in its site array whose
 * status is "1", writing the entry's fields into the prefab's Text children that GameListButton
 * later reads. Each added button gets its picture from a separate LoadImage coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using SimpleJSON;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using System.IO.Compression;

public class GameList_LoadPrefabs : MonoBehaviour
{
    private string infoUrl;
    private string versionUrl;
    /// <summary>
    /// Working directory at start; both cached text files live here.
    /// </summary>
    private string launcherFolder;

    /// <summary>
    /// Start fires two downloads that run side by side with no order between them; only info.txt
    /// drives the list.
    /// </summary>
    void Start()
    {
        launcherFolder = Directory.GetCurrentDirectory(); // ใช้ path ปัจจุบัน

        infoUrl = Setting.ServerURL + "info.txt";
        versionUrl = Setting.ServerURL + "version.txt";

        UnityEngine.Debug.Log("🌍 Fetching info.txt from: " + infoUrl);
        UnityEngine.Debug.Log("🌍 Fetching version.txt from: " + versionUrl);
        UnityEngine.Debug.Log("📁 Launcher directory: " + launcherFolder);

        // โหลด `info.txt`
        StartCoroutine(DownloadInfoFromServer());

        // โหลด `version.txt`
        StartCoroutine(DownloadVersionFromServer());
    }

    /// <summary>
    /// Prefers the server copy and overwrites the cache with its raw text before building buttons;
    /// on failure it falls back to the cache, and with neither no buttons are added.
    /// </summary>
    IEnumerator DownloadInfoFromServer()
    {
        string localPath = Path.Combine(launcherFolder, "info.txt");

        using UnityWebRequest uwr = UnityWebRequest.Get(infoUrl);
        yield return uwr.SendWebRequest();

        if (uwr.result == UnityWebRequest.Result.Success)
        {
            string infoText = uwr.downloadHandler.text;
            JSONNode thisjs = JSON.Parse(infoText);

            UnityEngine.Debug.Log("✅ Loaded info.txt from Cloudflare R2: " + infoText);

            // บันทึก info.txt ใหม่
            File.WriteAllText(localPath, infoText);
            UnityEngine.Debug.Log("💾 Saved new info.txt at: " + localPath);

            ProcessInfo(thisjs);
        }
        else
        {
            UnityEngine.Debug.LogError("❌ Failed to load info.txt from Cloudflare R2: " + uwr.error);

            // ใช้ info.txt ในเครื่องแทน
            if (File.Exists(localPath))
            {
                string localText = File.ReadAllText(localPath);
                UnityEngine.Debug.Log("💾 Loaded local info.txt from: " + localPath);
                JSONNode thisjs = JSON.Parse(localText);
                ProcessInfo(thisjs);
            }
            else
            {
                UnityEngine.Debug.LogError("⚠️ No local info.txt found! The launcher may not work correctly.");
            }
        }
    }

    /// <summary>
    /// Refreshes the cached version.txt with the trimmed server text; on failure it only reads and
    /// logs the cached copy.
    /// </summary>
    IEnumerator DownloadVersionFromServer()
    {
        string localPath = Path.Combine(launcherFolder, "version.txt");

        using UnityWebRequest uwr = UnityWebRequest.Get(versionUrl);
        yield return uwr.SendWebRequest();

        if (uwr.result == UnityWebRequest.Result.Success)
        {
            string versionText = uwr.downloadHandler.text.Trim();
            UnityEngine.Debug.Log("✅ Loaded version.txt from Cloudflare R2: " + versionText);

            // บันทึก version.txt ใหม่
            File.WriteAllText(localPath, versionText);
            UnityEngine.Debug.Log("💾 Saved new version.txt at: " + localPath);
        }
        else
        {
            UnityEngine.Debug.LogError("❌ Failed to load version.txt from Cloudflare R2: " + uwr.error);

            // ใช้ version.txt ในเครื่อง
            if (File.Exists(localPath))
            {
                string localVersion = File.ReadAllText(localPath);
                UnityEngine.Debug.Log("💾 Loaded local version.txt from: " + localPath);
            }
            else
            {
                UnityEngine.Debug.LogError("⚠️ No local version.txt found! The launcher may not work correctly.");
            }
        }
    }

    /// <summary>
    /// Expects a root object whose site member is an array of objects carrying id, name, url, exe,
    /// status, zip and image strings.
    /// </summary>
    void ProcessInfo(JSONNode thisjs)
    {
        UnityEngine.Debug.Log("🔍 COUNT = " + thisjs["site"].Count.ToString());

        for (int i = 0; i < thisjs["site"].Count; i++)
        {
            string gameID = thisjs["site"][i]["id"];
            string gameName = thisjs["site"][i]["name"];
            string gameURL = thisjs["site"][i]["url"];
            string gameEXE = thisjs["site"][i]["exe"];
            string status = thisjs["site"][i]["status"];
            string gameZIP = thisjs["site"][i]["zip"];   // ลิงก์ .zip
            string imageURL = thisjs["site"][i]["image"];  // URL รูปภาพเกม

            UnityEngine.Debug.Log($"📥 Adding Game: {gameName}, ZIP: {gameZIP}, Image: {imageURL}");

            // Only status exactly "1" makes a button, e.g. three entries with statuses 1, 0 and 1
            // give two buttons, each named Game_ plus its id.
            if (status == "1")
            {
                // The prefab is loaded from Resources/Prefabs/Button for each shown entry and
                // parented under this object, which acts as the list container.
                GameObject newButton = Instantiate(Resources.Load("Prefabs/Button") as GameObject);
                newButton.transform.SetParent(transform);
                // SetParent keeps the world transform by default, so scale and local position are
                // reset to fit the container.
                newButton.transform.localScale = Vector3.one;
                newButton.transform.localPosition = Vector3.zero;
                newButton.name = "Game_" + gameID;

                // These child names are what GameListButton reads back on click, using URL, EXE
                // and ZIP.
                newButton.transform.Find("ID").GetComponent<Text>().text = gameID;
                newButton.transform.Find("NAME").GetComponent<Text>().text = gameName;
                newButton.transform.Find("URL").GetComponent<Text>().text = gameURL;
                newButton.transform.Find("EXE").GetComponent<Text>().text = gameEXE;
                newButton.transform.Find("STATUS").GetComponent<Text>().text = status;
                newButton.transform.Find("ZIP").GetComponent<Text>().text = gameZIP;

                // แสดง ZIP URL ใน log
                UnityEngine.Debug.Log("🌍 Game download URL: " + gameZIP);

                // 🔥 **ตรวจสอบว่ามีการใส่ UI Image หรือยัง**
                Transform imageTransform = newButton.transform.Find("IMAGE");
                // A missing IMAGE child only logs an error, and the button stays without a
                // picture.
                if (imageTransform != null)
                {
                    RawImage gameImage = imageTransform.GetComponent<RawImage>();
                    // Each image downloads in its own coroutine, so pictures appear in whatever
                    // order their requests finish.
                    StartCoroutine(LoadImage(imageURL, gameImage));  // ดาวน์โหลดรูปภาพ
                }
                else
                {
                    UnityEngine.Debug.LogError("❌ IMAGE UI element not found in prefab!");
                }
            }
        }
    }

    /// <summary>
    /// An empty or missing url stops before any request; on success the downloaded texture replaces
    /// the RawImage's texture, and on failure it is left as is.
    /// </summary>
    IEnumerator LoadImage(string url, RawImage imageComponent)
    {
        if (string.IsNullOrEmpty(url))
        {
            UnityEngine.Debug.LogError("❌ Image URL is empty!");
            yield break;
        }

        using (UnityWebRequest uwr = UnityWebRequestTexture.GetTexture(url))
        {
            yield return uwr.SendWebRequest();

            if (uwr.result == UnityWebRequest.Result.Success)
            {
                Texture texture = DownloadHandlerTexture.GetContent(uwr);
                imageComponent.texture = texture;
            }
            else
            {
                UnityEngine.Debug.LogError("❌ Failed to load image: " + url + " Error: " + uwr.error);
            }
        }
    }
}
