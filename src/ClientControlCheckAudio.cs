/*
 * Watches the audio passing through the object it is attached to. While the UI waits for a reply's
 * voice, the first block whose mean absolute sample exceeds 0.01 is reported to
 * ClientControlUI.AudioDetect.
 */
using UnityEngine;

namespace MascotGirlClient
{
    /// <summary>
    /// 音声を受け取って再生するコンポーネントから音声の強さを取り出す
    /// </summary>
    public class ClientControlCheckAudio : MonoBehaviour
    {
        //=============================================================
        //  初期化
        //=============================================================
        public ClientControlUI ControlUI { get; set; }

        //=============================================================
        //  メイン
        //=============================================================
        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (ControlUI.IsAudioWait == false) return;

            float sum_data = 0f;
            foreach (float d in data)
            {
                sum_data += Mathf.Abs(d);
            }

            // Example: 1024 samples summing to 20 give a mean of about 0.0195, which counts as
            // voice starting.
            if ((sum_data / data.Length) > 0.01f)
            {
                //音声入力検知
                ControlUI.AudioDetect();
            }
        }
    }
}
