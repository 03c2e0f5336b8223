using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Windows streaming dictation (SpeechRecognition DLL), hotkeys, and dictation → AI send logic.
/// </summary>
#if UNITY_EDITOR || UNITY_STANDALONE_WIN
public sealed partial class ComputerAudioTranscriptionOverlay : MonoBehaviour
{
    private const float DictationFinalizeTimeoutSeconds = 2.5f;
    private const float DebouncedAiSendDelaySeconds = 1.2f;

    private bool _dictationFinalizing;
    private bool _dictationStopCompleteReceived;
    private Coroutine _finalizeDictationCoroutine;
    private Coroutine _debouncedAiSendCoroutine;

    private HotkeyRebindSlot _hotkeyRebindSlot;

    [SerializeField]
    [Tooltip("When you stop recording (record hotkey again), send the transcript to AI automatically.")]
    private bool autoSendToAiOnStop = true;

    [SerializeField]
    [Tooltip("While still recording, send updated transcript to AI after each finalized phrase (debounced).")]
    private bool streamAiWhileRecording = true;

    [SerializeField]
    [Tooltip("After AI replies, start Windows dictation again automatically (or use the record hotkey manually).")]
    private bool autoStartListeningAfterAiReply = true;

    private string _transcriptAtLastAiSend = string.Empty;

    private KeyCode _mainPanelKey = KeyCode.S;
    private KeyCode _settingsPanelKey = KeyCode.F2;
    private KeyCode _recordKey = KeyCode.F10;
    private KeyCode _sendToAiKey = KeyCode.F11;
    private KeyCode _sendComposeKey = KeyCode.F9;
    private KeyCode _screenshotKey = KeyCode.F12;
    private KeyCode _askQuestionKey = KeyCode.F8;

    private enum HotkeyRebindSlot
    {
        None,
        MainPanel,
        SettingsPanel,
        Record,
        SendToAi,
        SendCompose,
        Screenshot,
        AskQuestion,
    }

    private void LoadDictationAiPrefs()
    {
        if (PlayerPrefs.HasKey("Transcription_AutoSendToAiOnStop"))
        {
            autoSendToAiOnStop = PlayerPrefs.GetInt("Transcription_AutoSendToAiOnStop", 1) != 0;
        }

        if (PlayerPrefs.HasKey("Transcription_StreamAiWhileRecording"))
        {
            streamAiWhileRecording = PlayerPrefs.GetInt("Transcription_StreamAiWhileRecording", 1) != 0;
        }

        if (PlayerPrefs.HasKey("Transcription_AutoStartListeningAfterAiReply"))
        {
            autoStartListeningAfterAiReply = PlayerPrefs.GetInt("Transcription_AutoStartListeningAfterAiReply", 1) != 0;
        }
    }

    private void SaveDictationAiPrefs()
    {
        PlayerPrefs.SetInt("Transcription_AutoSendToAiOnStop", autoSendToAiOnStop ? 1 : 0);
        PlayerPrefs.SetInt("Transcription_StreamAiWhileRecording", streamAiWhileRecording ? 1 : 0);
        PlayerPrefs.SetInt("Transcription_AutoStartListeningAfterAiReply", autoStartListeningAfterAiReply ? 1 : 0);
        PlayerPrefs.Save();
    }

    private void TryAutoStartListeningAfterAiReply()
    {
        if (!autoStartListeningAfterAiReply)
        {
            return;
        }

        EnqueueUi(DoAutoStartListeningAfterAiReply);
    }

    private void DoAutoStartListeningAfterAiReply()
    {
        if (_isRecording || _dictationFinalizing || _openAiBusy)
        {
            return;
        }

        if (_hideOverlayWhileSharing)
        {
            return;
        }

        if (!TryValidateForRecording(out var message))
        {
            if (!string.IsNullOrEmpty(message))
            {
                _status = message;
            }

            return;
        }

        TryBeginOsStreaming();
    }

    private string GetDisplayTranscript()
    {
        var committed = _transcript ?? string.Empty;
        var pending = _dictationHypothesis ?? string.Empty;
        if (string.IsNullOrWhiteSpace(pending))
        {
            return committed;
        }

        if (string.IsNullOrWhiteSpace(committed))
        {
            return pending;
        }

        return committed.TrimEnd() + " " + pending;
    }

    private void CommitPendingHypothesis()
    {
        if (string.IsNullOrWhiteSpace(_dictationHypothesis))
        {
            return;
        }

        AppendLiveTranscript(_dictationHypothesis);
        _dictationHypothesis = string.Empty;
    }

    private void NormalizeTranscript()
    {
        if (string.IsNullOrEmpty(_transcript))
        {
            return;
        }

        _transcript = _transcript.Trim();
    }

    private void OnDictationPhraseCommitted(string phrase)
    {
        if (string.IsNullOrWhiteSpace(phrase))
        {
            return;
        }

        if (_qaMode)
        {
            QaOnPhrase(phrase);
            return;
        }

        if (!streamAiWhileRecording)
        {
            return;
        }

        if (!_isRecording && !_dictationFinalizing)
        {
            return;
        }

        ScheduleDebouncedAiSendDuringRecording();
    }

    private void ScheduleDebouncedAiSendDuringRecording()
    {
        if (_debouncedAiSendCoroutine != null)
        {
            StopCoroutine(_debouncedAiSendCoroutine);
        }

        _debouncedAiSendCoroutine = StartCoroutine(DebouncedAiSendDuringRecordingRoutine());
    }

    private IEnumerator DebouncedAiSendDuringRecordingRoutine()
    {
        yield return new WaitForSeconds(DebouncedAiSendDelaySeconds);

        _debouncedAiSendCoroutine = null;

        if (!_isRecording && !_dictationFinalizing)
        {
            yield break;
        }

        if (string.IsNullOrWhiteSpace(_transcript))
        {
            yield break;
        }

        if (!HasUnsentTranscriptForAi())
        {
            yield break;
        }

        if (_openAiBusy)
        {
            yield break;
        }

        TrySendTranscriptToAi(force: false);
    }

    private void TrySendTranscriptToAi(bool force)
    {
        var unsent = GetUnsentTranscriptForAi();
        if (string.IsNullOrWhiteSpace(unsent))
        {
            return;
        }

        if (_openAiBusy)
        {
            if (!force)
            {
                return;
            }

            RequestCancelOpenAiIfRunning();
        }

        StartPostTranscriptToOpenAi(skipValidation: true, unsentOverride: unsent);
    }

    private void TryAutoSendAfterRecordingStopped()
    {
        if (_qaMode)
        {
            // Stopping dictation ends the question: settle timer may be pending,
            // so CancelQaSettle alone would swallow it. Evaluate immediately.
            CancelQaSettle();
            QaEvaluatePending();
            return;
        }

        if (!autoSendToAiOnStop)
        {
            return;
        }

        if (!HasUnsentTranscriptForAi())
        {
            return;
        }

        TrySendTranscriptToAi(force: true);
    }

    private string GetUnsentTranscriptForAi()
    {
        NormalizeTranscript();
        var current = _transcript ?? string.Empty;
        if (string.IsNullOrWhiteSpace(current))
        {
            return string.Empty;
        }

        var baseline = _transcriptAtLastAiSend ?? string.Empty;
        if (string.IsNullOrEmpty(baseline))
        {
            return current.Trim();
        }

        if (current.StartsWith(baseline, StringComparison.Ordinal))
        {
            return current.Substring(baseline.Length).Trim();
        }

        // Transcript was trimmed, reformatted, or dictation restarted.
        var common = LongestCommonPrefixLength(baseline, current);
        return current.Substring(common).Trim();
    }

    private bool HasUnsentTranscriptForAi()
    {
        return !string.IsNullOrWhiteSpace(GetUnsentTranscriptForAi());
    }

    private static int LongestCommonPrefixLength(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            return 0;
        }

        var max = Math.Min(a.Length, b.Length);
        for (var i = 0; i < max; i++)
        {
            if (a[i] != b[i])
            {
                return i;
            }
        }

        return max;
    }

    private void MarkTranscriptSentToAi()
    {
        NormalizeTranscript();
        _transcriptAtLastAiSend = _transcript ?? string.Empty;
    }

    private void CancelDebouncedAiSend()
    {
        if (_debouncedAiSendCoroutine == null)
        {
            return;
        }

        StopCoroutine(_debouncedAiSendCoroutine);
        _debouncedAiSendCoroutine = null;
    }

    private void BeginDictationFinalize()
    {
        if (_dictationFinalizing)
        {
            return;
        }

        CancelDebouncedAiSend();

        _isRecording = false;
        CancelDictationStallWatchdog();

        if (_finalizeDictationCoroutine != null)
        {
            StopCoroutine(_finalizeDictationCoroutine);
        }

        _finalizeDictationCoroutine = StartCoroutine(FinalizeDictationRoutine());
    }

    private IEnumerator FinalizeDictationRoutine()
    {
        _dictationFinalizing = true;
        _dictationStopCompleteReceived = false;
        _status = "Finishing dictation…";
        CommitPendingHypothesis();

        if (_dictationSession != null)
        {
            try
            {
                _dictationSession.Stop();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Dictation] Stop: " + e.Message);
            }

            var deadline = Time.realtimeSinceStartup + DictationFinalizeTimeoutSeconds;
            while (!_dictationStopCompleteReceived && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
        }

        CommitPendingHypothesis();
        NormalizeTranscript();
        _dictationHypothesis = string.Empty;
        _dictationSession?.Dispose();
        _dictationSession = null;
        _dictationFinalizing = false;
        _finalizeDictationCoroutine = null;

        if (string.IsNullOrWhiteSpace(_transcript))
        {
            _status = "Done (no speech detected).";
        }
        else
        {
            _status = "Recording complete.";
        }

        TryAutoSendAfterRecordingStopped();
    }

    private void LoadHotkeyPrefs()
    {
        // Migrate: old single "record" hotkey maps to specific legacy index (not the same as new default KeyCode values).
        if (!PlayerPrefs.HasKey("Transcription_Key_MainPanel")
            && PlayerPrefs.HasKey("Transcription_HotkeyIndex"))
        {
            var legacyIndex = Mathf.Clamp(PlayerPrefs.GetInt("Transcription_HotkeyIndex", 5), 0, 7);
            var legacyKeys = new[]
            {
                KeyCode.F5, KeyCode.F6, KeyCode.F7, KeyCode.F8,
                KeyCode.F9, KeyCode.F10, KeyCode.F11, KeyCode.F12,
            };
            _recordKey = legacyKeys[legacyIndex];
        }

        _mainPanelKey = TranscriptionHotkeys.Load("Transcription_Key_MainPanel", KeyCode.S);
        _settingsPanelKey = TranscriptionHotkeys.Load("Transcription_Key_SettingsPanel", KeyCode.F2);
        _recordKey = TranscriptionHotkeys.Load("Transcription_Key_Record", _recordKey);
        _sendToAiKey = TranscriptionHotkeys.Load("Transcription_Key_SendToAi", KeyCode.F11);
        _sendComposeKey = TranscriptionHotkeys.Load("Transcription_Key_SendCompose", KeyCode.F9);
        _screenshotKey = TranscriptionHotkeys.Load("Transcription_Key_Screenshot", KeyCode.F12);
        _askQuestionKey = TranscriptionHotkeys.Load("Transcription_Key_AskQuestion", KeyCode.F8);
    }

    private void SaveHotkeyPrefs()
    {
        TranscriptionHotkeys.Save("Transcription_Key_MainPanel", _mainPanelKey);
        TranscriptionHotkeys.Save("Transcription_Key_SettingsPanel", _settingsPanelKey);
        TranscriptionHotkeys.Save("Transcription_Key_Record", _recordKey);
        TranscriptionHotkeys.Save("Transcription_Key_SendToAi", _sendToAiKey);
        TranscriptionHotkeys.Save("Transcription_Key_SendCompose", _sendComposeKey);
        TranscriptionHotkeys.Save("Transcription_Key_Screenshot", _screenshotKey);
        TranscriptionHotkeys.Save("Transcription_Key_AskQuestion", _askQuestionKey);
    }

    private void AssignHotkey(HotkeyRebindSlot slot, KeyCode key)
    {
        if (key == KeyCode.None || !TranscriptionHotkeys.IsBindable(key))
        {
            return;
        }

        ClearHotkeyFromOtherSlots(slot, key);

        switch (slot)
        {
            case HotkeyRebindSlot.MainPanel:
                _mainPanelKey = key;
                break;
            case HotkeyRebindSlot.SettingsPanel:
                _settingsPanelKey = key;
                break;
            case HotkeyRebindSlot.Record:
                _recordKey = key;
                break;
            case HotkeyRebindSlot.SendToAi:
                _sendToAiKey = key;
                break;
            case HotkeyRebindSlot.SendCompose:
                _sendComposeKey = key;
                break;
            case HotkeyRebindSlot.Screenshot:
                _screenshotKey = key;
                break;
            case HotkeyRebindSlot.AskQuestion:
                _askQuestionKey = key;
                break;
        }

        SaveHotkeyPrefs();
        _status = "Hotkey set: " + TranscriptionHotkeys.DisplayName(key);
    }

    private void ClearHotkeyFromOtherSlots(HotkeyRebindSlot assignedSlot, KeyCode key)
    {
        if (assignedSlot != HotkeyRebindSlot.MainPanel && _mainPanelKey == key)
        {
            _mainPanelKey = KeyCode.None;
        }

        if (assignedSlot != HotkeyRebindSlot.SettingsPanel && _settingsPanelKey == key)
        {
            _settingsPanelKey = KeyCode.None;
        }

        if (assignedSlot != HotkeyRebindSlot.Record && _recordKey == key)
        {
            _recordKey = KeyCode.None;
        }

        if (assignedSlot != HotkeyRebindSlot.SendToAi && _sendToAiKey == key)
        {
            _sendToAiKey = KeyCode.None;
        }

        if (assignedSlot != HotkeyRebindSlot.SendCompose && _sendComposeKey == key)
        {
            _sendComposeKey = KeyCode.None;
        }

        if (assignedSlot != HotkeyRebindSlot.Screenshot && _screenshotKey == key)
        {
            _screenshotKey = KeyCode.None;
        }

        if (assignedSlot != HotkeyRebindSlot.AskQuestion && _askQuestionKey == key)
        {
            _askQuestionKey = KeyCode.None;
        }
    }

    private void ProcessHotkeyRebindCapture()
    {
        if (_hotkeyRebindSlot == HotkeyRebindSlot.None)
        {
            return;
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            _hotkeyRebindSlot = HotkeyRebindSlot.None;
            _status = "Hotkey change cancelled.";
            return;
        }

        foreach (var key in TranscriptionHotkeys.BindableKeys)
        {
            if (Input.GetKeyDown(key))
            {
                AssignHotkey(_hotkeyRebindSlot, key);
                _hotkeyRebindSlot = HotkeyRebindSlot.None;
                return;
            }
        }
    }

    private void ProcessHotkeyActions()
    {
        if (_hotkeyRebindSlot != HotkeyRebindSlot.None)
        {
            return;
        }

        if (_sendToAiKey != KeyCode.None && Input.GetKeyDown(_sendToAiKey))
        {
            StartPostTranscriptToOpenAi();
        }

        if (_sendComposeKey != KeyCode.None && Input.GetKeyDown(_sendComposeKey) && _mainPanelOpen)
        {
            StartPostComposeToAi();
        }

        if (_screenshotKey != KeyCode.None && Input.GetKeyDown(_screenshotKey))
        {
            StartPostScreenshotToOllama();
        }

        if (_askQuestionKey != KeyCode.None && Input.GetKeyDown(_askQuestionKey))
        {
            AskLastHeardAsQuestion();
        }

        if (_settingsPanelKey != KeyCode.None && Input.GetKeyDown(_settingsPanelKey))
        {
            SetAiConfigOpen(!_aiConfigOpen);
        }

        if (_mainPanelKey != KeyCode.None && Input.GetKeyDown(_mainPanelKey))
        {
            if (!_mainPanelOpen)
            {
                SetMainPanelOpen(true);
            }
            else if (GUIUtility.keyboardControl == 0)
            {
                SetMainPanelOpen(false);
            }
        }

        if (_recordKey != KeyCode.None && Input.GetKeyDown(_recordKey))
        {
            ToggleRecording();
        }
    }

    private string FormatHotkeySummary()
    {
        return TranscriptionHotkeys.DisplayName(_recordKey)
            + " record · "
            + TranscriptionHotkeys.DisplayName(_sendToAiKey)
            + " dictation · "
            + TranscriptionHotkeys.DisplayName(_sendComposeKey)
            + " compose · "
            + TranscriptionHotkeys.DisplayName(_screenshotKey)
            + " screenshot · "
            + TranscriptionHotkeys.DisplayName(_askQuestionKey)
            + " ask question · "
            + TranscriptionHotkeys.DisplayName(_mainPanelKey)
            + " panel · "
            + TranscriptionHotkeys.DisplayName(_settingsPanelKey)
            + " settings";
    }

    private float DrawHotkeyRebindRow(float x, float y, float w, string label, KeyCode current, HotkeyRebindSlot slot)
    {
        GUI.Label(new Rect(x, y, w * 0.52f, 22f), label);
        var display = _hotkeyRebindSlot == slot
            ? "Press a key… (Esc cancel)"
            : TranscriptionHotkeys.DisplayName(current);

        if (GUI.Button(new Rect(x + w * 0.54f, y, w * 0.46f, 24f), display))
        {
            _hotkeyRebindSlot = slot;
        }

        return y + 28f;
    }
}
#endif
