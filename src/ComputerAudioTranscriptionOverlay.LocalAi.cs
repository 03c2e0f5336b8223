using System;
using System.Collections;
using UnityEngine;

#if UNITY_EDITOR || UNITY_STANDALONE_WIN
public sealed partial class ComputerAudioTranscriptionOverlay : MonoBehaviour
{
    [SerializeField]
    private LocalAiModelSetup localAiModelSetup;

    [Header("Local AI (Unity model setup)")]
    [SerializeField]
    [Tooltip("When enabled, uses llama-server + GGUF from StreamingAssets (Inspector asset) instead of runtime downloads.")]
    private bool useUnityLocalModelSetup = true;

    private string _unitySetupServerPath;

    private string _unitySetupModelPath;

    private bool _modelDownloadBusy;

    private Coroutine _modelDownloadCoroutine;

    private string _localModelFile = LocalAiEnginePaths.DefaultModelFile;

    private string _localAiPortInput = LocalAiEnginePaths.DefaultPort.ToString();

    private string _localGpuLayersInput = "0";

    private string _modelDownloadStatus = string.Empty;

    private float _modelDownloadProgress = -1f;

    private string _modelDownloadingId = string.Empty;

    private bool UsesUnityModelSetup
    {
        get { return useUnityLocalModelSetup && localAiModelSetup != null; }
    }

    private void ApplyUnityLocalModelSetup()
    {
        _unitySetupServerPath = null;
        _unitySetupModelPath = null;
        if (!UsesUnityModelSetup)
        {
            return;
        }

        _unitySetupServerPath = localAiModelSetup.ResolveServerFullPath();
        _unitySetupModelPath = localAiModelSetup.ResolveModelFullPath();
        if (System.IO.File.Exists(_unitySetupModelPath))
        {
            _localModelFile = System.IO.Path.GetFileName(_unitySetupModelPath);
        }

        _localAiPortInput = localAiModelSetup.port.ToString();
        _localGpuLayersInput = localAiModelSetup.gpuLayers.ToString();
    }

    private string GetEffectiveServerExe()
    {
        if (UsesUnityModelSetup && localAiModelSetup.HasServerOnDisk())
        {
            return _unitySetupServerPath;
        }

        var downloaded = LocalAiEnginePaths.ResolveDownloadedServerExe();
        return string.IsNullOrEmpty(downloaded) ? null : downloaded;
    }

    private string GetEffectiveModelPath()
    {
        if (UsesUnityModelSetup && localAiModelSetup.HasModelOnDisk())
        {
            return _unitySetupModelPath;
        }

        return LocalAiEnginePaths.HasModel(_localModelFile)
            ? LocalAiEnginePaths.ModelPath(_localModelFile)
            : null;
    }

    private bool HasEffectiveLocalServer()
    {
        var path = GetEffectiveServerExe();
        return !string.IsNullOrEmpty(path) && System.IO.File.Exists(path);
    }

    private bool HasEffectiveLocalModel()
    {
        var path = GetEffectiveModelPath();
        return !string.IsNullOrEmpty(path) && System.IO.File.Exists(path);
    }

    private void LoadBuiltInLocalPrefs()
    {
        if (!UsesUnityModelSetup)
        {
            _localModelFile = PlayerPrefs.GetString("Transcription_LocalAiModelFile", LocalAiEnginePaths.DefaultModelFile);
            _localAiPortInput = PlayerPrefs.GetInt("Transcription_LocalAiPort", LocalAiEnginePaths.DefaultPort).ToString();
            _localGpuLayersInput = PlayerPrefs.GetInt("Transcription_LocalAiGpuLayers", 0).ToString();
        }

        ApplyUnityLocalModelSetup();
    }

    private void SaveBuiltInLocalPrefs()
    {
        if (UsesUnityModelSetup)
        {
            return;
        }

        PlayerPrefs.SetString("Transcription_LocalAiModelFile", _localModelFile.Trim());
        if (int.TryParse(_localAiPortInput.Trim(), out var port))
        {
            PlayerPrefs.SetInt("Transcription_LocalAiPort", port);
        }

        if (int.TryParse(_localGpuLayersInput.Trim(), out var layers))
        {
            PlayerPrefs.SetInt("Transcription_LocalAiGpuLayers", layers);
        }

        PlayerPrefs.Save();
    }

    private void OnLocalModelsSettingsOpened()
    {
        LocalAiEnginePaths.EnsureDirectories();
        ApplyUnityLocalModelSetup();
    }

    private void StartDownloadGgufModel(LocalModelCatalog.GgufEntry entry)
    {
        if (_modelDownloadBusy)
        {
            return;
        }

        if (UsesUnityModelSetup && localAiModelSetup != null && !localAiModelSetup.allowRuntimeDownload)
        {
            _modelDownloadStatus = "Runtime download disabled — add the GGUF under StreamingAssets/LocalAi/Models/.";
            return;
        }

        _modelDownloadCoroutine = StartCoroutine(DownloadGgufModelRoutine(entry));
    }

    private void StartDownloadEngine()
    {
        if (_modelDownloadBusy)
        {
            return;
        }

        if (UsesUnityModelSetup && localAiModelSetup != null && !localAiModelSetup.allowRuntimeDownload)
        {
            _modelDownloadStatus = "Runtime download disabled — copy llama-server.exe to StreamingAssets/LocalAi/.";
            return;
        }

        _modelDownloadCoroutine = StartCoroutine(DownloadEngineRoutine());
    }

    private IEnumerator DownloadEngineRoutine()
    {
        _modelDownloadBusy = true;
        _modelDownloadProgress = 0f;
        var failed = false;

        yield return LocalEngineDownloader.DownloadAndExtractCoroutine(
            (progress, status) =>
            {
                _modelDownloadProgress = progress;
                _modelDownloadStatus = status;
            },
            () => { },
            err =>
            {
                failed = true;
                _modelDownloadStatus = err;
            });

        if (!failed)
        {
            _modelDownloadStatus = "Engine installed. Download a model next.";
        }

        _modelDownloadBusy = false;
        _modelDownloadCoroutine = null;
    }

    private IEnumerator DownloadGgufModelRoutine(LocalModelCatalog.GgufEntry entry)
    {
        _modelDownloadBusy = true;
        _modelDownloadingId = entry.Id;
        _modelDownloadProgress = 0f;
        var failed = false;

        yield return LocalGgufDownloader.DownloadCoroutine(
            entry,
            (progress, status) =>
            {
                _modelDownloadProgress = progress;
                _modelDownloadStatus = status;
            },
            () => { },
            err =>
            {
                failed = true;
                _modelDownloadStatus = err;
            });

        if (!failed)
        {
            _localModelFile = entry.FileName;
            if (_subscriptionActive)
            {
                _chatProviderIndex = ProviderBuiltInLocal;
            }

            SaveBuiltInLocalPrefs();
            SaveOpenAiChatPrefs();
            _modelDownloadStatus = _subscriptionActive
                ? "Model ready: " + entry.Title
                : "Model downloaded. Subscribe to enable Built-in local provider.";
            ApplyUnityLocalModelSetup();
        }

        _modelDownloadBusy = false;
        _modelDownloadingId = string.Empty;
        _modelDownloadCoroutine = null;
    }

    private void UseGgufModel(LocalModelCatalog.GgufEntry entry)
    {
        if (!_subscriptionActive)
        {
            _status = "Paid plan required to use Built-in local provider.";
            return;
        }

        _localModelFile = entry.FileName;
        _chatProviderIndex = ProviderBuiltInLocal;
        SaveBuiltInLocalPrefs();
        SaveOpenAiChatPrefs();
        _status = "Using built-in model: " + entry.Title;
        ApplyUnityLocalModelSetup();
    }

    private int GetLocalAiPort()
    {
        if (UsesUnityModelSetup && localAiModelSetup != null)
        {
            return localAiModelSetup.port <= 0 ? LocalAiEnginePaths.DefaultPort : localAiModelSetup.port;
        }

        return int.TryParse(_localAiPortInput.Trim(), out var port) && port > 0
            ? port
            : LocalAiEnginePaths.DefaultPort;
    }

    private int GetLocalGpuLayers()
    {
        if (UsesUnityModelSetup && localAiModelSetup != null)
        {
            return Mathf.Clamp(localAiModelSetup.gpuLayers, 0, 999);
        }

        return int.TryParse(_localGpuLayersInput.Trim(), out var layers)
            ? Mathf.Clamp(layers, 0, 999)
            : 0;
    }

    private string GetLocalAiBaseUrl()
    {
        return "http://127.0.0.1:" + GetLocalAiPort();
    }

    private float DrawBuiltInLocalSection(float x, ref float y, float w)
    {
        if (UsesUnityModelSetup)
        {
            GUI.Label(new Rect(x, y, w, 20f), "Unity model setup (StreamingAssets):");
            y += 22f;
            GUI.Label(new Rect(x, y, w, 72f), "Unity StreamingAssets setup\n"
                + Application.streamingAssetsPath
                + "/LocalAi/\n"
                + localAiModelSetup.StatusSummary()
                + "\nMenu: Transparent Windows → Setup Local AI Model");
            y += 76f;
            GUI.Label(new Rect(x, y, w, 36f), "Engine: " + (localAiModelSetup.HasServerOnDisk()
                ? "✓ " + System.IO.Path.GetFileName(_unitySetupServerPath)
                : "✗ missing llama-server.exe"));
            y += 38f;
            GUI.Label(new Rect(x, y, w, 36f), "Model: " + (localAiModelSetup.HasModelOnDisk()
                ? "✓ " + System.IO.Path.GetFileName(_unitySetupModelPath)
                : "✗ missing .gguf in Models/"));
            y += 40f;

            if (!localAiModelSetup.allowRuntimeDownload)
            {
                GUI.Label(new Rect(x, y, w, 36f), "Runtime download is off — add files under Assets/StreamingAssets/LocalAi/ in the Unity project.");
                y += 40f;
            }
        }
        else
        {
            GUI.Label(new Rect(x, y, w, 20f), "Built-in local AI (runtime download):");
            y += 22f;
            GUI.Label(new Rect(x, y, w, 48f), "Files live in:\n" + LocalAiEnginePaths.RootDir);
            y += 52f;
        }

        var canDownload = !UsesUnityModelSetup || (localAiModelSetup != null && localAiModelSetup.allowRuntimeDownload);
        if (canDownload)
        {
            GUI.enabled = !_modelDownloadBusy;
            if (GUI.Button(new Rect(x, y, w * 0.48f, 26f), HasEffectiveLocalServer() ? "Engine installed ✓" : "Download engine"))
            {
                if (!HasEffectiveLocalServer())
                {
                    StartDownloadEngine();
                }
            }

            if (GUI.Button(new Rect(x + w * 0.52f, y, w * 0.48f, 26f), "Open models folder"))
            {
                LocalAiEnginePaths.EnsureDirectories();
                Application.OpenURL("file:///" + LocalAiEnginePaths.RootDir.Replace("\\", "/"));
            }

            GUI.enabled = true;
            y += 32f;
        }

        if (!UsesUnityModelSetup)
        {
            GUI.Label(new Rect(x, y, w, 20f), "GPU layers (0 = CPU only, 99 = try all GPU — faster if you have NVIDIA):");
            y += 22f;
            _localGpuLayersInput = GUI.TextField(new Rect(x, y, w * 0.3f, 24f), _localGpuLayersInput);
            y += 30f;
        }
        else
        {
            GUI.Label(new Rect(x, y, w, 20f), "GPU layers: " + GetLocalGpuLayers() + " (edit LocalAiModelSetup asset in Inspector)");
            y += 24f;
        }

        if (!string.IsNullOrEmpty(_modelDownloadStatus))
        {
            GUI.Label(new Rect(x, y, w, 36f), _modelDownloadStatus);
            y += 38f;
        }

        if (_modelDownloadBusy && _modelDownloadProgress >= 0f)
        {
            GUI.HorizontalSlider(new Rect(x, y, w, 18f), _modelDownloadProgress, 0f, 1f);
            y += 24f;
        }

        if (canDownload)
        {
            foreach (var entry in LocalModelCatalog.TextModels)
            {
                var installed = LocalAiEnginePaths.HasModel(entry.FileName)
                    || (UsesUnityModelSetup && localAiModelSetup.HasModelOnDisk()
                        && string.Equals(System.IO.Path.GetFileName(_unitySetupModelPath), entry.FileName, StringComparison.OrdinalIgnoreCase));
                var active = string.Equals(
                    System.IO.Path.GetFileName(GetEffectiveModelPath() ?? string.Empty),
                    entry.FileName,
                    StringComparison.OrdinalIgnoreCase);
                GUI.Label(new Rect(x, y, w * 0.52f, 36f), entry.Title + " · " + entry.SizeHint);
                GUI.enabled = !_modelDownloadBusy;
                if (installed)
                {
                    if (GUI.Button(new Rect(x + w * 0.54f, y, w * 0.2f, 24f), active ? "Active" : "Use"))
                    {
                        UseGgufModel(entry);
                    }
                }
                else
                {
                    var label = _modelDownloadingId == entry.Id ? "…" : "Download";
                    if (GUI.Button(new Rect(x + w * 0.54f, y, w * 0.2f, 24f), label))
                    {
                        StartDownloadGgufModel(entry);
                    }
                }

                GUI.enabled = true;
                y += 40f;
            }
        }

        return y;
    }

    private float DrawOllamaLegacySection(float x, ref float y, float w)
    {
        GUI.Label(new Rect(x, y, w, 36f), "Ollama (legacy — often slower). Install ollama.com separately.");
        y += 40f;
        GUI.Label(new Rect(x, y, w, 20f), "Ollama URL:");
        y += 22f;
        _ollamaBaseUrlInput = GUI.TextField(new Rect(x, y, w, 26f), _ollamaBaseUrlInput);
        y += 32f;
        GUI.Label(new Rect(x, y, w, 20f), "Ollama text model:");
        y += 22f;
        _ollamaModelInput = GUI.TextField(new Rect(x, y, w, 26f), _ollamaModelInput);
        y += 34f;
        return y;
    }
}
#endif
