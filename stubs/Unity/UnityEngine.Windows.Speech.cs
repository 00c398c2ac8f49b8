// Stand-in for Unity's Windows dictation (UnityEngine.Windows.Speech): there is no speech service
// here, so a typed phrase handed to Hear stands in for what was heard.
using System.Collections.Generic;

namespace UnityEngine.Windows.Speech
{
    public enum ConfidenceLevel
    {
        High,
        Medium,
        Low,
        Rejected,
    }

    public enum SpeechSystemStatus
    {
        Stopped,
        Running,
        Failed,
    }

    public class DictationRecognizer
    {
        public delegate void DictationResultDelegate(string text, ConfidenceLevel confidence);

        // 聞き取り中の認識器
        private static readonly HashSet<DictationRecognizer> running_ = new HashSet<DictationRecognizer>();

        public event DictationResultDelegate DictationResult;

        public SpeechSystemStatus Status { get; private set; } = SpeechSystemStatus.Stopped;

        /// <summary>
        /// minimumConfidence is ignored in this stub, unlike Unity, which drops results below it;
        /// Hear reports High in any case.
        /// </summary>
        public DictationRecognizer(ConfidenceLevel minimumConfidence)
        {
        }

        public void Start()
        {
            Status = SpeechSystemStatus.Running;
            running_.Add(this);
        }

        public void Stop()
        {
            Status = SpeechSystemStatus.Stopped;
            running_.Remove(this);
        }

        /// <summary>
        /// 聞き取り中の認識器に一言を渡す (メインスレッドで); 聞く者が無ければ false
        /// </summary>
        public static bool Hear(string phrase)
        {
            var listeners = new List<DictationRecognizer>(running_);
            foreach (var recognizer in listeners)
            {
                recognizer.DictationResult?.Invoke(phrase, ConfidenceLevel.High);
            }
            return listeners.Count > 0;
        }

        internal static void StopAll()
        {
            foreach (var recognizer in new List<DictationRecognizer>(running_))
            {
                recognizer.Stop();
            }
        }
    }
}
