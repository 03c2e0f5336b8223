using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using static LocalModelCatalog;

/// <summary>
/// Downloads a GGUF model into LocalAi/Models, resuming partial downloads.
/// </summary>
public static class LocalGgufDownloader
{
    public static IEnumerator DownloadCoroutine(
        GgufEntry entry,
        Action<float, string> onProgress,
        Action onSuccess,
        Action<string> onError)
    {
        if (entry.DownloadUrl == null || string.IsNullOrWhiteSpace(entry.FileName))
        {
            onError?.Invoke("Invalid model entry.");
            yield break;
        }

        LocalAiEnginePaths.EnsureDirectories();
        string dest = LocalAiEnginePaths.ModelPath(entry.FileName);
        string tmp = dest + ".download";
        const int maxAttempts = 4;
        string lastError = null;

        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            // Resume: keep what's already on disk instead of restarting a multi-gigabyte file.
            long existing = 0;
            try
            {
                if (File.Exists(tmp))
                {
                    existing = new FileInfo(tmp).Length;
                }
            }
            catch
            {
                existing = 0;
            }

            bool resuming = existing > 0;
            onProgress?.Invoke(0f, resuming
                ? "Resuming " + entry.Title + " (" + FormatMb(existing) + " already)…"
                : "Downloading " + entry.Title + "…");

            using var req = new UnityWebRequest(entry.DownloadUrl, UnityWebRequest.kHttpVerbGET)
            {
                downloadHandler = new DownloadHandlerFile(tmp, resuming),
                timeout = 0
            };
            if (resuming)
            {
                req.SetRequestHeader("Range", "bytes=" + existing + "-");
            }

            var op = req.SendWebRequest();
            while (!op.isDone)
            {
                string mb = FormatMb(existing + (long)req.downloadedBytes);
                float progress = req.downloadProgress;
                onProgress?.Invoke(progress, $"Downloading… {mb} ({Mathf.RoundToInt(progress * 100f)}%)");
                yield return null;
            }

            bool restart = false;
            if (req.result == UnityWebRequest.Result.Success)
            {
                // 200 means the server ignored the Range header and is sending the whole file,
                // which would append onto the partial data. Start over cleanly instead.
                if (resuming && req.responseCode == 200)
                {
                    restart = true;
                }
                else
                {
                    long size = new FileInfo(tmp).Length;
                    if (size < 1_048_576)
                    {
                        File.Delete(tmp);
                        onError?.Invoke("Model download looks incomplete (file too small).");
                        yield break;
                    }

                    if (File.Exists(dest))
                    {
                        File.Delete(dest);
                    }

                    File.Move(tmp, dest);
                    onProgress?.Invoke(1f, "Download complete.");
                    onSuccess?.Invoke();
                    yield break;
                }
            }
            else if (req.responseCode == 416)
            {
                // Requested range not satisfiable — discard the partial file and start over.
                restart = true;
            }
            else
            {
                lastError = req.error;
                if (req.result == UnityWebRequest.Result.ProtocolError)
                {
                    // The error page is no model data: cut it off so the next attempt resumes from the good bytes.
                    using var partial = File.OpenWrite(tmp);
                    partial.SetLength(existing);
                }
            }

            if (restart)
            {
                try
                {
                    File.Delete(tmp);
                }
                catch
                {
                    // ignored
                }

                // Starting over does not use up an attempt.
                attempt--;
                continue;
            }

            // Keep the partial file so the next attempt resumes.
            if (attempt < maxAttempts)
            {
                onProgress?.Invoke(0f, $"Connection problem ({lastError}). Retrying {attempt + 1}/{maxAttempts}…");
                yield return new WaitForSecondsRealtime(2f * attempt);
            }
        }

        onError?.Invoke(
            "Model download failed: " + lastError +
            ". Run the download again to resume from where it stopped.");
    }

    private static string FormatMb(long bytes) => (bytes / 1_048_576f).ToString("0") + " MB";
}
