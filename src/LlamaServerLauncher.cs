/*
 * Manages one llama-server child process in static state shared by every caller; _process and
 * _runningModelPath are set together on launch and cleared together by Stop.
 * EnsureRunningCoroutine is driven as a Unity coroutine. It checks the model and executable paths,
 * reuses a live server only if it was started with the same model and still answers, and otherwise
 * restarts it. It then polls until the HTTP endpoint responds, the process exits, or 120 polls
 * pass. Results go out through the status and error callbacks, and PingCoroutine tries /health
 * before /v1/models.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Starts llama-server alongside the Unity Editor / standalone build and waits until it answers.
/// </summary>
public static class LlamaServerLauncher
{
    private static Process _process;
    private static string _runningModelPath;

    /// <summary>
    /// True only while a launched process has not exited; a dead server reads as not running even
    /// though _process is still set.
    /// </summary>
    public static bool IsRunning => _process != null && !_process.HasExited;

    /// <summary>
    /// Kills and disposes the process while ignoring errors from one that already exited, then
    /// clears both static fields so the next launch starts from a clean state.
    /// </summary>
    public static void Stop()
    {
        if (_process == null)
        {
            return;
        }

        try
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }
        }
        catch
        {
            // ignored
        }

        try
        {
            _process.Dispose();
        }
        catch
        {
            // ignored
        }

        _process = null;
        _runningModelPath = null;
    }

    public static IEnumerator EnsureRunningCoroutine(
        string modelPath,
        string serverExePath,
        int port,
        int gpuLayers,
        Action<string> onStatus,
        Action<string> onError)
    {
        if (string.IsNullOrEmpty(modelPath) || !File.Exists(modelPath))
        {
            onError?.Invoke("Model file missing. Add a GGUF under StreamingAssets/LocalAi/Models/ or download in Settings.");
            yield break;
        }

        // An existing explicit server path wins; otherwise the engine-folder path from
        // LocalAiEnginePaths is used, and null means neither is available.
        string serverExe = !string.IsNullOrEmpty(serverExePath) && File.Exists(serverExePath)
            ? serverExePath
            : LocalAiEnginePaths.HasServer
                ? LocalAiEnginePaths.ServerExe
                : null;
        if (string.IsNullOrEmpty(serverExe))
        {
            onError?.Invoke("Local AI engine missing. Copy llama-server.exe to Assets/StreamingAssets/LocalAi/ or download in Settings.");
            yield break;
        }

        // The comparison ignores case, as Windows paths do; a matching server is reused only if it
        // also answers a ping, otherwise it is killed and relaunched.
        if (IsRunning && string.Equals(_runningModelPath, modelPath, StringComparison.OrdinalIgnoreCase))
        {
            bool pingOk = false;
            yield return PingCoroutine(port, ok => pingOk = ok);
            if (pingOk)
            {
                yield break;
            }

            Stop();
        }
        else if (IsRunning)
        {
            Stop();
        }

        onStatus?.Invoke("Starting local AI engine…");

        // Uses a fixed 2048-token context and binds to loopback only; the thread count leaves one
        // core free but never drops below 2, so 8 cores give 7 and 2 cores give 2.
        string args =
            $"-m \"{modelPath}\" -c 2048 -ngl {gpuLayers} --host 127.0.0.1 --port {port} --threads {Mathf.Max(2, SystemInfo.processorCount - 1)}";
        // Runs from the executable's own folder, falling back to the LocalAi root when the path
        // has no directory part.
        string workDir = Path.GetDirectoryName(serverExe) ?? LocalAiEnginePaths.RootDir;

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = serverExe,
                Arguments = args,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = false,
                WorkingDirectory = workDir
            };
            _process = new Process { StartInfo = startInfo };
            _process.Start();
            // Starts asynchronous reading of the redirected stderr; this call is only valid after
            // Start.
            _process.BeginErrorReadLine();
            // Recorded after Start so the reuse check above compares against the model actually
            // loaded.
            _runningModelPath = modelPath;
        }
        catch (Exception ex)
        {
            onError?.Invoke("Failed to start llama-server: " + ex.Message);
            yield break;
        }

        // Counts poll iterations, not wall-clock seconds: each iteration can take two 2-second
        // ping timeouts plus the 1-second wait.
        const int maxSeconds = 120;
        for (int i = 0; i < maxSeconds; i++)
        {
            // A process that exits while loading is reported and cleared through Stop, so the
            // static state never keeps pointing at a dead server.
            if (_process.HasExited)
            {
                onError?.Invoke("Local AI engine exited early. Check Player.log — GPU layers may be too high (try 0).");
                Stop();
                yield break;
            }

            bool ok = false;
            yield return PingCoroutine(port, r => ok = r);
            if (ok)
            {
                onStatus?.Invoke("Local AI engine ready.");
                yield break;
            }

            onStatus?.Invoke($"Loading model into memory… {i + 1}s");
            yield return new WaitForSeconds(1f);
        }

        onError?.Invoke("Local AI engine timed out while loading. Try a smaller model or set GPU layers to 0.");
        Stop();
    }

    /// <summary>
    /// Reports true if either endpoint succeeds; /v1/models is tried only when /health fails.
    /// </summary>
    private static IEnumerator PingCoroutine(int port, Action<bool> onResult)
    {
        bool ok = false;
        string healthUrl = $"http://127.0.0.1:{port}/health";
        yield return PingUrlCoroutine(healthUrl, r => ok = r);

        if (!ok)
        {
            string modelsUrl = $"http://127.0.0.1:{port}/v1/models";
            yield return PingUrlCoroutine(modelsUrl, r => ok = r);
        }

        onResult?.Invoke(ok);
    }

    private static IEnumerator PingUrlCoroutine(string url, Action<bool> onResult)
    {
        using var req = UnityWebRequest.Get(url);
        // The 2-second timeout keeps each ping short, and any non-success result, such as a
        // refused connection while the server is still starting, counts as false.
        req.timeout = 2;
        yield return req.SendWebRequest();
        onResult?.Invoke(req.result == UnityWebRequest.Result.Success);
    }
}
