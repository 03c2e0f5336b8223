using System.IO;
using UnityEngine;

/// <summary>
/// Optional: bundle a small GGUF + llama-server.exe under StreamingAssets and let the app start a local HTTP server.
/// No inference runs inside Unity — the llama.cpp server binary is still needed.
///
/// Setup:
/// 1. Download a small instruct GGUF (e.g. Qwen2.5-0.5B-Instruct Q4_K_M).
/// 2. Download a llama.cpp release for Windows (contains llama-server.exe).
/// 3. Put files under Assets/StreamingAssets/LocalAi/ (or set other relative paths below).
/// </summary>
[CreateAssetMenu(fileName = "LocalAiModelSetup", menuName = "Transcription/Local AI Model Setup")]
public class LocalAiModelSetup : ScriptableObject
{
    private const string DefaultServerRelative = "LocalAi/llama-server.exe";
    private const string DefaultModelRelative = "LocalAi/Models/" + LocalAiEnginePaths.DefaultModelFile;

    [Header("Files bundled with the player (relative to StreamingAssets)")]
    [Tooltip("e.g. LocalAi/llama-server.exe — copy from a llama.cpp Windows release.")]
    public string serverRelativePath = DefaultServerRelative;

    [Tooltip("e.g. LocalAi/Models/your-model.gguf — a small instruct GGUF.")]
    public string modelRelativePath = DefaultModelRelative;

    [Header("Runtime")]
    public int port = LocalAiEnginePaths.DefaultPort;

    [Tooltip("0 = CPU only. Raise if you have a GPU build of llama-server with CUDA/Vulkan.")]
    public int gpuLayers = 0;

    [Tooltip("If StreamingAssets files are missing, allow downloading engine/model at runtime.")]
    public bool allowRuntimeDownload = true;

    public string ResolveServerFullPath() => ResolveStreamingRelativePath(serverRelativePath);

    public string ResolveModelFullPath() => ResolveStreamingRelativePath(modelRelativePath);

    public bool HasServerOnDisk()
    {
        string path = ResolveServerFullPath();
        return !string.IsNullOrEmpty(path) && File.Exists(path);
    }

    public bool HasModelOnDisk()
    {
        string path = ResolveModelFullPath();
        return !string.IsNullOrEmpty(path) && File.Exists(path);
    }

    public string StatusSummary()
    {
        bool server = HasServerOnDisk();
        bool model = HasModelOnDisk();
        string serverText = server ? "engine OK" : "engine missing";
        string modelText = model ? "model OK" : "model missing";
        return $"{serverText}, {modelText}";
    }

    private static string ResolveStreamingRelativePath(string relative)
    {
        if (string.IsNullOrWhiteSpace(relative))
        {
            return null;
        }

        relative = relative.Replace('\\', '/').TrimStart('/');

        string runtimePath = Path.Combine(Application.streamingAssetsPath, relative);
        if (File.Exists(runtimePath))
        {
            return Path.GetFullPath(runtimePath);
        }

        // Editor fallback: files copied to project Assets but not synced into streamingAssetsPath yet.
        string projectRoot = Directory.GetParent(Application.dataPath)?.FullName;
        if (!string.IsNullOrEmpty(projectRoot))
        {
            string editorPath = Path.Combine(projectRoot, "Assets", "StreamingAssets", relative);
            if (File.Exists(editorPath))
            {
                return Path.GetFullPath(editorPath);
            }
        }

        return Path.GetFullPath(runtimePath);
    }
}
