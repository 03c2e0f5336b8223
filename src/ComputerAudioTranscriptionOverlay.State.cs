using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Settings panel, UI thread jobs, Windows dictation session callbacks, and microphone recording.
/// </summary>
#if UNITY_EDITOR || UNITY_STANDALONE_WIN
public sealed partial class ComputerAudioTranscriptionOverlay : MonoBehaviour
{
    private bool _mainPanelOpen;

    private bool _hideOverlayWhileSharing;

    private bool _isRecording;

    private WindowsTransparentDesktopOverlay _desktopOverlay;

    private Func<Vector2, bool> _imguiChromeHitDelegate;

    private string _status = "Idle.";

    private string _transcript = string.Empty;

    private string _dictationHypothesis = string.Empty;

    private readonly object _uiJobsLock = new object();

    private List<Action> _uiJobsPending = new List<Action>(8);

    private List<Action> _uiJobsIdleBuffer = new List<Action>(8);

    private void Awake()
    {
        LoadHotkeyPrefs();
        EnsureLocalAiModelSetupReference();
        LoadDictationAiPrefs();
        LoadBillingPrefs();
        LoadOpenAiChatPrefs();
        LoadAnswerModePref();
        LoadQaPref();
        LoadScreenshotPrefs();
        LoadMainPanelPrefs();
        LoadChatHistoryPrefs();
        ApplyUnityLocalModelSetup();
    }

    private void EnsureLocalAiModelSetupReference()
    {
        if (!useUnityLocalModelSetup || localAiModelSetup != null)
        {
            return;
        }

        localAiModelSetup = ScriptableObject.CreateInstance<LocalAiModelSetup>();
        localAiModelSetup.name = "RuntimeLocalAiDefaults";
    }

    private void OnDestroy()
    {
        _sessionUserStyle = null;
        _sessionAssistantStyle = null;
        _sessionSystemStyle = null;
        _sessionUserButtonStyle = null;
        _sessionAssistantButtonStyle = null;
        _sessionSystemButtonStyle = null;
        _composeTextAreaStyle = null;
        _composeHintStyle = null;
        _dictationSession?.Dispose();
        _dictationSession = null;
        RequestCancelOpenAiIfRunning();
        CancelDebouncedAiSend();
        CancelQaSettle();
        CancelBillingVerificationIfRunning();
        if (_finalizeDictationCoroutine != null)
        {
            StopCoroutine(_finalizeDictationCoroutine);
            _finalizeDictationCoroutine = null;
        }

        LlamaServerLauncher.Stop();
        if (_modelDownloadCoroutine != null)
        {
            StopCoroutine(_modelDownloadCoroutine);
            _modelDownloadCoroutine = null;
        }

        var overlay = _desktopOverlay != null ? _desktopOverlay : FindFirstObjectByType<WindowsTransparentDesktopOverlay>();
        overlay?.SetForceUnityMouseInteraction(false);
    }

    private void Update()
    {
        FlushUiJobs();
        MaybeFireDictationStallWatchdog();
        TickAiWaitStatus();
        ProcessHotkeyActions();
        ProcessHotkeyRebindCapture();
    }

    // Queues work (e.g. from dictation callbacks) to run on the main thread in Update.
    private void EnqueueUi(Action action)
    {
        if (action == null)
        {
            return;
        }

        lock (_uiJobsLock)
        {
            _uiJobsPending.Add(action);
        }
    }

    private void FlushUiJobs()
    {
        List<Action> batch;
        lock (_uiJobsLock)
        {
            if (_uiJobsPending.Count == 0)
            {
                return;
            }

            batch = _uiJobsPending;
            _uiJobsPending = _uiJobsIdleBuffer;
            _uiJobsIdleBuffer = batch;
        }

        foreach (var job in batch)
        {
            try
            {
                job();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        batch.Clear();
    }

    private void CancelDictationStallWatchdog()
    {
        _dictationStallWatchdogActive = false;
        _dictationReceivedAnyEvent = false;
    }

    private void MarkDictationReceivedEvent()
    {
        _dictationReceivedAnyEvent = true;
        _dictationStallWatchdogActive = false;
    }

    private void EndDictationSessionWithError(string err, int hr)
    {
        CancelDictationStallWatchdog();
        CommitPendingHypothesis();
        NormalizeTranscript();
        _dictationHypothesis = string.Empty;
        _status = "Dictation: " + err + (hr != 0 && hr != unchecked((int)0xFFFFFFFF) ? " (0x" + hr.ToString("X8") + ")" : string.Empty);
        _isRecording = false;
        _dictationFinalizing = false;
        if (_finalizeDictationCoroutine != null)
        {
            StopCoroutine(_finalizeDictationCoroutine);
            _finalizeDictationCoroutine = null;
        }

        CancelDebouncedAiSend();
        _dictationSession?.Dispose();
        _dictationSession = null;
        if (!string.IsNullOrWhiteSpace(_transcript))
        {
            TryAutoSendAfterRecordingStopped();
        }
    }

    private void TryBeginOsStreaming()
    {
        if (_dictationFinalizing)
        {
            _status = "Still finishing last recording — wait a moment.";
            return;
        }

        CancelDictationStallWatchdog();
        CancelDebouncedAiSend();

        _dictationHypothesis = string.Empty;
        _dictationSession?.Dispose();
        _dictationSession = StreamingDictationSessionFactory.Create();
        if (_dictationSession == null)
        {
            _status = "Could not create dictation session.";
            return;
        }

        _isRecording = true;

        try
        {
            _dictationSession.Start(
                hypothesis => EnqueueUi(() =>
                {
                    if (!_isRecording && !_dictationFinalizing)
                    {
                        return;
                    }

                    MarkDictationReceivedEvent();
                    _dictationHypothesis = hypothesis ?? string.Empty;
                    _status = string.IsNullOrEmpty(_dictationHypothesis)
                        ? "Listening (Windows dictation)…"
                        : "Listening… " + _dictationHypothesis;
                }),
                (phrase, _) => EnqueueUi(() =>
                {
                    if (!_isRecording && !_dictationFinalizing)
                    {
                        return;
                    }

                    MarkDictationReceivedEvent();
                    _dictationHypothesis = string.Empty;
                    AppendLiveTranscript(phrase);
                    _status = "Listening (Windows dictation)…";
                    OnDictationPhraseCommitted(phrase);
                }),
                (err, hr) => EnqueueUi(() => EndDictationSessionWithError(err, hr)),
                () => EnqueueUi(() =>
                {
                    _dictationStopCompleteReceived = true;
                }));
        }
        catch (Exception e)
        {
            CancelDictationStallWatchdog();
            _isRecording = false;
            _dictationSession?.Dispose();
            _dictationSession = null;
            _status = "Dictation failed to start: " + e.Message;
            return;
        }

        _dictationStallWatchdogActive = true;
        _dictationReceivedAnyEvent = false;
        _dictationStallDeadline = Time.realtimeSinceStartup + DictationStallSeconds;

        _status = "Listening (Windows dictation)…";
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            _status += " Warning: no Internet — Windows dictation usually needs network for cloud recognition.";
        }
    }

    private void TryStopOsStreaming()
    {
        BeginDictationFinalize();
    }

    private sealed class SessionChatMessage
    {
        public SessionMessageRole role;
        public string text = string.Empty;
        public bool isStreaming;
        public SessionMessageSource source;
    }

    private enum SessionMessageRole
    {
        User,
        Assistant,
        SystemNote,
    }

    private enum SessionMessageSource
    {
        Typed,
        Dictation,
        Warmup,
        Screenshot,
        System,
    }

    private const float DictationStallSeconds = 72f;

    private IStreamingDictationSession _dictationSession;
    private bool _dictationStallWatchdogActive;
    private bool _dictationReceivedAnyEvent;
    private float _dictationStallDeadline;

    private void MaybeFireDictationStallWatchdog()
    {
        if (!_dictationStallWatchdogActive || !_isRecording || _dictationSession == null)
        {
            return;
        }

        if (_dictationReceivedAnyEvent)
        {
            CancelDictationStallWatchdog();
            return;
        }

        if (Time.realtimeSinceStartup < _dictationStallDeadline)
        {
            return;
        }

        CancelDictationStallWatchdog();
        CommitPendingHypothesis();
        NormalizeTranscript();

        _dictationHypothesis = string.Empty;
        _isRecording = false;

        try
        {
            _dictationSession?.Stop();
        }
        catch (Exception e)
        {
            Debug.LogWarning("[Dictation] Stall watchdog Stop: " + e.Message);
        }

        _dictationSession?.Dispose();
        _dictationSession = null;
        _status = "Dictation: no speech events from Windows after ~72s. On this PC check: (1) Sound → choose input → test default microphone and input level. (2) Settings → Privacy & security → Microphone → let desktop apps use it. (3) Privacy & security → Speech → on. (4) Time & language → Speech → Online speech recognition on. (5) Install the Windows speech/language pack for the language you speak. (6) Network/firewall for Microsoft speech. See Player.log for [Dictation] lines.";
        Debug.LogWarning("[Dictation] Stall watchdog: no hypothesis/result callbacks. " + _status);
    }

    private void OnEnable()
    {
        if (_desktopOverlay == null)
        {
            _desktopOverlay = FindFirstObjectByType<WindowsTransparentDesktopOverlay>();
        }

        if (_desktopOverlay != null)
        {
            _imguiChromeHitDelegate = IsScreenPointOverImGuiChrome;
            _desktopOverlay.ExtraScreenPointIsOverUnityContent = _imguiChromeHitDelegate;
            _desktopOverlay.SetHideFromTaskbar(true);
            _desktopOverlay.SetExcludeFromCapture(PlayerPrefs.GetInt("Transcription_ExcludeFromCapture", 0) != 0);
        }
    }

    private void OnDisable()
    {
        if (_desktopOverlay != null && _imguiChromeHitDelegate != null
            && _desktopOverlay.ExtraScreenPointIsOverUnityContent == _imguiChromeHitDelegate)
        {
            _desktopOverlay.ExtraScreenPointIsOverUnityContent = null;
        }

        _imguiChromeHitDelegate = null;
    }

    private void SetMainPanelOpen(bool open)
    {
        if (_mainPanelOpen == open)
        {
            return;
        }

        _mainPanelOpen = open;
        if (open)
        {
            _aiConfigOpen = false;
        }

        RefreshPanelMouseInteraction();
    }

    private void SetHideOverlayWhileSharing(bool hide)
    {
        if (_hideOverlayWhileSharing == hide)
        {
            return;
        }

        _hideOverlayWhileSharing = hide;
        if (hide)
        {
            SetMainPanelOpen(false);
        }

        _status = hide
            ? "Overlay hidden for sharing. Press F2 to open Settings and disable."
            : "Overlay visible.";
        RefreshPanelMouseInteraction();
    }

    private void SetAiConfigOpen(bool open)
    {
        if (_aiConfigOpen == open)
        {
            return;
        }

        _aiConfigOpen = open;
        if (open)
        {
            _mainPanelOpen = false;
        }

        RefreshPanelMouseInteraction();
    }

    private void RefreshPanelMouseInteraction()
    {
        if (_desktopOverlay == null)
        {
            _desktopOverlay = FindFirstObjectByType<WindowsTransparentDesktopOverlay>();
        }

        _desktopOverlay?.SetForceUnityMouseInteraction((_mainPanelOpen && !_hideOverlayWhileSharing) || _aiConfigOpen);
    }

    private void ToggleRecording()
    {
        if (_dictationFinalizing)
        {
            return;
        }

        if (_isRecording)
        {
            StopRecordingAndTranscribe();
        }
        else
        {
            StartRecording();
        }
    }

    private bool TryValidateForRecording(out string userMessage)
    {
        userMessage = null;
        if (Microphone.devices.Length == 0)
        {
            userMessage = "No recording device found. Plug in or enable a microphone, then set it as default under Windows Sound settings.";
            return false;
        }

        return true;
    }

    private void StartRecording()
    {
        if (!TryValidateForRecording(out var message))
        {
            _status = message;
            SetMainPanelOpen(true);
            return;
        }

        TryBeginOsStreaming();
    }

    private void StopRecordingAndTranscribe()
    {
        if (!_isRecording)
        {
            return;
        }

        TryStopOsStreaming();
    }

    private void AppendLiveTranscript(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        text = Regex.Replace(text.Trim(), @"\s+", " ");

        if (string.IsNullOrEmpty(_transcript))
        {
            _transcript = text;
            return;
        }

        text = TrimRepeatedPrefix(_transcript, text);
        if (text.Length == 0)
        {
            return;
        }

        _transcript = _transcript.TrimEnd() + " " + text;
    }

    // Windows can repeat very short phrase prefixes across continuous sessions
    // ("hello" then "hello there"). Keep useful newly spoken text without
    // displaying the same beginning over and over.
    private static string TrimRepeatedPrefix(string existing, string incoming)
    {
        var incomingWords = incoming.Split(' ');
        var existingWords = existing.TrimEnd().Split(' ');
        for (var size = Math.Min(Math.Min(incomingWords.Length, existingWords.Length), 12); size >= 1; size--)
        {
            var same = true;
            for (var i = 0; i < size; i++)
            {
                var existingWord = existingWords[existingWords.Length - size + i]
                    .Trim(',', '.', '?', '!', ';', ':');
                var incomingWord = incomingWords[i].Trim(',', '.', '?', '!', ';', ':');
                if (!string.Equals(existingWord, incomingWord, StringComparison.OrdinalIgnoreCase))
                {
                    same = false;
                    break;
                }
            }

            if (same && size >= 2)
            {
                return string.Join(" ", incomingWords, size, incomingWords.Length - size);
            }
        }

        return incoming;
    }
}
#endif
