/// <summary>
/// A streaming OS dictation session: live hypotheses, finished phrases, errors, and the stop completion.
/// </summary>
public interface IStreamingDictationSession : System.IDisposable
{
    void Start(
        System.Action<string> onHypothesis,
        System.Action<string, int> onPhraseResult,
        System.Action<string, int> onError,
        System.Action onStopComplete = null);

    void Stop();
}
