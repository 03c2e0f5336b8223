/*
 * Fetches a zipped llama.cpp release and installs the folder that holds llama-server.exe into the
 * engine directory, driven as a Unity coroutine. URLs from LocalModelCatalog.EngineZipUrls are
 * tried in order into one temporary zip, stopping at the first success. The zip is then extracted
 * to a scratch folder and searched for the executable, and CopyEngineFiles copies that
 * executable's folder over a freshly emptied engine directory. Progress is reported as a fraction,
 * with the download mapped to 0–0.9, and the temporary zip is deleted whether extraction succeeds
 * or fails.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Downloads llama-server.exe and required DLLs from the configured release zips into LocalAi/engine.
/// </summary>
public static class LocalEngineDownloader
{
    public static IEnumerator DownloadAndExtractCoroutine(
        Action<float, string> onProgress,
        Action onSuccess,
        Action<string> onError)
    {
        LocalAiEnginePaths.EnsureDirectories();
        // A single fixed zip path under the root is reused by every attempt and deleted at the
        // end.
        string zipPath = Path.Combine(LocalAiEnginePaths.RootDir, "llama-engine.zip");
        string[] urls = LocalModelCatalog.EngineZipUrls;
        if (urls == null || urls.Length == 0)
        {
            onError?.Invoke("No engine download URLs configured.");
            yield break;
        }

        bool downloaded = false;
        string lastError = null;

        for (int i = 0; i < urls.Length; i++)
        {
            // A leftover zip from an earlier attempt or run is removed before downloading, and a
            // failed delete is ignored.
            if (File.Exists(zipPath))
            {
                try
                {
                    File.Delete(zipPath);
                }
                catch
                {
                    // ignored
                }
            }

            onProgress?.Invoke(0f, $"Downloading local AI engine ({i + 1}/{urls.Length})…");

            // A timeout of 0 disables the request timeout so a large zip on a slow link is not cut
            // off; the file handler streams straight to disk.
            using var req = new UnityWebRequest(urls[i], UnityWebRequest.kHttpVerbGET)
            {
                downloadHandler = new DownloadHandlerFile(zipPath),
                timeout = 0
            };

            var op = req.SendWebRequest();
            while (!op.isDone)
            {
                // The download fills the first 90% of the bar, so at 50% downloaded the fraction
                // is 0.45 while the text shows 50%.
                onProgress?.Invoke(req.downloadProgress * 0.9f, $"Downloading engine… {Mathf.RoundToInt(req.downloadProgress * 100)}%");
                yield return null;
            }

            // Any non-success moves on to the next URL, and only the last error text is kept for
            // the final message.
            if (req.result == UnityWebRequest.Result.Success)
            {
                downloaded = true;
                break;
            }

            lastError = req.error;
        }

        if (!downloaded)
        {
            onError?.Invoke(
                "Engine download failed (404 or network). Use Unity setup instead:\n" +
                "Transparent Windows → Setup Local AI Model, then copy llama-server.exe to Assets/StreamingAssets/LocalAi/\n" +
                "Last error: " + lastError);
            yield break;
        }

        onProgress?.Invoke(0.92f, "Extracting llama-server.exe…");

        string extractDir = Path.Combine(LocalAiEnginePaths.RootDir, "engine_extract");
        try
        {
            if (Directory.Exists(extractDir))
            {
                // The scratch folder is wiped first because ExtractToDirectory throws when a
                // target file already exists.
                Directory.Delete(extractDir, true);
            }

            Directory.CreateDirectory(extractDir);
            ZipFile.ExtractToDirectory(zipPath, extractDir);

            string foundExe = null;
            // Only the first match in enumeration order is used, and it may sit at any depth of
            // the archive.
            foreach (string exe in Directory.GetFiles(extractDir, "llama-server.exe", SearchOption.AllDirectories))
            {
                foundExe = exe;
                break;
            }

            if (string.IsNullOrEmpty(foundExe))
            {
                onError?.Invoke("Download OK but llama-server.exe not found in the zip.");
                yield break;
            }

            // Copy exe + all DLLs from the same folder.
            string sourceDir = Path.GetDirectoryName(foundExe);
            // Only the top-level files of that one folder are copied, not its subfolders.
            CopyEngineFiles(sourceDir, LocalAiEnginePaths.EngineDir);

            onProgress?.Invoke(1f, "Engine ready.");
            onSuccess?.Invoke();
        }
        catch (Exception ex)
        {
            onError?.Invoke("Extract failed: " + ex.Message);
        }
        finally
        {
            // The zip is deleted whether extraction succeeded, failed, or stopped because no
            // executable was found; the extract folder is left in place.
            try
            {
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }
            }
            catch
            {
                // ignored
            }
        }
    }

    /// <summary>
    /// Replaces the destination wholesale: it is deleted recursively and recreated, then every
    /// top-level source file is copied with overwrite. An empty or missing source returns without
    /// touching the destination.
    /// </summary>
    private static void CopyEngineFiles(string sourceDir, string destDir)
    {
        if (string.IsNullOrEmpty(sourceDir) || !Directory.Exists(sourceDir))
        {
            return;
        }

        if (Directory.Exists(destDir))
        {
            Directory.Delete(destDir, true);
        }

        Directory.CreateDirectory(destDir);

        foreach (string file in Directory.GetFiles(sourceDir))
        {
            string name = Path.GetFileName(file);
            File.Copy(file, Path.Combine(destDir, name), true);
        }
    }
}
