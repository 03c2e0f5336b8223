using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Chat provider settings, AI requests, screenshots, Q&A, and session chat UI.
/// </summary>
#if UNITY_EDITOR || UNITY_STANDALONE_WIN
public sealed partial class ComputerAudioTranscriptionOverlay : MonoBehaviour
{
    private const string DefaultChatSystemPrompt = "You receive raw speech-to-text dictation. Clean it up: light punctuation, fix obvious mishearings where confident, keep the same meaning. Do not invent content.";

    private const int ProviderOpenAi = 0;
    private const int ProviderBuiltInLocal = 1;
    private const int ProviderOllama = 2;
    private const int ChatProviderSchemaVersion = 2;

    private const int DefaultChatHistoryTurnCount = 6;
    private const int MinChatHistoryTurnCount = 1;
    private const int MaxChatHistoryTurnCount = 20;

    // Chat backend: 0 = OpenAI (cloud), 1 = Built-in local (llama.cpp), 2 = Ollama (legacy).
    private int _chatProviderIndex = ProviderOpenAi;

    private bool _openAiBusy;

    private Coroutine _openAiCoroutine;

    private float _aiWaitStartedAt;

    private bool _aiWarmupOnlyRequest;

    private string _openAiApiKeyInput = string.Empty;

    private string _openAiSystemPromptInput = string.Empty;

    private string _aiWarmupContextInput = string.Empty;

    private string _openAiModelInput = "gpt-4o-mini";

    private string _ollamaBaseUrlInput = OllamaChatPostProcessor.DefaultBaseUrl;

    private string _ollamaModelInput = OllamaChatPostProcessor.DefaultModel;

    private string _ollamaMaxTokensInput = OllamaChatPostProcessor.DefaultMaxTokens.ToString();

    private string _chatGptReply = string.Empty;

    private string _openAiLastError = string.Empty;

    private string _aiRequestText = string.Empty;

    private ChatApiMessage[] _aiRequestPriorMessages = Array.Empty<ChatApiMessage>();

    private string _ollamaVisionModelInput = OllamaChatPostProcessor.DefaultVisionModel;

    private bool _screenshotIncludeTranscript = true;

    private readonly System.Collections.Generic.List<SessionChatMessage> _sessionMessages = new System.Collections.Generic.List<SessionChatMessage>();

    private int _activeAssistantMessageIndex = -1;

    private bool _includeChatHistoryInAiRequests = true;

    private string _chatHistoryTurnCountInput = DefaultChatHistoryTurnCount.ToString();

    // Answer-style modes. Each mode supplies the framing the model should use;
    // the panel label, prompt and GUI index all share this order. Clean-up has
    // no extra framing so the panel text stays exactly as configured.
    public enum AnswerMode
    {
        CleanUp,
        Concise,
        Star,
        Technical,
        Coding,
    }

    private static readonly string[] AnswerModeLabels =
        { "Clean-up", "Concise", "STAR", "Technical", "Coding" };

    private static readonly string[] AnswerModePrompts =
    {
        // CleanUp: plain cleanup prompt only.
        null,
        // Concise
        "You are a speaking coach. Answer the question you receive directly and concisely: 3-5 short bullet points or at most 4 sentences, plain language, no preamble, no filler. If the text is not a question, give a one-line summary of the key point.",
        // STAR
        "You are an interview coach. Answer behavioural questions using the STAR structure with these labels on separate lines: Situation, Task, Action, Result. Keep each part to 1-2 sentences, first person, concrete and honest. Use only details from the provided context; if details are missing, use clearly marked placeholders like [your example].",
        // Technical
        "You are a senior engineer explaining concepts. Give a clear, accurate answer: one-sentence definition, then key points, then a short example or trade-off. Be precise, avoid padding, and say so if the question is ambiguous.",
        // Coding
        "You are a coding assistant. Provide a short approach (2-3 lines), then correct, idiomatic code in a fenced block, then time and space complexity. Mention edge cases briefly. Ask for the language only if it is truly unclear.",
    };

    private AnswerMode _answerMode = AnswerMode.CleanUp;

    // Presentation Q&A mode.
    private bool _qaMode;

    private Coroutine _qaSettleCoroutine;

    private string _qaPendingText = string.Empty;

    private string _qaQueuedQuestion = string.Empty;

    // Seconds without a new phrase before buffered speech is evaluated as a question.
    private const float QaSettleSeconds = 1.6f;

    private const int QaMinWords = 4;

    private const string QaSystemPrompt = "You are a live Q&A assistant for a presenter. "
        + "The text you receive is speech-to-text from the room and may contain the presenter's own "
        + "words followed by a question from an audience member; transcription errors are possible. "
        + "Identify the audience's question and answer it so the presenter can read it out.\n"
        + "Rules:\n"
        + "1. Start with a line 'Q: <the question, cleaned up>'.\n"
        + "2. Then give a direct, accurate answer in at most 4 short sentences, in the first person as the presenter.\n"
        + "3. Use the discussion context (the presentation topic and facts) as the source of truth. "
        + "Do not invent numbers, names, dates or sources. If the answer is not in the context and you "
        + "are not certain, say so briefly and offer a safe response such as 'I'll confirm and follow up'.\n"
        + "4. If the text contains no real question, reply with exactly: (no question)";

    // Detection heuristics for spoken questions in presentation rooms.
    private static readonly Regex QaSentenceSplit = new Regex(@"(?<=[\.\?\!])\s+", RegexOptions.Compiled);

    private static readonly Regex QaLeadFiller = new Regex(
        @"^(so|um|uh|and|but|okay|ok|well|hi|hello|hey|thanks|thank you|sorry|excuse me|yeah|yes|right|quick question|i have a question|one question|a question)[\s,\.]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex QaQuestionStart = new Regex(
        @"^(who|whom|whose|what|when|where|why|how|which|can|could|would|will|do|does|did|is|are|was|were|should|shall|have|has|may|might|isn't|aren't|doesn't|don't|didn't|won't|wouldn't|couldn't|shouldn't)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex QaQuestionPhrase = new Regex(
        @"\b(my question is|i was wondering|i'm wondering|can you explain|could you explain|can you tell|could you tell|tell me (about|more)|what about|how about|any idea|do you know|i'd like to know|i would like to know|curious (about|whether|if))\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private bool _qaForceOnce;

    private const int QaManualTailChars = 400;

    private bool _aiRequestIsScreenshot;

    private Vector2 _sessionHistoryScroll;

    private Vector2 _dictationLogScroll;

    private bool _sessionScrollToBottom;

    private bool _lastAiRequestWasDictation;

    private GUIStyle _sessionUserStyle;

    private GUIStyle _sessionAssistantStyle;

    private GUIStyle _sessionSystemStyle;

    private GUIStyle _dictationLogStyle;

    private GUIStyle _sessionUserButtonStyle;

    private GUIStyle _sessionAssistantButtonStyle;

    private GUIStyle _sessionSystemButtonStyle;

    private void LoadOpenAiChatPrefs()
    {
        MigrateChatProviderIfNeeded();
        _chatProviderIndex = PlayerPrefs.GetInt("Transcription_ChatProvider", ProviderOpenAi);
        LoadBuiltInLocalPrefs();
        _openAiApiKeyInput = SecurePrefs.GetString("Transcription_OpenAiApiKey", string.Empty);
        _openAiSystemPromptInput = PlayerPrefs.GetString("Transcription_OpenAiChatSystemPrompt", DefaultChatSystemPrompt);
        _aiWarmupContextInput = PlayerPrefs.GetString("Transcription_AiWarmupContext", string.Empty);
        _openAiModelInput = PlayerPrefs.GetString("Transcription_OpenAiChatModel", "gpt-4o-mini");
        _ollamaBaseUrlInput = PlayerPrefs.GetString("Transcription_OllamaBaseUrl", OllamaChatPostProcessor.DefaultBaseUrl);
        _ollamaModelInput = PlayerPrefs.GetString("Transcription_OllamaModel", OllamaChatPostProcessor.DefaultModel);
        _ollamaMaxTokensInput = PlayerPrefs.GetInt("Transcription_OllamaMaxTokens", OllamaChatPostProcessor.DefaultMaxTokens).ToString();
        _chatGptReply = PlayerPrefs.GetString("Transcription_OpenAiChatLastReply", string.Empty);

        if (!_subscriptionActive)
        {
            if (UseBuiltInLocal || UseOllama)
            {
                _chatProviderIndex = ProviderOpenAi;
            }
        }
    }

    private static void MigrateChatProviderIfNeeded()
    {
        const string schemaKey = "Transcription_ChatProviderSchema";
        if (PlayerPrefs.GetInt(schemaKey, 0) >= ChatProviderSchemaVersion)
        {
            return;
        }

        if (PlayerPrefs.HasKey("Transcription_ChatProvider")
            && PlayerPrefs.GetInt("Transcription_ChatProvider", ProviderBuiltInLocal) == ProviderBuiltInLocal)
        {
            PlayerPrefs.SetInt("Transcription_ChatProvider", ProviderOllama);
        }

        PlayerPrefs.SetInt(schemaKey, ChatProviderSchemaVersion);
        PlayerPrefs.Save();
    }

    private bool UseBuiltInLocal => _chatProviderIndex == ProviderBuiltInLocal;

    private bool UseOllama => _chatProviderIndex == ProviderOllama;

    private void SaveOpenAiChatPrefs()
    {
        PlayerPrefs.SetInt("Transcription_ChatProvider", _chatProviderIndex);
        SaveBuiltInLocalPrefs();
        SecurePrefs.SetString("Transcription_OpenAiApiKey", _openAiApiKeyInput.Trim());
        PlayerPrefs.SetString("Transcription_OpenAiChatSystemPrompt", _openAiSystemPromptInput.Trim());
        PlayerPrefs.SetString("Transcription_AiWarmupContext", _aiWarmupContextInput.Trim());
        PlayerPrefs.SetString("Transcription_OpenAiChatModel", _openAiModelInput.Trim());
        PlayerPrefs.SetString("Transcription_OllamaBaseUrl", _ollamaBaseUrlInput.Trim());
        PlayerPrefs.SetString("Transcription_OllamaModel", _ollamaModelInput.Trim());
        if (int.TryParse(_ollamaMaxTokensInput.Trim(), out var maxTok) && maxTok > 0)
        {
            PlayerPrefs.SetInt("Transcription_OllamaMaxTokens", maxTok);
        }

        SaveScreenshotPrefs();
        SaveChatHistoryPrefs();
        PlayerPrefs.Save();
        _status = "AI settings saved.";
    }

    private void StoreChatReply(string reply)
    {
        _chatGptReply = reply ?? string.Empty;
        PlayerPrefs.SetString("Transcription_OpenAiChatLastReply", _chatGptReply);
        PlayerPrefs.Save();
    }

    private void RequestCancelOpenAiIfRunning()
    {
        if (_openAiCoroutine != null)
        {
            StopCoroutine(_openAiCoroutine);
            _openAiCoroutine = null;
        }

        if (_openAiBusy)
        {
            CancelSessionAssistantStreaming(null);
        }

        _openAiBusy = false;
        _aiRequestIsScreenshot = false;
    }

    /// <summary>Updates _status each frame while a request is in flight so the UI shows elapsed seconds.</summary>
    private void TickAiWaitStatus()
    {
        if (!_openAiBusy)
        {
            return;
        }

        var elapsed = Mathf.FloorToInt(Time.realtimeSinceStartup - _aiWaitStartedAt);
        if (_aiRequestIsScreenshot)
        {
            _status = string.IsNullOrEmpty(_chatGptReply)
                ? string.Format("Ollama vision… {0}s (vision models are slower; first load takes longer)", elapsed)
                : string.Format("Ollama vision streaming… {0}s", elapsed);
            return;
        }

        if (UseBuiltInLocal)
        {
            _status = string.IsNullOrEmpty(_chatGptReply)
                ? string.Format("Local AI starting… {0}s", elapsed)
                : string.Format("Local AI streaming… {0}s", elapsed);
            return;
        }

        if (UseOllama)
        {
            _status = string.IsNullOrEmpty(_chatGptReply)
                ? string.Format("Ollama thinking… {0}s (first reply is slow while the model loads)", elapsed)
                : string.Format("Ollama streaming… {0}s", elapsed);
            return;
        }

        _status = string.Format("Calling ChatGPT… {0}s", elapsed);
    }

    private void LoadAnswerModePref()
    {
        var saved = PlayerPrefs.GetInt("Transcription_AnswerMode", (int)AnswerMode.CleanUp);
        _answerMode = saved >= 0 && saved < AnswerModePrompts.Length ? (AnswerMode)saved : AnswerMode.CleanUp;
    }

    private void SetAnswerMode(AnswerMode mode)
    {
        _answerMode = mode;
        PlayerPrefs.SetInt("Transcription_AnswerMode", (int)mode);
        PlayerPrefs.Save();
    }

    private string BuildEffectiveSystemPrompt(string fallbackIfEmpty = null)
    {
        var user = string.IsNullOrWhiteSpace(_openAiSystemPromptInput) ? null : _openAiSystemPromptInput.Trim();

        // Q&A mode replaces the answer-style rule; the discussion context still applies.
        var modeRule = _qaMode || _qaForceOnce ? QaSystemPrompt : AnswerModePrompts[(int)_answerMode];

        var userIsPlainDefault = user == null || user == DefaultChatSystemPrompt;
        string basePrompt;
        if (modeRule == null)
        {
            basePrompt = user ?? fallbackIfEmpty ?? DefaultChatSystemPrompt;
        }
        else if (userIsPlainDefault)
        {
            basePrompt = modeRule;
        }
        else
        {
            basePrompt = user + "\n\n" + modeRule;
        }

        if (string.IsNullOrWhiteSpace(_aiWarmupContextInput))
        {
            return basePrompt;
        }

        return basePrompt
            + "\n\n--- Discussion context (stay aligned with this) ---\n"
            + _aiWarmupContextInput.Trim();
    }

    private bool TryValidateAiProvider(out string errorMessage)
    {
        errorMessage = null;

        if (UseBuiltInLocal)
        {
            if (!HasPaidAccessForLocalAi(out errorMessage))
            {
                return false;
            }

            if (!HasEffectiveLocalServer())
            {
                errorMessage = UsesUnityModelSetup
                    ? "Local AI engine missing. Copy llama-server.exe to Assets/StreamingAssets/LocalAi/ (see SETUP.txt)."
                    : "Local AI engine missing. Open Settings (F2) and click Download engine.";
                return false;
            }

            if (!HasEffectiveLocalModel())
            {
                errorMessage = UsesUnityModelSetup
                    ? "Local model missing. Copy a .gguf file to Assets/StreamingAssets/LocalAi/Models/ and match the name on LocalAiModelSetup."
                    : "No local model installed. Open Settings and download Qwen 0.5B (fastest).";
                return false;
            }

            return true;
        }

        if (!UseOllama)
        {
            if (string.IsNullOrEmpty(_openAiApiKeyInput.Trim()))
            {
                errorMessage = "API key is empty. Paste your OpenAI key, or switch provider to Built-in local.";
                return false;
            }

            return true;
        }

        if (!HasPaidAccessForLocalAi(out errorMessage))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(_ollamaModelInput))
        {
            errorMessage = "Ollama model name is empty (e.g. llama3.2).";
            return false;
        }

        return true;
    }

    private bool TryStartAiRequest(
        string requestText,
        bool warmupOnly,
        bool skipValidation,
        string emptyMessage,
        SessionMessageSource source = SessionMessageSource.Dictation)
    {
        if (_openAiBusy)
        {
            if (!skipValidation)
            {
                SetOpenAiError("Already waiting for AI — please wait.");
                return false;
            }

            RequestCancelOpenAiIfRunning();
        }

        if (!TryValidateAiProvider(out var providerError))
        {
            SetOpenAiError(providerError);
            return false;
        }

        if (!UseOllama && !UseBuiltInLocal && !_openAiApiKeyInput.Trim().StartsWith("sk-", StringComparison.Ordinal))
        {
            Debug.LogWarning("[AI] OpenAI key does not start with sk- — it may be invalid.");
        }

        if (string.IsNullOrWhiteSpace(requestText))
        {
            SetOpenAiError(emptyMessage);
            return false;
        }

        _aiWarmupOnlyRequest = warmupOnly;
        _aiRequestText = requestText.Trim();
        _aiRequestPriorMessages = CapturePriorChatMessagesForApiRequest();
        PrepareSessionForAiRequest(_aiRequestText, warmupOnly, source);
        SaveOpenAiChatPrefs();
        ClearOpenAiError();
        _openAiCoroutine = StartCoroutine(PostTranscriptToAiRoutine());
        return true;
    }

    private void StartAiWarmupContext()
    {
        if (string.IsNullOrWhiteSpace(_aiWarmupContextInput))
        {
            SetOpenAiError("Discussion context is empty. Describe the interview or topic in the warmup box first.");
            return;
        }

        var warmup = "Warmup: read the discussion context in the system instructions. "
            + "Reply in one short sentence that you understand and are ready for my questions.";

        TryStartAiRequest(
            warmup,
            warmupOnly: true,
            skipValidation: false,
            emptyMessage: "Discussion context is empty. Describe the interview or topic in the warmup box first.",
            source: SessionMessageSource.Warmup);
    }

    private int GetMaxReplyTokens()
    {
        return int.TryParse(_ollamaMaxTokensInput.Trim(), out var n) && n > 0 ? n : OllamaChatPostProcessor.DefaultMaxTokens;
    }

    private IEnumerator PostTranscriptToAiRoutine()
    {
        try
        {
            _openAiBusy = true;
            _aiWaitStartedAt = Time.realtimeSinceStartup;
            _chatGptReply = string.Empty;
            _status = UseBuiltInLocal ? "Local AI starting… 0s" : (UseOllama ? "Ollama thinking… 0s" : "Calling ChatGPT… 0s");
            var sys = BuildEffectiveSystemPrompt();
            var maxTok = GetMaxReplyTokens();
            var userText = string.IsNullOrWhiteSpace(_aiRequestText)
                ? GetUnsentTranscriptForAi()
                : _aiRequestText.Trim();

            System.Collections.IEnumerator routine;
            if (UseBuiltInLocal)
            {
                var modelPath = GetEffectiveModelPath();
                var serverExe = GetEffectiveServerExe();
                var localPort = GetLocalAiPort();
                var gpuLayers = GetLocalGpuLayers();
                var serverFailed = false;
                yield return LlamaServerLauncher.EnsureRunningCoroutine(
                    modelPath,
                    serverExe,
                    localPort,
                    gpuLayers,
                    s => _status = s,
                    err =>
                    {
                        serverFailed = true;
                        SetOpenAiError(err);
                    });

                if (serverFailed)
                {
                    yield break;
                }

                routine = OpenAiCompatibleChatPostProcessor.RunStreamingChatCoroutine(
                    GetLocalAiBaseUrl(),
                    string.Empty,
                    "local",
                    sys,
                    _aiRequestPriorMessages,
                    userText,
                    maxTok,
                    partial =>
                    {
                        _chatGptReply = partial ?? string.Empty;
                        UpdateSessionAssistantStreaming(_chatGptReply);
                        TickAiWaitStatus();
                    },
                    OnAiReplySuccess,
                    SetOpenAiError,
                    "Local AI",
                    isOpenAiCloud: false);
            }
            else if (UseOllama)
            {
                var baseUrl = string.IsNullOrWhiteSpace(_ollamaBaseUrlInput) ? OllamaChatPostProcessor.DefaultBaseUrl : _ollamaBaseUrlInput.Trim();
                var model = string.IsNullOrWhiteSpace(_ollamaModelInput) ? OllamaChatPostProcessor.DefaultModel : _ollamaModelInput.Trim();
                routine = OllamaChatPostProcessor.RunChatCoroutine(
                    baseUrl,
                    model,
                    sys,
                    _aiRequestPriorMessages,
                    userText,
                    maxTok,
                    OllamaChatPostProcessor.DefaultContextTokens,
                    partial =>
                    {
                        _chatGptReply = partial ?? string.Empty;
                        UpdateSessionAssistantStreaming(_chatGptReply);
                        TickAiWaitStatus();
                    },
                    OnAiReplySuccess,
                    SetOpenAiError);
            }
            else
            {
                var apiKey = _openAiApiKeyInput.Trim();
                var model = string.IsNullOrWhiteSpace(_openAiModelInput) ? "gpt-4o-mini" : _openAiModelInput.Trim();
                routine = OpenAiCompatibleChatPostProcessor.RunStreamingChatCoroutine(
                    "https://api.openai.com",
                    apiKey,
                    model,
                    sys,
                    _aiRequestPriorMessages,
                    userText,
                    maxTok,
                    partial =>
                    {
                        _chatGptReply = partial ?? string.Empty;
                        UpdateSessionAssistantStreaming(_chatGptReply);
                        TickAiWaitStatus();
                    },
                    OnAiReplySuccess,
                    SetOpenAiError,
                    "OpenAI",
                    isOpenAiCloud: true);
            }

            while (routine.MoveNext())
            {
                yield return routine.Current;
            }
        }
        finally
        {
            _openAiBusy = false;
            _openAiCoroutine = null;
            EnqueueUi(QaSendQueuedIfAny);
        }
    }

    private void OnAiReplySuccess(string reply)
    {
        _qaForceOnce = false;
        ClearOpenAiError();
        StoreChatReply(reply);
        FinalizeSessionAssistantMessage(reply);
        var wasWarmup = _aiWarmupOnlyRequest;
        _aiWarmupOnlyRequest = false;
        _aiRequestText = string.Empty;
        _aiRequestPriorMessages = Array.Empty<ChatApiMessage>();
        if (wasWarmup)
        {
            _status = "AI warmed up — discussion context loaded.";
        }
        else
        {
            if (_lastAiRequestWasDictation)
            {
                MarkTranscriptSentToAi();
            }

            _status = UseBuiltInLocal
                ? "Local AI reply ready."
                : (UseOllama ? "Ollama reply ready." : "ChatGPT reply ready.");
            TryAutoStartListeningAfterAiReply();
        }
        Debug.Log("[AI] Reply received (" + reply.Length + " chars).");
    }

    private void SetOpenAiError(string message)
    {
        _qaForceOnce = false;
        _openAiLastError = message ?? string.Empty;
        _status = _openAiLastError;
        CancelSessionAssistantStreaming(_openAiLastError);
        _aiWarmupOnlyRequest = false;
        _aiRequestText = string.Empty;
        _aiRequestPriorMessages = Array.Empty<ChatApiMessage>();
        Debug.LogWarning("[AI] " + _openAiLastError);
    }

    private void ClearOpenAiError()
    {
        _openAiLastError = string.Empty;
    }

    private void StartPostTranscriptToOpenAi(bool skipValidation = false, string unsentOverride = null)
    {
        NormalizeTranscript();
        var unsent = string.IsNullOrWhiteSpace(unsentOverride)
            ? GetUnsentTranscriptForAi()
            : unsentOverride.Trim();

        TryStartAiRequest(
            unsent,
            warmupOnly: false,
            skipValidation,
            emptyMessage: "Nothing new to send. Dictation log keeps all speech — only new dictated words are sent to AI.",
            source: SessionMessageSource.Dictation);
    }

    private void AskLastHeardAsQuestion()
    {
        CancelQaSettle();

        var buffered = (_qaPendingText ?? string.Empty).Trim();
        _qaPendingText = string.Empty;

        var live = (_dictationHypothesis ?? string.Empty).Trim();
        if (live.Length > 0)
        {
            buffered = buffered.Length == 0 ? live : buffered + " " + live;
        }

        if (buffered.Length == 0)
        {
            buffered = GetUnsentTranscriptForAi();
        }

        if (string.IsNullOrWhiteSpace(buffered))
        {
            // Already-sent speech: ask about its most recent part.
            var full = (_transcript ?? string.Empty).Trim();
            buffered = full.Length <= QaManualTailChars
                ? full
                : full.Substring(full.Length - QaManualTailChars);
        }

        if (string.IsNullOrWhiteSpace(buffered))
        {
            _status = "Nothing heard yet — nothing to ask.";
            return;
        }

        // Manual hotkey overrides an in-flight answer so the question is not lost.
        if (_openAiBusy)
        {
            RequestCancelOpenAiIfRunning();
        }

        _qaQueuedQuestion = string.Empty;
        _qaForceOnce = true;
        QaAsk(buffered);
        if (_openAiCoroutine == null)
        {
            _qaForceOnce = false;
        }
    }

    private void LoadQaPref()
    {
        _qaMode = PlayerPrefs.GetInt("Transcription_QaMode", 0) != 0;
    }

    private void SetQaMode(bool on)
    {
        _qaMode = on;
        PlayerPrefs.SetInt("Transcription_QaMode", on ? 1 : 0);
        PlayerPrefs.Save();

        if (!on)
        {
            CancelQaSettle();
            _qaPendingText = string.Empty;
            _qaQueuedQuestion = string.Empty;
        }

        _status = on
            ? "Q&A mode on: questions heard by dictation are answered automatically."
            : "Q&A mode off.";
    }

    private static bool LooksLikeQuestion(string sentence)
    {
        if (string.IsNullOrWhiteSpace(sentence))
        {
            return false;
        }

        var s = sentence.Trim();
        if (s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length < QaMinWords)
        {
            return false;
        }

        if (s.EndsWith("?", StringComparison.Ordinal))
        {
            return true;
        }

        // Strip low-value leading fillers ("So", "Hi", "Thanks") before shape checks.
        for (var i = 0; i < 3; i++)
        {
            var m = QaLeadFiller.Match(s);
            if (!m.Success)
            {
                break;
            }

            s = s.Substring(m.Length);
        }

        return QaQuestionStart.IsMatch(s) || QaQuestionPhrase.IsMatch(s);
    }

    /// <summary>
    /// Returns the suffix of the buffered speech that starts at the first
    /// sentence that looks like a question, or null when there is none.
    /// Extending to the end lets follow-up clauses join the question.
    /// </summary>
    private static string ExtractQuestion(string buffered)
    {
        if (string.IsNullOrWhiteSpace(buffered))
        {
            return null;
        }

        var sentences = QaSentenceSplit.Split(buffered.Trim());
        for (var i = 0; i < sentences.Length; i++)
        {
            if (LooksLikeQuestion(sentences[i]))
            {
                return string.Join(" ", sentences, i, sentences.Length - i).Trim();
            }
        }

        return null;
    }

    // Phrases that arrive while QA mode is on settle together; evaluation runs
    // once no new phrase has arrived for QaSettleSeconds.
    private void QaOnPhrase(string phrase)
    {
        _qaPendingText = string.IsNullOrEmpty(_qaPendingText)
            ? phrase.Trim()
            : _qaPendingText + " " + phrase.Trim();

        CancelQaSettle();
        _qaSettleCoroutine = StartCoroutine(QaSettleRoutine());
    }

    private IEnumerator QaSettleRoutine()
    {
        yield return new WaitForSeconds(QaSettleSeconds);
        _qaSettleCoroutine = null;
        QaEvaluatePending();
    }

    private void CancelQaSettle()
    {
        if (_qaSettleCoroutine == null)
        {
            return;
        }

        StopCoroutine(_qaSettleCoroutine);
        _qaSettleCoroutine = null;
    }

    private void QaEvaluatePending()
    {
        var buffered = _qaPendingText;
        _qaPendingText = string.Empty;

        var question = ExtractQuestion(buffered);
        if (question == null)
        {
            return;
        }

        if (_openAiBusy)
        {
            // Keep the newest question; answer it as soon as the current reply lands.
            _qaQueuedQuestion = question;
            _status = "Question queued: " + Shorten(question, 70);
            return;
        }

        QaAsk(question);
    }

    private void QaAsk(string question)
    {
        _status = "Question detected: " + Shorten(question, 70);
        TryStartAiRequest(
            question,
            warmupOnly: false,
            skipValidation: false,
            emptyMessage: "No question text.",
            source: SessionMessageSource.Dictation);
    }

    private void QaSendQueuedIfAny()
    {
        if (!_qaMode || string.IsNullOrEmpty(_qaQueuedQuestion) || _openAiBusy)
        {
            return;
        }

        var question = _qaQueuedQuestion;
        _qaQueuedQuestion = string.Empty;
        QaAsk(question);
    }

    private static string Shorten(string s, int max)
    {
        return s.Length <= max ? s : s.Substring(0, max - 1) + "…";
    }

    private void LoadScreenshotPrefs()
    {
        _ollamaVisionModelInput = PlayerPrefs.GetString("Transcription_OllamaVisionModel", OllamaChatPostProcessor.DefaultVisionModel);
        _screenshotIncludeTranscript = PlayerPrefs.GetInt("Transcription_ScreenshotIncludeTranscript", 1) != 0;
    }

    private void SaveScreenshotPrefs()
    {
        PlayerPrefs.SetString("Transcription_OllamaVisionModel", _ollamaVisionModelInput.Trim());
        PlayerPrefs.SetInt("Transcription_ScreenshotIncludeTranscript", _screenshotIncludeTranscript ? 1 : 0);
    }

    private IEnumerator PostScreenshotToOllamaRoutine()
    {
        try
        {
            _openAiBusy = true;
            _aiRequestIsScreenshot = true;
            _aiWaitStartedAt = Time.realtimeSinceStartup;
            _chatGptReply = string.Empty;
            _status = "Capturing screenshot…";
            _lastAiRequestWasDictation = false;

            yield return new WaitForEndOfFrame();

            var png = GameViewScreenshotUtility.CaptureGameViewPng(GameViewScreenshotUtility.DefaultMaxDimension);
            if (png == null || png.Length == 0)
            {
                SetOpenAiError("Screenshot capture failed.");
                yield break;
            }

            var requestText = _screenshotIncludeTranscript && !string.IsNullOrWhiteSpace(_transcript)
                ? "[Screenshot] " + TailForHud(_transcript, 120)
                : "[Screenshot]";
            var priorMessages = CapturePriorChatMessagesForApiRequest();

            AppendSessionUserMessage(requestText, SessionMessageSource.Screenshot);
            BeginSessionAssistantMessage();

            _status = "Sending screenshot to Ollama vision… 0s";
            var baseUrl = string.IsNullOrWhiteSpace(_ollamaBaseUrlInput) ? OllamaChatPostProcessor.DefaultBaseUrl : _ollamaBaseUrlInput.Trim();
            var visionModel = string.IsNullOrWhiteSpace(_ollamaVisionModelInput) ? OllamaChatPostProcessor.DefaultVisionModel : _ollamaVisionModelInput.Trim();
            if (!int.TryParse(_ollamaMaxTokensInput.Trim(), out var maxTok) || maxTok <= 0)
            {
                maxTok = OllamaChatPostProcessor.DefaultMaxTokens;
            }

            var sys = BuildEffectiveSystemPrompt("Describe what you see in the screenshot. Be concise and useful.");
            var userNote = _screenshotIncludeTranscript && !string.IsNullOrWhiteSpace(_transcript)
                ? "Speech transcript (may have errors):\n"
                + _transcript
                + "\n\nDescribe the screenshot. Relate it to the transcript if relevant."
                : "Describe what you see in this screenshot.";

            var routine = OllamaChatPostProcessor.RunChatWithScreenshotCoroutine(
                baseUrl,
                visionModel,
                sys,
                priorMessages,
                userNote,
                png,
                maxTok,
                OllamaChatPostProcessor.DefaultContextTokens,
                partial =>
                {
                    _chatGptReply = partial ?? string.Empty;
                    UpdateSessionAssistantStreaming(_chatGptReply);
                    TickAiWaitStatus();
                },
                reply =>
                {
                    ClearOpenAiError();
                    StoreChatReply(reply);
                    FinalizeSessionAssistantMessage(reply);
                    _status = "Ollama vision reply ready.";
                    Debug.Log("[Ollama vision] Reply received (" + reply.Length + " chars).");
                    TryAutoStartListeningAfterAiReply();
                },
                SetOpenAiError);

            while (routine.MoveNext())
            {
                yield return routine.Current;
            }
        }
        finally
        {
            _aiRequestIsScreenshot = false;
            _openAiBusy = false;
            _openAiCoroutine = null;
            EnqueueUi(QaSendQueuedIfAny);
        }
    }

    private void StartPostScreenshotToOllama()
    {
        if (_openAiBusy)
        {
            SetOpenAiError("Already waiting for AI — please wait.");
            return;
        }

        if (!_subscriptionActive)
        {
            SetOpenAiError("Paid plan required for screenshot vision (Ollama).");
            return;
        }

        if (_chatProviderIndex == ProviderBuiltInLocal)
        {
            SetOpenAiError("Built-in local models are text-only. Switch to Ollama (legacy) in Settings for screenshots.");
            return;
        }

        if (string.IsNullOrWhiteSpace(_ollamaVisionModelInput))
        {
            SetOpenAiError("Ollama vision model is empty. Use moondream — run: ollama pull moondream");
            return;
        }

        SaveOpenAiChatPrefs();
        SaveScreenshotPrefs();
        ClearOpenAiError();
        _openAiCoroutine = StartCoroutine(PostScreenshotToOllamaRoutine());
    }

    private void ClearSessionChat()
    {
        _sessionMessages.Clear();
        _activeAssistantMessageIndex = -1;
        _sessionHistoryScroll = Vector2.zero;
        _chatGptReply = string.Empty;
        _sessionScrollToBottom = false;
    }

    private void AppendSessionUserMessage(string text, SessionMessageSource source)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        _sessionMessages.Add(new SessionChatMessage
        {
            role = SessionMessageRole.User,
            text = text.Trim(),
            source = source,
        });
        _sessionScrollToBottom = true;
    }

    private void AppendSessionSystemNote(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        _sessionMessages.Add(new SessionChatMessage
        {
            role = SessionMessageRole.SystemNote,
            text = text.Trim(),
            source = SessionMessageSource.System,
        });
        _sessionScrollToBottom = true;
    }

    private void BeginSessionAssistantMessage()
    {
        _sessionMessages.Add(new SessionChatMessage
        {
            role = SessionMessageRole.Assistant,
            text = string.Empty,
            isStreaming = true,
            source = SessionMessageSource.System,
        });
        _activeAssistantMessageIndex = _sessionMessages.Count - 1;
        _sessionScrollToBottom = true;
    }

    private void UpdateSessionAssistantStreaming(string partial)
    {
        if (_activeAssistantMessageIndex < 0 || _activeAssistantMessageIndex >= _sessionMessages.Count)
        {
            return;
        }

        var msg = _sessionMessages[_activeAssistantMessageIndex];
        msg.text = partial ?? string.Empty;
        msg.isStreaming = true;
        _sessionScrollToBottom = true;
    }

    private void FinalizeSessionAssistantMessage(string reply)
    {
        if (_activeAssistantMessageIndex >= 0 && _activeAssistantMessageIndex < _sessionMessages.Count)
        {
            var msg = _sessionMessages[_activeAssistantMessageIndex];
            msg.text = reply ?? string.Empty;
            msg.isStreaming = false;
        }
        else if (!string.IsNullOrEmpty(reply))
        {
            _sessionMessages.Add(new SessionChatMessage
            {
                role = SessionMessageRole.Assistant,
                text = reply,
                isStreaming = false,
                source = SessionMessageSource.System,
            });
        }

        _activeAssistantMessageIndex = -1;
        _sessionScrollToBottom = true;
    }

    private void CancelSessionAssistantStreaming(string errorMessage)
    {
        if (_activeAssistantMessageIndex >= 0 && _activeAssistantMessageIndex < _sessionMessages.Count)
        {
            var msg = _sessionMessages[_activeAssistantMessageIndex];
            if (string.IsNullOrEmpty(msg.text))
            {
                _sessionMessages.RemoveAt(_activeAssistantMessageIndex);
            }
            else
            {
                msg.isStreaming = false;
            }
        }

        _activeAssistantMessageIndex = -1;
        if (!string.IsNullOrEmpty(errorMessage))
        {
            AppendSessionSystemNote(errorMessage);
        }
    }

    private void PrepareSessionForAiRequest(
        string requestText,
        bool warmupOnly,
        SessionMessageSource source)
    {
        _lastAiRequestWasDictation = source == SessionMessageSource.Dictation;
        if (warmupOnly)
        {
            AppendSessionSystemNote("Warming up AI with discussion context…");
        }
        else if (source != SessionMessageSource.Screenshot)
        {
            AppendSessionUserMessage(requestText, source);
        }

        BeginSessionAssistantMessage();
    }

    private void StartPostComposeToAi()
    {
        _composeInput = (_composeInput ?? string.Empty).TrimEnd('\r', '\n').Trim();
        var line = _composeInput.Trim();
        if (string.IsNullOrWhiteSpace(line))
        {
            SetOpenAiError("Type a message in the compose box first.");
            return;
        }

        if (TryStartAiRequest(
                line,
                warmupOnly: false,
                skipValidation: false,
                emptyMessage: "Type a message in the compose box first.",
                source: SessionMessageSource.Typed))
        {
            _composeInput = string.Empty;
        }
    }

    private void CopySessionMessageToClipboard(SessionChatMessage msg)
    {
        var line = GetSessionMessageCopyText(msg);
        if (string.IsNullOrEmpty(line))
        {
            return;
        }

        GUIUtility.systemCopyBuffer = line;
        _status = "Message copied to clipboard.";
    }

    private void ExportSessionToClipboard()
    {
        var text = BuildSessionExportText();
        if (string.IsNullOrWhiteSpace(text))
        {
            _status = "Nothing to copy — session is empty.";
            return;
        }

        GUIUtility.systemCopyBuffer = text;
        _status = "Session copied to clipboard.";
    }

    private void ExportSessionToFile()
    {
        var text = BuildSessionExportText();
        if (string.IsNullOrWhiteSpace(text))
        {
            _status = "Nothing to save — session is empty.";
            return;
        }

        try
        {
            var folder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "InterviewOverlay");
            System.IO.Directory.CreateDirectory(folder);
            var path = System.IO.Path.Combine(
                folder,
                "session-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            System.IO.File.WriteAllText(path, text, new System.Text.UTF8Encoding(false));
            _status = "Session saved: " + path;
        }
        catch (Exception e)
        {
            _status = "Could not save session: " + e.Message;
        }
    }

    private static string GetSessionMessageCopyText(SessionChatMessage msg)
    {
        if (msg == null)
        {
            return string.Empty;
        }

        var bodyText = msg.text;
        if (string.IsNullOrWhiteSpace(bodyText) && msg.isStreaming)
        {
            bodyText = "…";
        }

        if (string.IsNullOrWhiteSpace(bodyText))
        {
            return string.Empty;
        }

        return FormatSessionMessageLabel(msg);
    }

    private string BuildSessionExportText()
    {
        if (_sessionMessages.Count == 0)
        {
            return string.Empty;
        }

        var sb = new System.Text.StringBuilder(512);
        foreach (var msg in _sessionMessages)
        {
            var line = GetSessionMessageCopyText(msg);
            if (!string.IsNullOrWhiteSpace(line))
            {
                sb.AppendLine(line);
            }
        }

        return sb.ToString().TrimEnd();
    }

    private bool HasSessionMessages()
    {
        return _sessionMessages.Count > 0;
    }

    private void LoadChatHistoryPrefs()
    {
        _includeChatHistoryInAiRequests = PlayerPrefs.GetInt("Transcription_ChatHistoryEnabled", 1) != 0;
        _chatHistoryTurnCountInput = PlayerPrefs.GetInt("Transcription_ChatHistoryTurnCount", DefaultChatHistoryTurnCount).ToString();
    }

    private void SaveChatHistoryPrefs()
    {
        PlayerPrefs.SetInt("Transcription_ChatHistoryEnabled", _includeChatHistoryInAiRequests ? 1 : 0);
        PlayerPrefs.SetInt("Transcription_ChatHistoryTurnCount", GetChatHistoryTurnCount());
        PlayerPrefs.Save();
    }

    private int GetChatHistoryTurnCount()
    {
        if (!int.TryParse(_chatHistoryTurnCountInput.Trim(), out var parsed))
        {
            return DefaultChatHistoryTurnCount;
        }

        return Mathf.Clamp(parsed, MinChatHistoryTurnCount, MaxChatHistoryTurnCount);
    }

    private ChatApiMessage[] CapturePriorChatMessagesForApiRequest()
    {
        if (!_includeChatHistoryInAiRequests)
        {
            return Array.Empty<ChatApiMessage>();
        }

        return BuildPriorChatMessagesForApi(GetChatHistoryTurnCount());
    }

    private ChatApiMessage[] BuildPriorChatMessagesForApi(int maxTurnPairs)
    {
        maxTurnPairs = Mathf.Clamp(maxTurnPairs, MinChatHistoryTurnCount, MaxChatHistoryTurnCount);
        var messages = new System.Collections.Generic.List<ChatApiMessage>();
        SessionChatMessage pendingUser = null;

        foreach (var msg in _sessionMessages)
        {
            if (msg.role == SessionMessageRole.SystemNote || msg.isStreaming)
            {
                continue;
            }

            if (msg.role == SessionMessageRole.User)
            {
                pendingUser = msg;
                continue;
            }

            if (msg.role != SessionMessageRole.Assistant || pendingUser == null)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(msg.text) || string.IsNullOrWhiteSpace(pendingUser.text))
            {
                pendingUser = null;
                continue;
            }

            messages.Add(new ChatApiMessage("user", pendingUser.text));
            messages.Add(new ChatApiMessage("assistant", msg.text));
            pendingUser = null;
        }

        var maxMessages = maxTurnPairs * 2;
        if (messages.Count <= maxMessages)
        {
            return messages.ToArray();
        }

        return messages.GetRange(messages.Count - maxMessages, maxMessages).ToArray();
    }

    private float CalcSessionHistoryContentHeight(float innerW)
    {
        EnsureSessionChatStyles();
        var contentH = 4f;
        foreach (var msg in _sessionMessages)
        {
            var style = GetSessionMessageStyle(msg.role);
            var label = FormatSessionMessageLabel(msg);
            contentH += style.CalcHeight(new GUIContent(label), innerW) + 8f;
        }

        if (_sessionMessages.Count == 0)
        {
            contentH += _sessionUserStyle.CalcHeight(new GUIContent("No messages yet — type below or dictate."), innerW);
        }

        return Mathf.Max(40f, contentH + 8f);
    }

    private static string FormatSessionMessageLabel(SessionChatMessage msg)
    {
        string prefix;
        switch (msg.role)
        {
            case SessionMessageRole.User:
                prefix = "You";
                break;
            case SessionMessageRole.Assistant:
                prefix = "AI";
                break;
            default:
                prefix = "Note";
                break;
        }

        var body = msg.text;
        if (string.IsNullOrEmpty(body) && msg.isStreaming)
        {
            body = "…";
        }
        else if (msg.isStreaming)
        {
            body += " …";
        }

        return prefix + ": " + (string.IsNullOrEmpty(body) ? " " : body);
    }

    private GUIStyle GetSessionMessageStyle(SessionMessageRole role)
    {
        EnsureSessionChatStyles();
        switch (role)
        {
            case SessionMessageRole.User:
                return _sessionUserStyle;
            case SessionMessageRole.Assistant:
                return _sessionAssistantStyle;
            default:
                return _sessionSystemStyle;
        }
    }

    private void EnsureSessionChatStyles()
    {
        if (_sessionUserStyle == null)
        {
            _sessionUserStyle = new GUIStyle(GUI.skin.label)
            {
                wordWrap = true,
                fontSize = _mainPanelTextSize,
                alignment = TextAnchor.UpperLeft,
            };
        }

        _sessionUserStyle.fontSize = _mainPanelTextSize;
        _sessionUserStyle.normal.textColor = ApplyTextOpacity(new Color(0.92f, 0.95f, 1f), _mainPanelTextOpacity);

        if (_sessionAssistantStyle == null)
        {
            _sessionAssistantStyle = new GUIStyle(GUI.skin.label)
            {
                wordWrap = true,
                fontSize = _mainPanelTextSize,
                alignment = TextAnchor.UpperLeft,
            };
        }

        _sessionAssistantStyle.fontSize = _mainPanelTextSize;
        _sessionAssistantStyle.normal.textColor = ApplyTextOpacity(new Color(0.82f, 1f, 0.88f), _mainPanelTextOpacity);

        var secondarySize = GetSecondaryTextSize();

        if (_sessionSystemStyle == null)
        {
            _sessionSystemStyle = new GUIStyle(GUI.skin.label)
            {
                wordWrap = true,
                fontSize = secondarySize,
                fontStyle = FontStyle.Italic,
                alignment = TextAnchor.UpperLeft,
            };
        }

        _sessionSystemStyle.fontSize = secondarySize;
        _sessionSystemStyle.normal.textColor = ApplyTextOpacity(new Color(0.75f, 0.78f, 0.82f), _mainPanelTextOpacity);

        if (_dictationLogStyle == null)
        {
            _dictationLogStyle = new GUIStyle(GUI.skin.label)
            {
                wordWrap = true,
                fontSize = secondarySize,
                alignment = TextAnchor.UpperLeft,
            };
        }

        _dictationLogStyle.fontSize = secondarySize;
        _dictationLogStyle.normal.textColor = ApplyTextOpacity(new Color(0.88f, 0.88f, 0.9f), _mainPanelTextOpacity);

        EnsureSessionMessageButtonStyles();
    }

    private void EnsureSessionMessageButtonStyles()
    {
        _sessionUserButtonStyle = CreateMessageButtonStyle(_sessionUserStyle);
        _sessionAssistantButtonStyle = CreateMessageButtonStyle(_sessionAssistantStyle);
        _sessionSystemButtonStyle = CreateMessageButtonStyle(_sessionSystemStyle);
    }

    private static GUIStyle CreateMessageButtonStyle(GUIStyle labelStyle)
    {
        return new GUIStyle(GUI.skin.button)
        {
            wordWrap = labelStyle.wordWrap,
            fontSize = labelStyle.fontSize,
            fontStyle = labelStyle.fontStyle,
            alignment = labelStyle.alignment,
            clipping = labelStyle.clipping,
            padding = new RectOffset(2, 2, 2, 2),
            margin = new RectOffset(0, 0, 0, 0),
            border = new RectOffset(0, 0, 0, 0),
            normal = { textColor = labelStyle.normal.textColor },
            hover = { textColor = labelStyle.normal.textColor },
            active = { textColor = labelStyle.normal.textColor },
            focused = { textColor = labelStyle.normal.textColor },
        };
    }

    private GUIStyle GetSessionMessageButtonStyle(SessionMessageRole role)
    {
        EnsureSessionChatStyles();
        switch (role)
        {
            case SessionMessageRole.User:
                return _sessionUserButtonStyle;
            case SessionMessageRole.Assistant:
                return _sessionAssistantButtonStyle;
            default:
                return _sessionSystemButtonStyle;
        }
    }
}
#endif
