/*
 * Launches or installs one game using this button's Text children: URL holds the install folder,
 * EXE the executable name inside it, and ZIP the archive address. PlayNow runs the executable if
 * it is present. Otherwise it starts DownloadFile_Zip, which saves the archive under
 * baseDownloadPath while updating the progress bar. DownloadFile_Zip then calls ExtractZip to
 * replace the folder, delete the archive and launch the game. Reinstall clears the folder and any
 * cached archive first, then starts the same download.
 */
using System.IO;
using System.IO.Compression; // ต้องใช้เพื่อแตกไฟล์ ZIP
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;

public class GameListButton : MonoBehaviour
{
    public GameObject progressBarOnOFF;
    public Slider progressBar;
    public Text progressBar_text;

    /// <summary>
    /// Archives are saved here under the last segment of their ZIP address, e.g. .../pack/game.zip
    /// becomes C:/games/game.zip.
    /// </summary>
    private string baseDownloadPath = "C:/games/"; // โฟลเดอร์สำหรับดาวน์โหลด

    public void PlayNow()
    {
        string gameFolder = transform.Find("URL").GetComponent<Text>().text;
        string exeFile = transform.Find("EXE").GetComponent<Text>().text;
        string exePath = Path.Combine(gameFolder, exeFile);

        if (File.Exists(exePath))
        {
            try
            {
                Process.Start(exePath);
                Debug.Log("🎮 Launching: " + exePath);
            }
            catch (System.Exception ex)
            {
                Debug.LogError("❌ Failed to launch game: " + ex.Message);
            }
        }
        else
        {
            // A missing executable counts as not installed, so the game launches from ExtractZip
            // once extraction ends.
            StartCoroutine(DownloadFile_Zip(gameFolder, exePath));
        }
    }

    // ฟังก์ชันสำหรับดาวน์โหลด ZIP และแตกไฟล์
    IEnumerator DownloadFile_Zip(string gameFolder, string exePath)
    {
        string zipUrl = transform.Find("ZIP").GetComponent<Text>().text;
        string ZipFileName = Path.GetFileName(zipUrl);
        string zipFilePath = Path.Combine(baseDownloadPath, ZipFileName); // ใช้ baseDownloadPath

        if (!Directory.Exists(baseDownloadPath))
        {
            Directory.CreateDirectory(baseDownloadPath); // สร้าง C:/games ถ้ายังไม่มี
        }

        using UnityWebRequest uwr = UnityWebRequest.Get(zipUrl);
        // Streams the response body straight to disk instead of holding it in memory.
        uwr.downloadHandler = new DownloadHandlerFile(zipFilePath);
        // The request is not yielded on; the loop below polls it once per frame so the bar can
        // move, e.g. progress 0.4567 shows 45.67%.
        uwr.SendWebRequest();

        progressBarOnOFF.SetActive(true);
        progressBar.value = 0;
        progressBar_text.text = "0%";

        while (!uwr.isDone)
        {
            float progress = uwr.downloadProgress;
            progressBar.value = progress;
            progressBar_text.text = (progress * 100f).ToString("F2") + "%";
            yield return null;
        }

        if (uwr.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("❌ Download failed! Error: " + uwr.error);
            progressBarOnOFF.SetActive(false);
            yield break;
        }

        progressBarOnOFF.SetActive(false);
        ExtractZip(zipFilePath, gameFolder, exePath); // เรียกฟังก์ชัน Unzip
    }

    // ฟังก์ชันสำหรับแตกไฟล์ ZIP
    void ExtractZip(string zipFilePath, string gameFolder, string exePath)
    {
        // All steps after this check share one try, so an exception is logged and skips the rest,
        // including deleting the archive and the launch.
        if (!File.Exists(zipFilePath))
        {
            Debug.LogError("❌ ZIP file not found: " + zipFilePath);
            return;
        }

        try
        {
            // The folder is emptied first so files absent from the new archive do not linger.
            if (Directory.Exists(gameFolder))
            {
                Directory.Delete(gameFolder, true); // ลบของเก่าเพื่อข้อมูลไม่ซ้ำ
            }

            Directory.CreateDirectory(gameFolder);

            // One trailing separator stops the prefix test from matching a sibling folder, e.g.
            // C:\games\x\ is not a prefix of C:\games\xy\a.txt.
            string destRoot = Path.GetFullPath(gameFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            using (ZipArchive archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    // GetFullPath resolves .. in entry names, e.g. ../y.dll under C:\games\x
                    // becomes C:\games\y.dll and is skipped below.
                    string fullPath = Path.GetFullPath(Path.Combine(gameFolder, entry.FullName));

                    if (!fullPath.StartsWith(destRoot, System.StringComparison.OrdinalIgnoreCase))
                    {
                        Debug.LogError("❌ Skipping ZIP entry outside game folder: " + entry.FullName);
                        continue;
                    }

                    // Folder entries end in a slash and give an empty file name, so only files are
                    // written, with their parent folders created as needed.
                    if (!string.IsNullOrEmpty(Path.GetFileName(fullPath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                        entry.ExtractToFile(fullPath, true);
                    }
                }
            }

            File.Delete(zipFilePath);

            if (File.Exists(exePath))
            {
                Process.Start(exePath);
            }
            else
            {
                Debug.LogError("❌ EXE not found after extraction.");
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogError("❌ Unzip failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Stops without downloading if deleting either the folder or the cached archive throws.
    /// </summary>
    public void Reinstall()
    {
        string gameFolder = transform.Find("URL").GetComponent<Text>().text;
        string exeFile = transform.Find("EXE").GetComponent<Text>().text;
        string exePath = Path.Combine(gameFolder, exeFile);

        // ลบไฟล์เดิมก่อนดาวน์โหลดใหม่
        if (Directory.Exists(gameFolder))
        {
            try
            {
                Directory.Delete(gameFolder, true);
                Debug.Log("🗑️ Deleted old game folder for reinstall: " + gameFolder);
            }
            catch (System.Exception ex)
            {
                Debug.LogError("❌ Failed to delete old game folder: " + ex.Message);
                return; // ถ้าลบไม่สำเร็จ ไม่ต้องดาวน์โหลด
            }
        }

        // รับ zip file path ใหม่ สำหรับดาวน์โหลด
        string zipUrl = transform.Find("ZIP").GetComponent<Text>().text;
        string ZipFileName = Path.GetFileName(zipUrl);
        // This is the same path DownloadFile_Zip computes, so it removes the archive that download
        // would write.
        string zipFilePath = Path.Combine(baseDownloadPath, ZipFileName);

        // ถ้ามีไฟล์ zip อยู่แล้ว ลบด้วย
        if (File.Exists(zipFilePath))
        {
            try
            {
                File.Delete(zipFilePath);
                Debug.Log("🗑️ Deleted old ZIP file: " + zipFilePath);
            }
            catch (System.Exception ex)
            {
                Debug.LogError("❌ Failed to delete old ZIP: " + ex.Message);
                return;
            }
        }

        // เริ่มดาวน์โหลดใหม่
        Debug.Log("⬇️ Starting reinstall process...");
        StartCoroutine(DownloadFile_Zip(gameFolder, exePath));
    }
}
