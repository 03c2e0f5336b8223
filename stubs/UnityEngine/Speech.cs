// Stand-in for UnityEngine.Windows.Speech (not Unity, no speech engine): the recognizer hears the phrases
// handed to the stand-in microphone (StandIn.Say), a word a frame as hypotheses, then the phrase as a result.
using System;
using System.Collections.Generic;

namespace UnityEngine.Windows.Speech
{
    public enum SpeechSystemStatus
    {
        Stopped,
        Running,
        Failed,
    }

    public enum ConfidenceLevel
    {
        High,
        Medium,
        Low,
        Rejected,
    }

    public enum DictationCompletionCause
    {
        Complete,
        AudioQualityFailure,
        Canceled,
        TimeoutExceeded,
        PauseLimitExceeded,
        NetworkFailure,
        MicrophoneUnavailable,
        UnknownError,
    }

    public sealed class DictationRecognizer : IDisposable
    {
        private static DictationRecognizer _listening;
        private readonly Queue<string> _heard = new Queue<string>();
        private int _wordsHeard;
        private bool _stopping;

        public delegate void DictationHypothesisDelegate(string text);

        public delegate void DictationResultDelegate(string text, ConfidenceLevel confidence);

        public delegate void DictationCompletedDelegate(DictationCompletionCause cause);

        public delegate void DictationErrorHandler(string error, int hresult);

        public event DictationHypothesisDelegate DictationHypothesis;

        public event DictationResultDelegate DictationResult;

        public event DictationCompletedDelegate DictationComplete;

#pragma warning disable CS0067 // no engine error reaches the stand-in
        /// <summary>
        /// This stub never raises DictationError. Unity raises it when the speech engine reports an
        /// error.
        /// </summary>
        public event DictationErrorHandler DictationError;
#pragma warning restore CS0067

        public SpeechSystemStatus Status { get; private set; }

        public void Start()
        {
            Status = SpeechSystemStatus.Running;
            _stopping = false;
            _listening = this;
        }

        /// <summary>Finishes what was heard, then completes on the next frame.</summary>
        public void Stop()
        {
            Status = SpeechSystemStatus.Stopped;
            _stopping = _listening == this;
        }

        public void Dispose()
        {
            Status = SpeechSystemStatus.Stopped;
            if (_listening == this)
            {
                _listening = null;
            }
        }

        internal static void Hear(string phrase)
        {
            if (_listening?.Status == SpeechSystemStatus.Running && !string.IsNullOrWhiteSpace(phrase))
            {
                _listening._heard.Enqueue(phrase.Trim());
            }
        }

        internal static void Pump() => _listening?.PumpFrame();

        private void PumpFrame()
        {
            if (Status == SpeechSystemStatus.Running && !StandIn.MicrophonePlugged)
            {
                Status = SpeechSystemStatus.Failed;
                _listening = null;
                DictationComplete?.Invoke(DictationCompletionCause.MicrophoneUnavailable);
                return;
            }

            if (_stopping)
            {
                while (_heard.Count > 0)
                {
                    DictationResult?.Invoke(_heard.Dequeue(), ConfidenceLevel.High);
                }

                _stopping = false;
                _listening = null;
                DictationComplete?.Invoke(DictationCompletionCause.Complete);
                return;
            }

            if (_heard.Count == 0)
            {
                return;
            }

            var words = _heard.Peek().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (_wordsHeard < words.Length)
            {
                DictationHypothesis?.Invoke(string.Join(" ", words, 0, ++_wordsHeard));
                return;
            }

            _wordsHeard = 0;
            // Every result here carries ConfidenceLevel.High. Unity reports the engine's own
            // confidence instead.
            DictationResult?.Invoke(_heard.Dequeue(), ConfidenceLevel.High);
        }
    }
}
