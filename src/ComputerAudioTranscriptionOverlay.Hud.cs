using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// HUD panels, main panel UI, session chat, screenshots, and IMGUI chrome hit-testing.
/// </summary>
#if UNITY_EDITOR || UNITY_STANDALONE_WIN
public sealed partial class ComputerAudioTranscriptionOverlay : MonoBehaviour
{
    // HUD layout (IMGUI uses top-left origin; panels are bottom-anchored).
    private const float MainPanelWidth = 560f;
    private const float HudPad = 8f;
    private const float MiniHudHeight = 280f;
    private const float ComposePanelHeight = 58f;
    private const float DictationLogMinHeight = 72f;

    private const int DefaultMainPanelTextSize = 11;
    private const int MinMainPanelTextSize = 8;
    private const int MaxMainPanelTextSize = 20;
    private const float MinMainPanelOpacity = 0.12f;
    private const float MinMainPanelTextOpacity = 0.12f;

    private bool _aiConfigOpen;

    private Vector2 _settingsScroll;

    private GUIStyle _composeTextAreaStyle;

    private GUIStyle _composeHintStyle;

    private float _mainPanelOpacity = 0.9f;

    private float _mainPanelTextOpacity = 1f;

    private int _mainPanelTextSize = DefaultMainPanelTextSize;

    private bool _showDictationLog = true;

    private string _composeInput = string.Empty;

    [SerializeField]
    [Tooltip("Screen-space margin for the mini transcript HUD (bottom-left stack).")]
    private Vector2 settingsButtonMargin = new Vector2(16f, 16f);

    private void LoadMainPanelPrefs()
    {
        _mainPanelOpacity = PlayerPrefs.GetFloat("Transcription_MainPanelOpacity", 0.9f);
        _mainPanelOpacity = Mathf.Clamp(_mainPanelOpacity, MinMainPanelOpacity, 1f);
        _mainPanelTextOpacity = PlayerPrefs.GetFloat("Transcription_MainPanelTextOpacity", 1f);
        _mainPanelTextOpacity = Mathf.Clamp(_mainPanelTextOpacity, MinMainPanelTextOpacity, 1f);
        _mainPanelTextSize = PlayerPrefs.GetInt("Transcription_MainPanelTextSize", DefaultMainPanelTextSize);
        _mainPanelTextSize = Mathf.Clamp(_mainPanelTextSize, MinMainPanelTextSize, MaxMainPanelTextSize);
        _hideOverlayWhileSharing = PlayerPrefs.GetInt("Transcription_HideOverlayWhileSharing", 0) != 0;
        _showDictationLog = PlayerPrefs.GetInt("Transcription_ShowDictationLog", 1) != 0;
        _excludeFromCapture = PlayerPrefs.GetInt("Transcription_ExcludeFromCapture", 0) != 0;
    }

    private bool _excludeFromCapture;

    private void ApplyExcludeFromCapture(bool exclude)
    {
        _excludeFromCapture = exclude;
        PlayerPrefs.SetInt("Transcription_ExcludeFromCapture", exclude ? 1 : 0);
        PlayerPrefs.Save();

        if (_desktopOverlay == null)
        {
            _desktopOverlay = FindFirstObjectByType<WindowsTransparentDesktopOverlay>();
        }

        if (_desktopOverlay != null && !_desktopOverlay.SetExcludeFromCapture(exclude) && exclude)
        {
            _status = "Could not exclude from capture (needs Windows 10 2004+).";
        }
    }

    private void SaveMainPanelOpacity()
    {
        PlayerPrefs.SetFloat("Transcription_MainPanelOpacity", _mainPanelOpacity);
        PlayerPrefs.Save();
    }

    private void SaveMainPanelTextOpacity()
    {
        PlayerPrefs.SetFloat("Transcription_MainPanelTextOpacity", _mainPanelTextOpacity);
        PlayerPrefs.Save();
    }

    private void SaveMainPanelTextSize()
    {
        PlayerPrefs.SetInt("Transcription_MainPanelTextSize", _mainPanelTextSize);
        PlayerPrefs.Save();
    }

    private void InvalidateTextStyles()
    {
        _sessionUserStyle = null;
        _sessionAssistantStyle = null;
        _sessionSystemStyle = null;
        _dictationLogStyle = null;
        _sessionUserButtonStyle = null;
        _sessionAssistantButtonStyle = null;
        _sessionSystemButtonStyle = null;
        _composeTextAreaStyle = null;
        _composeHintStyle = null;
    }

    private void SetMainPanelTextSize(int size)
    {
        var clamped = Mathf.Clamp(size, MinMainPanelTextSize, MaxMainPanelTextSize);
        if (clamped == _mainPanelTextSize)
        {
            return;
        }

        _mainPanelTextSize = clamped;
        SaveMainPanelTextSize();
        InvalidateTextStyles();
    }

    private int GetSecondaryTextSize()
    {
        return Mathf.Max(MinMainPanelTextSize, _mainPanelTextSize - 1);
    }

    private int GetHintTextSize()
    {
        return Mathf.Max(MinMainPanelTextSize, _mainPanelTextSize - 2);
    }

    private void SaveHideOverlayWhileSharing()
    {
        PlayerPrefs.SetInt("Transcription_HideOverlayWhileSharing", _hideOverlayWhileSharing ? 1 : 0);
        PlayerPrefs.Save();
    }

    private void SaveShowDictationLog()
    {
        PlayerPrefs.SetInt("Transcription_ShowDictationLog", _showDictationLog ? 1 : 0);
        PlayerPrefs.Save();
    }

    private static Color ApplyTextOpacity(Color baseColor, float textOpacity)
    {
        return new Color(baseColor.r, baseColor.g, baseColor.b, baseColor.a * textOpacity);
    }

    private void DrawMainPanelOpacitySlider(float x, float y, float w)
    {
        GUI.Label(new Rect(x, y, 100f, 20f), "Panel opacity");
        var next = GUI.HorizontalSlider(
            new Rect(x + 104f, y + 2f, w - 158f, 16f),
            _mainPanelOpacity,
            MinMainPanelOpacity,
            1f);
        GUI.Label(new Rect(x + w - 50f, y, 50f, 20f), Mathf.RoundToInt(next * 100f) + "%");
        if (!Mathf.Approximately(next, _mainPanelOpacity))
        {
            _mainPanelOpacity = next;
            SaveMainPanelOpacity();
        }
    }

    private void DrawMainPanelTextOpacitySlider(float x, float y, float w)
    {
        GUI.Label(new Rect(x, y, 100f, 20f), "Text opacity");
        var next = GUI.HorizontalSlider(
            new Rect(x + 104f, y + 2f, w - 158f, 16f),
            _mainPanelTextOpacity,
            MinMainPanelTextOpacity,
            1f);
        GUI.Label(new Rect(x + w - 50f, y, 50f, 20f), Mathf.RoundToInt(next * 100f) + "%");
        if (!Mathf.Approximately(next, _mainPanelTextOpacity))
        {
            _mainPanelTextOpacity = next;
            SaveMainPanelTextOpacity();
            InvalidateTextStyles();
        }
    }

    private void DrawMainPanelTextSizeControls(float x, float y, float w)
    {
        GUI.Label(new Rect(x, y, 100f, 20f), "Text size");
        GUI.enabled = _mainPanelTextSize > MinMainPanelTextSize;
        if (GUI.Button(new Rect(x + 104f, y, 30f, 22f), "−"))
        {
            SetMainPanelTextSize(_mainPanelTextSize - 1);
        }

        GUI.enabled = _mainPanelTextSize < MaxMainPanelTextSize;
        if (GUI.Button(new Rect(x + 138f, y, 30f, 22f), "+"))
        {
            SetMainPanelTextSize(_mainPanelTextSize + 1);
        }

        GUI.enabled = true;
        GUI.Label(new Rect(x + 174f, y, 80f, 20f), _mainPanelTextSize + " pt");
    }

    private void DrawMainPanelOpacitySliders(float x, ref float y, float w)
    {
        DrawMainPanelOpacitySlider(x, y, w);
        y += 26f;
        DrawMainPanelTextOpacitySlider(x, y, w);
        y += 26f;
        DrawMainPanelTextSizeControls(x, y, w);
        y += 26f;
    }

    private GUIStyle GetComposeTextAreaStyle()
    {
        if (_composeTextAreaStyle == null)
        {
            _composeTextAreaStyle = new GUIStyle(GUI.skin.textArea)
            {
                wordWrap = true,
                fontSize = _mainPanelTextSize,
            };
        }

        _composeTextAreaStyle.fontSize = _mainPanelTextSize;
        return _composeTextAreaStyle;
    }

    private GUIStyle GetComposeHintStyle()
    {
        var size = GetHintTextSize();
        if (_composeHintStyle == null)
        {
            _composeHintStyle = new GUIStyle(GUI.skin.label)
            {
                wordWrap = true,
                fontSize = size,
            };
        }

        _composeHintStyle.fontSize = size;
        return _composeHintStyle;
    }

    private void OnGUI()
    {
        if (_aiConfigOpen)
        {
            DrawAdvancedConfigPanel();
            return;
        }

        if (_hideOverlayWhileSharing)
        {
            return;
        }

        if (_mainPanelOpen)
        {
            DrawMainPanel(centered: true);
            return;
        }

        if (HasOverlayContent())
        {
            DrawMainPanel(centered: false);
        }
    }

    private void DrawMainPanel(bool centered)
    {
        float panelW;
        float panelH;
        float x;
        float y;

        if (centered)
        {
            panelW = MainPanelWidth;
            panelH = Screen.height * 0.78f;
            x = (Screen.width - panelW) * 0.5f;
            y = (Screen.height - panelH) * 0.5f;
        }
        else
        {
            panelW = Mathf.Clamp(Screen.width * 0.44f, MiniHudHeight, MainPanelWidth);
            panelH = MiniHudHeight;
            x = HudPad;
            y = Screen.height - panelH - settingsButtonMargin.y - HudPad;
        }

        var previousColor = GUI.backgroundColor;
        GUI.backgroundColor = new Color(
            previousColor.r,
            previousColor.g,
            previousColor.b,
            previousColor.a * _mainPanelOpacity);
        GUI.Box(new Rect(x, y, panelW, panelH), centered ? "Session chat" : string.Empty);

        var innerX = x + 12f;
        var innerY = y + (centered ? 28f : HudPad);
        var innerW = panelW - 24f;
        var footerH = centered ? 144f : 0f;
        var composeH = centered ? ComposePanelHeight : 0f;
        var logH = centered && _showDictationLog ? Mathf.Max(DictationLogMinHeight, panelH * 0.18f) : 0f;
        var logBlockH = centered ? 26f + logH + (_showDictationLog ? 8f : 0f) : 0f;
        var chatViewH = panelH - (centered ? 28f : HudPad) - footerH - composeH - logBlockH - (centered ? 52f : 0f);
        chatViewH = Mathf.Max(80f, chatViewH);

        var previousContentColor = GUI.color;
        GUI.color = ApplyTextOpacity(previousContentColor, _mainPanelTextOpacity);

        if (centered)
        {
            GUI.Label(new Rect(innerX, innerY, innerW * 0.42f, 20f), "Session history (click to copy)");
            GUI.enabled = HasSessionMessages();
            if (GUI.Button(new Rect(innerX + innerW - 294f, innerY, 90f, 22f), "Save .txt"))
            {
                ExportSessionToFile();
            }

            if (GUI.Button(new Rect(innerX + innerW - 196f, innerY, 88f, 22f), "Copy session"))
            {
                ExportSessionToClipboard();
            }

            if (GUI.Button(new Rect(innerX + innerW - 100f, innerY, 100f, 22f), "Clear session"))
            {
                ClearSessionChat();
            }

            GUI.enabled = true;

            innerY += 24f;
            DrawSessionHistoryScroll(innerX, innerY, innerW, chatViewH);
            innerY += chatViewH + 8f;

            var showLog = GUI.Toggle(new Rect(innerX, innerY, innerW, 22f), _showDictationLog, "Show dictation log");
            if (showLog != _showDictationLog)
            {
                _showDictationLog = showLog;
                SaveShowDictationLog();
            }

            innerY += 26f;

            if (_showDictationLog)
            {
                DrawDictationLogScroll(innerX, innerY, innerW, logH);
                innerY += logH + 8f;
            }

            innerY = DrawComposePanel(innerX, innerY, innerW);
        }
        else
        {
            DrawSessionHistoryScroll(innerX, innerY, innerW, chatViewH);
            innerY += chatViewH + 4f;
        }

        if (!string.IsNullOrEmpty(_openAiLastError))
        {
            var errColor = ApplyTextOpacity(new Color(1f, 0.45f, 0.45f, 1f), Mathf.Max(_mainPanelTextOpacity, 0.65f));
            var prevErr = GUI.color;
            GUI.color = errColor;
            GUI.Label(
                new Rect(innerX, innerY, innerW, 32f),
                TailForHud(_openAiLastError, centered ? QaManualTailChars : 240));
            GUI.color = prevErr;
        }

        GUI.color = previousContentColor;

        if (centered)
        {
            innerY += 4f;
            GUI.backgroundColor = previousColor;
            DrawMainPanelOpacitySliders(innerX, ref innerY, innerW);
            GUI.backgroundColor = new Color(
                previousColor.r,
                previousColor.g,
                previousColor.b,
                previousColor.a * _mainPanelOpacity);

            GUI.enabled = !_openAiBusy && !UseBuiltInLocal;
            if (GUI.Button(
                    new Rect(innerX, innerY, innerW, 30f),
                    UseBuiltInLocal ? "Screenshot (Ollama only)" : "Screenshot → Ollama"))
            {
                if (!UseBuiltInLocal)
                {
                    StartPostScreenshotToOllama();
                }
            }

            GUI.enabled = true;

            innerY += 36f;
            GUI.backgroundColor = previousColor;
            GUI.Label(
                new Rect(innerX, innerY, innerW, 36f),
                FormatHotkeySummary() + " · " + _status);
        }

        GUI.backgroundColor = previousColor;
    }

    private void DrawSessionHistoryScroll(float x, float y, float w, float viewH)
    {
        EnsureSessionChatStyles();
        var viewRect = new Rect(x, y, w, viewH);
        var innerW = w - 22f;
        var contentH = CalcSessionHistoryContentHeight(innerW);
        _sessionHistoryScroll = GUI.BeginScrollView(viewRect, _sessionHistoryScroll, new Rect(0f, 0f, innerW, contentH));

        var cy = 4f;
        if (_sessionMessages.Count == 0)
        {
            GUI.Label(new Rect(0f, cy, innerW, 40f), "No messages yet — type below or dictate.", _sessionUserStyle);
        }
        else
        {
            foreach (var msg in _sessionMessages)
            {
                var btnStyle = GetSessionMessageButtonStyle(msg.role);
                var label = FormatSessionMessageLabel(msg);
                var h = btnStyle.CalcHeight(new GUIContent(label), innerW);
                if (GUI.Button(new Rect(0f, cy, innerW, h), label, btnStyle))
                {
                    CopySessionMessageToClipboard(msg);
                }

                cy += h + 8f;
            }
        }

        GUI.EndScrollView();

        if (_sessionScrollToBottom && contentH > viewH)
        {
            _sessionHistoryScroll.y = contentH - viewH;
            _sessionScrollToBottom = false;
        }
        else if (_openAiBusy && contentH > viewH)
        {
            _sessionHistoryScroll.y = contentH - viewH;
        }
    }

    private void DrawDictationLogScroll(float x, float y, float w, float viewH)
    {
        EnsureSessionChatStyles();
        var viewRect = new Rect(x, y, w, viewH);
        var innerW = w - 22f;
        var log = GetDisplayTranscript();
        if (_isRecording || _dictationFinalizing)
        {
            log = string.IsNullOrEmpty(log) ? _status : log;
            log += "\n● " + (_dictationFinalizing ? "finishing…" : "recording…");
        }

        if (string.IsNullOrEmpty(log))
        {
            log = "(No dictation yet — press " + TranscriptionHotkeys.DisplayName(_recordKey) + " to record.)";
        }

        var contentH = Mathf.Max(viewH, _dictationLogStyle.CalcHeight(new GUIContent(log), innerW));
        _dictationLogScroll = GUI.BeginScrollView(viewRect, _dictationLogScroll, new Rect(0f, 0f, innerW, contentH));
        GUI.Label(new Rect(0f, 0f, innerW, contentH), log, _dictationLogStyle);
        GUI.EndScrollView();

        if ((_isRecording || _dictationFinalizing) && contentH > viewH)
        {
            _dictationLogScroll.y = contentH - viewH;
        }
    }

    private float DrawComposePanel(float x, float y, float w)
    {
        GUI.Label(new Rect(x, y, w * 0.55f, 20f), "Message to AI");
        y += 22f;
        const float sendBtnW = 72f;
        var inputW = w - sendBtnW - 16f;
        const float inputH = 52f;
        var inputRect = new Rect(x, y, inputW, inputH);
        GUI.SetNextControlName("ComposeInput");
        TryHandleComposeSendBeforeTextArea();
        _composeInput = GUI.TextArea(inputRect, _composeInput, GetComposeTextAreaStyle());

        var sendLabel = _openAiBusy ? "Wait…" : "Send";
        GUI.enabled = !_openAiBusy;
        if (GUI.Button(new Rect(x + inputW + 8f, y + 12f, sendBtnW, 28f), sendLabel))
        {
            StartPostComposeToAi();
        }

        GUI.enabled = true;

        GUI.Label(
            new Rect(x, y + inputH + 2f, w, 32f),
            "Enter send · Shift+Enter newline · " + TranscriptionHotkeys.DisplayName(_sendComposeKey)
            + " compose · " + TranscriptionHotkeys.DisplayName(_sendToAiKey) + " dictation",
            GetComposeHintStyle());

        return y + inputH + 36f;
    }

    private void TryHandleComposeSendBeforeTextArea()
    {
        if (Event.current.type != EventType.KeyDown)
        {
            return;
        }

        if (Event.current.keyCode != KeyCode.Return && Event.current.keyCode != KeyCode.KeypadEnter)
        {
            return;
        }

        if (Event.current.shift)
        {
            return;
        }

        if (GUI.GetNameOfFocusedControl() != "ComposeInput")
        {
            return;
        }

        StartPostComposeToAi();
        Event.current.Use();
        GUI.FocusControl(null);
    }

    private void DrawAdvancedConfigPanel()
    {
        OnLocalModelsSettingsOpened();
        var panelW = 520f;
        var panelH = Mathf.Min(Screen.height * 0.85f, 720f);
        var x = (Screen.width - panelW) * 0.5f;
        var y = (Screen.height - panelH) * 0.5f;
        GUI.Box(
            new Rect(x, y, panelW, panelH),
            "Settings (" + TranscriptionHotkeys.DisplayName(_settingsPanelKey) + " to close — transcript panel hidden)");

        var viewRect = new Rect(x + 8f, y + 24f, panelW - 16f, panelH - 32f);
        var contentH = 2170f;
        _settingsScroll = GUI.BeginScrollView(viewRect, _settingsScroll, new Rect(0f, 0f, panelW - 24f, contentH));

        var cy = 4f;
        const float cx = 6f;
        var innerW = panelW - 24f - 12f;
        const float rowH = 22f;

        GUI.Label(new Rect(cx, cy, innerW, 36f), "Click a hotkey button, then press the new key (Esc cancels). Main panel and settings use separate keys.");
        cy += 40f;

        cy = DrawHotkeyRebindRow(cx, cy, innerW, "Main panel (session chat):", _mainPanelKey, HotkeyRebindSlot.MainPanel);
        cy = DrawHotkeyRebindRow(cx, cy, innerW, "Settings panel (this screen):", _settingsPanelKey, HotkeyRebindSlot.SettingsPanel);
        cy = DrawHotkeyRebindRow(cx, cy, innerW, "Record dictation:", _recordKey, HotkeyRebindSlot.Record);
        cy = DrawHotkeyRebindRow(cx, cy, innerW, "Send dictation to AI:", _sendToAiKey, HotkeyRebindSlot.SendToAi);
        cy = DrawHotkeyRebindRow(cx, cy, innerW, "Send compose message:", _sendComposeKey, HotkeyRebindSlot.SendCompose);
        cy = DrawHotkeyRebindRow(cx, cy, innerW, "Screenshot → Ollama:", _screenshotKey, HotkeyRebindSlot.Screenshot);
        cy = DrawHotkeyRebindRow(cx, cy, innerW, "Answer last-heard question:", _askQuestionKey, HotkeyRebindSlot.AskQuestion);

        cy += 8f;
        var hideOverlay = GUI.Toggle(new Rect(cx, cy, innerW, rowH), _hideOverlayWhileSharing, "Hide transcript/reply overlay while sharing screen (F2 opens Settings)");
        if (hideOverlay != _hideOverlayWhileSharing)
        {
            SetHideOverlayWhileSharing(hideOverlay);
            SaveHideOverlayWhileSharing();
        }

        cy += 26f;
        var captureExclude = GUI.Toggle(new Rect(cx, cy, innerW, rowH), _excludeFromCapture, "Hide this window from screen capture / recording (visible only to you)");
        if (captureExclude != _excludeFromCapture)
        {
            ApplyExcludeFromCapture(captureExclude);
        }

        cy += 26f;
        var autoSendToAi = GUI.Toggle(new Rect(cx, cy, innerW, rowH), autoSendToAiOnStop, "Auto-send new text to AI when recording stops");
        if (autoSendToAi != autoSendToAiOnStop)
        {
            autoSendToAiOnStop = autoSendToAi;
        }

        cy += 26f;
        var streamAi = GUI.Toggle(new Rect(cx, cy, innerW, rowH), streamAiWhileRecording, "Stream AI while recording (sends only new phrases, ~1s delay)");
        if (streamAi != streamAiWhileRecording)
        {
            streamAiWhileRecording = streamAi;
        }

        cy += 26f;
        var autoListen = GUI.Toggle(new Rect(cx, cy, innerW, rowH), autoStartListeningAfterAiReply, "Auto-start listening after AI reply (or press record hotkey manually)");
        if (autoListen != autoStartListeningAfterAiReply)
        {
            autoStartListeningAfterAiReply = autoListen;
        }

        cy += 26f;
        var chatHistory = GUI.Toggle(new Rect(cx, cy, innerW, rowH), _includeChatHistoryInAiRequests, "Include session chat history in AI requests (better follow-ups)");
        if (chatHistory != _includeChatHistoryInAiRequests)
        {
            _includeChatHistoryInAiRequests = chatHistory;
        }

        cy += 26f;
        GUI.Label(new Rect(cx, cy, innerW, 20f), "Prior turns to send (1–20 pairs):");
        cy += 22f;
        _chatHistoryTurnCountInput = GUI.TextField(new Rect(cx, cy, 72f, 24f), _chatHistoryTurnCountInput);
        GUI.Label(new Rect(cx + 80f, cy + 4f, innerW - 80f, 20f), "Each pair = your message + AI reply");
        cy += 32f;

        var pick = GUI.SelectionGrid(
            new Rect(cx, cy, innerW, 28f),
            _chatProviderIndex,
            new[] { "OpenAI (cloud)", "Built-in local (fast)", "Ollama (legacy)" },
            3);
        if (pick != _chatProviderIndex)
        {
            if (pick != ProviderOpenAi && !_subscriptionActive)
            {
                _chatProviderIndex = ProviderOpenAi;
                _billingStatus = "Paid plan required for Built-in local/Ollama.";
                _status = _billingStatus;
            }
            else
            {
                _chatProviderIndex = pick;
            }
        }

        cy += 36f;

        if (_chatProviderIndex == ProviderOpenAi)
        {
            GUI.Label(new Rect(cx, cy, innerW, 20f), "OpenAI API key:");
            cy += 22f;
            _openAiApiKeyInput = GUI.TextField(new Rect(cx, cy, innerW, 26f), _openAiApiKeyInput);
            cy += 32f;
            GUI.Label(new Rect(cx, cy, innerW, 20f), "OpenAI model:");
            cy += 22f;
            _openAiModelInput = GUI.TextField(new Rect(cx, cy, innerW, 26f), _openAiModelInput);
            cy += 34f;
        }
        else if (_chatProviderIndex == ProviderBuiltInLocal)
        {
            cy = DrawBuiltInLocalSection(cx, ref cy, innerW);
            cy += 4f;
            GUI.Label(new Rect(cx, cy, innerW, 20f), "Max reply tokens:");
            cy += 22f;
            _ollamaMaxTokensInput = GUI.TextField(new Rect(cx, cy, innerW, 26f), _ollamaMaxTokensInput);
            cy += 34f;
        }
        else
        {
            cy = DrawOllamaLegacySection(cx, ref cy, innerW);
            cy += 4f;
            GUI.Label(new Rect(cx, cy, innerW, 20f), "Max reply tokens:");
            cy += 22f;
            _ollamaMaxTokensInput = GUI.TextField(new Rect(cx, cy, innerW, 26f), _ollamaMaxTokensInput);
            cy += 34f;
        }

        if (_chatProviderIndex == ProviderBuiltInLocal)
        {
            GUI.Label(new Rect(cx, cy, innerW, 36f), "Screenshots need a vision model — switch to Ollama (legacy) for screenshot analysis.");
            cy += 40f;
        }
        else
        {
            GUI.Label(new Rect(cx, cy, innerW, 20f), "Vision model (screenshots):");
            cy += 22f;
            _ollamaVisionModelInput = GUI.TextField(new Rect(cx, cy, innerW, 26f), _ollamaVisionModelInput);
            cy += 30f;
            if (_chatProviderIndex == ProviderOllama)
            {
                var includeTx = GUI.Toggle(new Rect(cx, cy, innerW, rowH), _screenshotIncludeTranscript, "Include transcript text when sending a screenshot to Ollama");
                if (includeTx != _screenshotIncludeTranscript)
                {
                    _screenshotIncludeTranscript = includeTx;
                }

                cy += 28f;
            }
        }

        var qaToggle = GUI.Toggle(new Rect(cx, cy, innerW, rowH), _qaMode,
            "Presentation Q&A mode: detect audience questions and suggest answers");
        if (qaToggle != _qaMode)
        {
            SetQaMode(qaToggle);
        }

        cy += 24f;
        GUI.Label(new Rect(cx, cy, innerW, 52f),
            "Uses the discussion context below as the source of truth, so describe your talk " +
            "(key facts, numbers, terms) there. Dictation hears your microphone; to catch remote " +
            "attendees, route meeting audio to the dictation input (e.g. Stereo Mix or a virtual cable).");
        cy += 56f;

        GUI.Label(new Rect(cx, cy, innerW, 20f), "Answer style:");
        cy += 22f;
        var modePick = GUI.SelectionGrid(
            new Rect(cx, cy, innerW, 26f), (int)_answerMode, AnswerModeLabels, AnswerModeLabels.Length);
        if (modePick != (int)_answerMode)
        {
            SetAnswerMode((AnswerMode)modePick);
        }

        cy += 34f;

        GUI.Label(new Rect(cx, cy, innerW, 36f), "Discussion context (warmup): describe the interview, role, or topic. Included with every AI request so replies stay on context.");
        cy += 40f;
        _aiWarmupContextInput = GUI.TextArea(new Rect(cx, cy, innerW, 88f), _aiWarmupContextInput);
        cy += 94f;
        GUI.enabled = !_openAiBusy;
        if (GUI.Button(new Rect(cx, cy, innerW, 28f), "Warm up AI (send context now)"))
        {
            StartAiWarmupContext();
        }

        GUI.enabled = true;
        cy += 34f;

        GUI.Box(new Rect(cx, cy, innerW, 150f), "Billing / Subscription");
        cy += 26f;
        GUI.Label(new Rect(cx + 8f, cy, innerW - 16f, 20f), "OpenAI is free/default. Built-in local + Ollama require a Pro subscription.");
        cy += 22f;
        GUI.Label(new Rect(cx + 8f, cy, innerW - 16f, 20f), "License key (from your purchase email):");
        cy += 20f;
        _billingLicenseKeyInput = GUI.TextField(new Rect(cx + 8f, cy, innerW - 16f, 24f), _billingLicenseKeyInput, 32);
        cy += 28f;
        GUI.enabled = _billingVerifyCoroutine == null;
        if (GUI.Button(new Rect(cx + 8f, cy, 90f, 24f), "Get Pro"))
        {
            StartSubscriptionCheckout();
        }

        if (GUI.Button(new Rect(cx + 104f, cy, 90f, 24f), "Verify"))
        {
            SaveBillingPrefs();
            StartVerifySubscription();
        }

        GUI.enabled = true;
        if (GUI.Button(new Rect(cx + 200f, cy, 130f, 24f), "My account"))
        {
            OpenLicenseAccountPage();
        }

        cy += 28f;
        GUI.Label(new Rect(cx + 8f, cy, innerW - 16f, 22f), "Plan status: " + _billingStatus);
        cy += 36f;

        GUI.Label(new Rect(cx, cy, innerW, 20f), "System prompt:");
        cy += 22f;
        _openAiSystemPromptInput = GUI.TextArea(new Rect(cx, cy, innerW, 72f), _openAiSystemPromptInput);
        cy += 78f;
        if (GUI.Button(new Rect(cx, cy, 140f, 28f), "Save settings"))
        {
            SaveDictationAiPrefs();
            SaveBillingPrefs();
            SaveOpenAiChatPrefs();
            SaveHideOverlayWhileSharing();
        }

        if (GUI.Button(new Rect(cx + 150f, cy, 140f, 28f), "Send dictation to AI"))
        {
            StartPostTranscriptToOpenAi();
        }

        cy += 34f;
        GUI.enabled = !UseBuiltInLocal;
        if (GUI.Button(new Rect(cx, cy, innerW, 28f), UseBuiltInLocal ? "Screenshot (Ollama only)" : "Screenshot → Ollama"))
        {
            if (!UseBuiltInLocal)
            {
                StartPostScreenshotToOllama();
            }
        }

        GUI.enabled = true;
        cy += 36f;

        DrawMainPanelOpacitySliders(cx, ref cy, innerW);

        GUI.Label(new Rect(cx, cy, innerW, 60f), "Status:\n" + _status);

        GUI.EndScrollView();
    }

    private static string TailForHud(string s, int maxChars)
    {
        if (string.IsNullOrEmpty(s))
        {
            return string.Empty;
        }

        s = s.Trim();
        if (s.Length <= maxChars)
        {
            return s;
        }

        return "…" + s.Substring(s.Length - maxChars);
    }

    /// <summary>
    /// IMGUI draws in OnGUI; WindowsTransparentDesktopOverlay stops Unity's mouse
    /// pipeline when the cursor is over chrome, so clicks never reach OnGUI without this.
    /// Unity screen coordinates have Y up.
    /// </summary>
    private bool IsScreenPointOverImGuiChrome(Vector2 unityScreen)
    {
        var px = unityScreen.x;
        var py = Screen.height - unityScreen.y;

        if (_aiConfigOpen)
        {
            var w = 520f;
            var h = Mathf.Min(Screen.height * 0.85f, 720f);
            var x = (Screen.width - w) * 0.5f;
            var y = (Screen.height - h) * 0.5f;
            if (px >= x && px < x + w && py >= y && py < y + h)
            {
                return true;
            }

            return false;
        }

        if (_hideOverlayWhileSharing)
        {
            return false;
        }

        if (_mainPanelOpen)
        {
            var panelW = MainPanelWidth;
            var panelH = Screen.height * 0.78f;
            var mx = (Screen.width - panelW) * 0.5f;
            var my = (Screen.height - panelH) * 0.5f;
            if (px >= mx && px < mx + panelW && py >= my && py < my + panelH)
            {
                return true;
            }
        }
        else if (HasOverlayContent())
        {
            var panelW = Mathf.Clamp(Screen.width * 0.44f, MiniHudHeight, MainPanelWidth);
            var panelH = MiniHudHeight;
            var mx = HudPad;
            var my = Screen.height - panelH - settingsButtonMargin.y - HudPad;
            if (px >= mx && px < mx + panelW && py >= my && py < my + panelH)
            {
                return true;
            }
        }

        return false;
    }

    private bool HasOverlayContent()
    {
        return HasSessionMessages()
            || !string.IsNullOrWhiteSpace(_composeInput)
            || !string.IsNullOrWhiteSpace(_transcript)
            || !string.IsNullOrWhiteSpace(_chatGptReply)
            || !string.IsNullOrWhiteSpace(_dictationHypothesis)
            || _isRecording
            || _dictationFinalizing
            || _openAiBusy
            || !string.IsNullOrWhiteSpace(_openAiLastError);
    }
}
#endif
