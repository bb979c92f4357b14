/*
 * Checks a server version before entering the game by reading version.txt from Setting.FilesURL
 * and comparing it with the local version.txt in the working directory. A match, or a failed
 * version request, loads build scene 1 at once. A mismatch first refreshes version.txt and
 * info.txt and replaces the images folder with the contents of images.zip, one step after another,
 * then loads scene 1. A failed step only logs an error, and the sequence moves on.
 */
using System.IO;
using System.IO.Compression;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public class LoadInfo : MonoBehaviour
{
    /// <summary>
    /// Field initializers read Setting.FilesURL when the component is created, so later changes to
    /// it do not reach these URLs.
    /// </summary>
    private string versionUrl = Setting.FilesURL + "version.txt";
    private string infoUrl = Setting.FilesURL + "info.txt";
    private string imagesUrl = Setting.FilesURL + "images.zip"; // ✅ ไฟล์ ZIP สำหรับรูปภาพ

    /// <summary>
    /// Static, so it survives scene loads; if no local file is found it keeps its prior value, "0"
    /// at first.
    /// </summary>
    private static string LocalVersion = "0"; // ค่าเริ่มต้น

    void Start()
    {
        StartCoroutine(CheckServerVersion());
    }

    IEnumerator CheckServerVersion()
    {
        using UnityWebRequest uwr = UnityWebRequest.Get(versionUrl);
        yield return uwr.SendWebRequest();

        if (uwr.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("Failed to load version.txt: " + uwr.error);
            SceneManager.LoadScene(1);
            yield break;
        }

        string serverVersion = uwr.downloadHandler.text.Trim();
        Debug.Log("Server Version: " + serverVersion);
        ReadLocalVersion();

        // Plain string equality after trimming both sides, e.g. 1.0 and 1.00 count as a mismatch,
        // while a server reply of 0 with no local file counts as a match.
        if (serverVersion == LocalVersion)
        {
            Debug.Log("Version OK! Proceeding to game.");
            SceneManager.LoadScene(1);
        }
        else
        {
            Debug.Log("Version mismatch! Updating...");
            StartCoroutine(UpdateGameFiles());
        }
    }

    static void ReadLocalVersion()
    {
        string localPath = System.Environment.CurrentDirectory + "/version.txt";

        if (File.Exists(localPath))
        {
            StreamReader reader = new StreamReader(localPath);
            LocalVersion = reader.ReadToEnd().Trim();
            reader.Close();
            Debug.Log("Local Version: " + LocalVersion);
        }
        else
        {
            Debug.LogWarning("Local version.txt not found! Assuming version 0.");
        }
    }

    /// <summary>
    /// Each yield return StartCoroutine waits for that download to finish before the next begins,
    /// and scene 1 loads even if some of them failed.
    /// </summary>
    IEnumerator UpdateGameFiles()
    {
        // ดาวน์โหลดไฟล์ version.txt และ info.txt
        yield return StartCoroutine(DownloadFile(versionUrl, "version.txt"));
        yield return StartCoroutine(DownloadFile(infoUrl, "info.txt"));

        // ดาวน์โหลดและแตกไฟล์รูปภาพ
        yield return StartCoroutine(DownloadAndExtractImages());

        SceneManager.LoadScene(1); // โหลดซีนหลังอัปเดตเสร็จ
    }

    IEnumerator DownloadFile(string url, string filename)
    {
        using UnityWebRequest uwr = UnityWebRequest.Get(url);
        yield return uwr.SendWebRequest();

        if (uwr.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("Failed to download " + filename + ": " + uwr.error);
            yield break;
        }

        string localPath = Path.Combine(System.Environment.CurrentDirectory, filename);
        // Saved as decoded text in the working directory, overwriting any earlier copy.
        File.WriteAllText(localPath, uwr.downloadHandler.text);
        Debug.Log(filename + " downloaded and saved to " + localPath);
    }

    IEnumerator DownloadAndExtractImages()
    {
        string zipPath = Path.Combine(System.Environment.CurrentDirectory, "images.zip");
        using UnityWebRequest uwr = UnityWebRequest.Get(imagesUrl);
        // The archive is streamed to disk rather than held in memory.
        uwr.downloadHandler = new DownloadHandlerFile(zipPath);

        yield return uwr.SendWebRequest();

        if (uwr.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("Failed to download images.zip: " + uwr.error);
            yield break;
        }

        Debug.Log("Images.zip downloaded successfully.");

        // แตกไฟล์ ZIP หลังจากดาวน์โหลดเสร็จ
        ExtractZip(zipPath, Path.Combine(System.Environment.CurrentDirectory, "images"));
    }

    /// <summary>
    /// Same replace-then-extract routine as in GameListButton: the target folder is emptied,
    /// entries resolving outside it are skipped, and the archive is deleted only if everything
    /// before that succeeded.
    /// </summary>
    void ExtractZip(string zipFilePath, string extractPath)
    {
        if (!File.Exists(zipFilePath))
        {
            Debug.LogError("ZIP file not found: " + zipFilePath);
            return;
        }

        try
        {
            // ลบไฟล์เก่าถ้ามี
            if (Directory.Exists(extractPath))
            {
                Directory.Delete(extractPath, true);
                Debug.Log("Deleted old images folder.");
            }

            Directory.CreateDirectory(extractPath);

            // The trailing separator keeps a sibling such as images2 from passing the prefix test
            // below.
            string destRoot = Path.GetFullPath(extractPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            using (ZipArchive archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    string fullPath = Path.GetFullPath(Path.Combine(extractPath, entry.FullName));
                    if (!fullPath.StartsWith(destRoot, System.StringComparison.OrdinalIgnoreCase))
                    {
                        Debug.LogError("Skipping ZIP entry outside images folder: " + entry.FullName);
                        continue;
                    }
                    // Folder entries have an empty file name and are not written.
                    if (!string.IsNullOrEmpty(Path.GetFileName(fullPath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                        entry.ExtractToFile(fullPath, true);
                    }
                }
            }

            Debug.Log("Images extracted successfully.");
            
            // ลบไฟล์ ZIP หลังจากแตกไฟล์เสร็จ
            File.Delete(zipFilePath);
            Debug.Log("ZIP file deleted.");
        }
        catch (System.Exception ex)
        {
            Debug.LogError("Failed to extract images: " + ex.Message);
        }
    }
}
