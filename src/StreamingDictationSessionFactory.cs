/*
 * Hands out a session that wraps Unity's Windows DictationRecognizer and relays its events to
 * callbacks supplied by the caller. Start stores the callbacks, tears down any earlier recognizer,
 * then builds a new one and subscribes four handlers. Hypotheses arrive as text, phrase results
 * carry their confidence cast to int, and completion either signals a normal stop or becomes an
 * error message with the cause as its code. Stop only asks a running recognizer to stop and keeps
 * it; DisposeRecognizer unhooks and releases it, and Dispose does both and clears the callbacks.
 */
using UnityEngine.Windows.Speech;

/// <summary>
/// Creates the streaming dictation session.
/// </summary>
public static class StreamingDictationSessionFactory
{
    public static IStreamingDictationSession Create()
    {
        return new UnityWindowsDictationStreamingSession();
    }
}

/// <summary>
/// Incremental OS dictation backed by <see cref="DictationRecognizer"/>.
/// </summary>
public sealed class UnityWindowsDictationStreamingSession : IStreamingDictationSession, System.IDisposable
{
    private DictationRecognizer _recognizer;
    private System.Action<string> _onHypothesis;
    private System.Action<string, int> _onPhraseResult;
    private System.Action<string, int> _onError;
    private System.Action _onStopComplete;

    /// <summary>
    /// False when there is no recognizer or its status is anything but Running, for example after a
    /// failed Start or once Stop has taken effect.
    /// </summary>
    public bool IsRunning => _recognizer != null && _recognizer.Status == SpeechSystemStatus.Running;

    public void Start(
        System.Action<string> onHypothesis,
        System.Action<string, int> onPhraseResult,
        System.Action<string, int> onError,
        System.Action onStopComplete = null)
    {
        // The old recognizer is stopped and unhooked before the callback fields are replaced, so
        // its late events never reach the new callbacks.
        Stop();
        DisposeRecognizer();

        _onHypothesis = onHypothesis;
        _onPhraseResult = onPhraseResult;
        _onError = onError;
        _onStopComplete = onStopComplete;

        try
        {
            _recognizer = new DictationRecognizer();
            _recognizer.DictationHypothesis += OnHypothesis;
            _recognizer.DictationResult += OnResult;
            _recognizer.DictationComplete += OnComplete;
            _recognizer.DictationError += OnError;
            _recognizer.Start();
            UnityEngine.Debug.Log("[Dictation] DictationRecognizer.Start() returned. Status=" + (_recognizer != null ? _recognizer.Status.ToString() : "null"));
        }
        catch (System.Exception ex)
        {
            // A recognizer that threw while being built or started is released and the failure
            // reported with code -1, so IsRunning stays false.
            DisposeRecognizer();
            _onError?.Invoke(ex.Message, -1);
        }
    }

    public void Stop()
    {
        if (_recognizer == null)
        {
            return;
        }

        try
        {
            // Stop is only requested while Running; an exception here is logged as a warning and
            // never sent through _onError.
            if (_recognizer.Status == SpeechSystemStatus.Running)
            {
                _recognizer.Stop();
            }
        }
        catch (System.Exception ex)
        {
            UnityEngine.Debug.LogWarning("[Dictation] Stop: " + ex.Message);
        }
    }

    private void OnHypothesis(string text)
    {
        _onHypothesis?.Invoke(text ?? string.Empty);
    }

    private void OnResult(string text, ConfidenceLevel confidence)
    {
        // ConfidenceLevel reaches the caller as its int value.
        _onPhraseResult?.Invoke(text ?? string.Empty, (int)confidence);
    }

    private void OnComplete(DictationCompletionCause cause)
    {
        // Only Complete counts as a normal end; every other cause, Canceled included, goes to
        // _onError with the enum value as the code.
        if (cause == DictationCompletionCause.Complete)
        {
            _onStopComplete?.Invoke();
            return;
        }

        string message = CauseToUserMessage(cause);
        _onError?.Invoke(message, (int)cause);
    }

    private static string CauseToUserMessage(DictationCompletionCause cause)
    {
        switch (cause)
        {
            case DictationCompletionCause.NetworkFailure:
                return "Dictation: NetworkFailure — Windows cloud speech needs Internet (and firewall/proxy allowing Microsoft speech). Also enable: Settings → Privacy & security → Online speech recognition.";
            case DictationCompletionCause.MicrophoneUnavailable:
                return "Dictation: MicrophoneUnavailable — set a working default mic (Sound settings), and allow: Settings → Privacy & security → Microphone (desktop apps).";
            case DictationCompletionCause.TimeoutExceeded:
                return "Dictation: TimeoutExceeded — no speech was detected for a long time. Check mic level/mute.";
            case DictationCompletionCause.Canceled:
                return "Dictation ended (Canceled).";
            default:
                return "Dictation stopped: " + cause;
        }
    }

    private void OnError(string error, int hresult)
    {
        _onError?.Invoke(error ?? "Dictation error", hresult);
    }

    private void DisposeRecognizer()
    {
        if (_recognizer == null)
        {
            return;
        }

        // Each step has its own try so a throwing unsubscribe cannot skip Dispose, and the field
        // is nulled either way.
        try
        {
            _recognizer.DictationHypothesis -= OnHypothesis;
            _recognizer.DictationResult -= OnResult;
            _recognizer.DictationComplete -= OnComplete;
            _recognizer.DictationError -= OnError;
        }
        catch
        {
        }

        try
        {
            _recognizer.Dispose();
        }
        catch
        {
        }

        _recognizer = null;
    }

    /// <summary>
    /// Start can still be called afterwards, because it rebuilds the recognizer and sets every
    /// callback again.
    /// </summary>
    public void Dispose()
    {
        Stop();
        DisposeRecognizer();
        _onHypothesis = null;
        _onPhraseResult = null;
        _onError = null;
        _onStopComplete = null;
    }
}
