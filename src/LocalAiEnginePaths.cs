using System.IO;
using UnityEngine;

/// <summary>
/// Paths for optional local llama-server + GGUF (writable player data).
/// </summary>
public static class LocalAiEnginePaths
{
    public const int DefaultPort = 8765;

    /// <summary>Default instruct-tuned GGUF file name.</summary>
    public const string DefaultModelFile = "qwen2.5-0.5b-instruct-q4_k_m.gguf";

    public static string RootDir => Path.Combine(Application.persistentDataPath, "LocalAi");

    /// <summary>Downloaded GGUFs.</summary>
    public static string ModelsDir => Path.Combine(RootDir, "Models");

    /// <summary>Downloaded llama-server and its DLLs (kept out of Models so they never show as GGUFs).</summary>
    public static string EngineDir => Path.Combine(RootDir, "engine");

    public static string ServerExe => Path.Combine(EngineDir, "llama-server.exe");

    /// <summary>Where the binary sat before engine/ existed; falls back to it if present.</summary>
    public static string LegacyServerExe => Path.Combine(RootDir, "llama-server.exe");

    public static string ModelPath(string fileName) => Path.Combine(ModelsDir, fileName);

    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(RootDir);
        Directory.CreateDirectory(ModelsDir);
    }

    public static bool HasServer => File.Exists(ServerExe) || File.Exists(LegacyServerExe);

    /// <summary>Preferred llama-server path (engine/ first, legacy root second), or null.</summary>
    public static string ResolveDownloadedServerExe()
    {
        if (File.Exists(ServerExe))
        {
            return ServerExe;
        }

        if (File.Exists(LegacyServerExe))
        {
            return LegacyServerExe;
        }

        return null;
    }

    public static bool HasModel(string fileName)
        => !string.IsNullOrEmpty(fileName) && File.Exists(ModelPath(fileName));
}
