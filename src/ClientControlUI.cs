/*
 * Drives the chat screen: typed or dictated text is posted as JSON to the server's /send_message
 * endpoint, and the reply text is revealed in step with the reply's voice. sendMessage locks the
 * UI, posts the text, stores the reply and sets audioWait_. ClientControlCheckAudio, running in
 * the audio callback, calls AudioDetect when sound starts. Update then moves the reveal window to
 * the current time and types the text out until textFinished_ is set. sendMessage waits on that
 * flag before unlocking the UI or restarting dictation. Audio and video playback start from the
 * connect button or the start_local launch option.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Networking;
using UnityCommandLineParser;
using UnityEngine.Windows.Speech;
using System.Globalization;

namespace MascotGirlClient
{
    /// <summary>
    /// クライアント操作UIの管理コンポーネント
    /// </summary>
    public class ClientControlUI : MonoBehaviour
    {
        //=============================================================
        //  定数
        //=============================================================
        // サーバーのPOST受信先
        private const string HTTP_URL_DEFAULT = "http://localhost:55007";

        //=============================================================
        //  UI
        //=============================================================
        // UI表示オブジェクト
        public GameObject ControlParent;
        // 接続ボタン
        public Button ConnectButton;
        // メッセージテキスト入力欄
        public TMP_InputField MessageInputField;
        // メッセージテキスト送信ボタン
        public Button SendMessageButton;
        // 音声入力ボタン
        public Button VoiceInputButton;
        // 出力テキスト
        public TMP_Text MessageText;
        // 設定ボタン
        public Button SettingOpenButton;
        // 設定表示オブジェクト
        public GameObject SettingParent;
        // 送信先Url入力欄
        public TMP_InputField HttpUrlInputField;

        //=============================================================
        //  映像と音声の取得
        //=============================================================
        // 映像
        public RawVideoViewer RawVideo;
        // 音声
        public RawAudio RawAudioComponent;
        // 起動と同時に音声と映像が開始されるフラグ
        private static bool startLocal_ = false;

        //=============================================================
        //  サーバー接続モード
        //=============================================================
        // サーバーのPOST受信先
        public string HttpUrl = HTTP_URL_DEFAULT;
        // メッセージの表示が終わったら true
        private bool textFinished_ = true;

        //=============================================================
        //  サーバー送信
        //=============================================================
        /// <summary>
        /// サーバーに送信するリクエストクラス
        /// </summary>
        [System.Serializable]
        private class SendMessageRequest
        {
            /// <summary>
            /// Serialized by JsonUtility, so the body is {"message":"..."} with the field name as
            /// the key.
            /// </summary>
            public string message;
        }

        /// <summary>
        /// サーバーから受信するレスポンスクラス
        /// </summary>
        [System.Serializable]
        private class SendMessageResponse
        {
            /// <summary>
            /// Filled by field name from the reply JSON; start and end are only used as a
            /// difference, the time span over which the reply text is revealed.
            /// </summary>
            public bool success;
            public string message;
            public float start;
            public float end;
        }

        //=============================================================
        //  メッセージ表示
        //=============================================================
        // メッセージ入力
        private string message_;
        // 表示開始時刻
        private float messageStartTime_;
        // 表示終了時刻
        private float messageEndTime_;
        // 音声読み上げ待ち状態
        private volatile bool audioWait_ = false;
        // 音声入力した時 true
        private bool audioDetect_ = false;

        /// <summary>
        /// 音声出力開始状態を取得
        /// </summary>
        public bool IsAudioWait { get { return audioWait_; } }

        //=============================================================
        //  音声入力モード
        //=============================================================
        // 直近で入力したのが音声入力なら true
        private bool isVoiceInput_ = false;
        // 音声認識
        private DictationRecognizer dictationRecognizer_;

        //=============================================================
        //  起動引数
        //=============================================================
        [CommandLineCommand("start_local")]
        private static void startLocalStatic()
        {
            // 起動時にいきなり音声・映像出力を開始する
            startLocal_ = true;
            // If no ClientControlUI is found, startLocal_ stays set and Start calls startLocal
            // later, so playback begins either way.
            ClientControlUI control = FindObjectOfType<ClientControlUI>();
            if (control != null)
            {
                control.startLocal();
            }
        }

        //=============================================================
        //  開始時の制御
        //=============================================================
        /// <summary>
        /// 起動引数で指定されていれば音声と映像を開始します
        /// </summary>
        private void startLocal()
        {
            if (startLocal_ == false) return;

            // The coroutine has no yield before its end, so it finishes within this StartCoroutine
            // call.
            StartCoroutine(startAudioAndVideo());
        }

        /// <summary>
        /// 音声と映像を貰って再生開始
        /// </summary>
        /// <returns></returns>
        private IEnumerator startAudioAndVideo()
        {
            // Playback starts only when both streams are stopped, so repeated connect clicks do
            // not open new pipes.
            if (RawAudioComponent.IsRunning == false &&
                RawVideo.IsRunning == false)
            {
                // 音声を再生開始
                RawAudioComponent.StartPlayer();
                // 映像を表示開始
                RawVideo.StartView();
            }

            yield break;
        }

        //=============================================================
        //  UI制御
        //=============================================================
        /// <summary>
        /// バックボタンが押された時
        /// </summary>
        public void OnClickBackPanel()
        {
            ControlParent.SetActive(ControlParent.activeSelf == false);
        }

        // 設定ボタンが押された時
        public void OnClickSettingOpenButton()
        {
            SettingParent.SetActive(true);
        }

        // 設定画面が押された時
        public void OnClickSettingPanel()
        {
            SettingParent.SetActive(false);
        }

        // 音声認識初期化
        void dictationRecognizerInit()
        {
            // High confidence means only results the recognizer rates highly raise
            // DictationResult.
            dictationRecognizer_ = new DictationRecognizer(ConfidenceLevel.High);
            dictationRecognizer_.DictationResult += (text, confidence) =>
            {
                // Results that arrive while a turn is still being sent or revealed are dropped, so
                // only one conversation turn runs at a time.
                if (textFinished_ == false) return;

                // 音声認識結果を受け取った
                MessageInputField.text = text;
                // The true flag makes sendMessage restart dictation once the reply has been shown;
                // stopping the recognizer here means no further results arrive until sendMessage
                // or Update starts it again.
                StartCoroutine(sendMessage(text, true));
                // 終了
                dictationRecognizer_.Stop();
            };
        }

        /// <summary>
        /// 開始時初期化
        /// </summary>
        private void Start()
        {
            // サーバーURLを取得
            HttpUrl = PlayerPrefs.GetString("mascotgirl_httpUrl", HTTP_URL_DEFAULT);
            HttpUrlInputField.text = HttpUrl;
            dictationRecognizerInit();
            // Runs after the recognizer is built, so a start_local flag set before this object
            // started is acted on here.
            startLocal();
        }

        /// <summary>
        /// リモート接続ボタンがクリックされた時
        /// </summary>
        public void OnClickConnectButton()
        {
            StartCoroutine(startAudioAndVideo());
        }

        /// <summary>
        /// UIロックの設定
        /// </summary>
        /// <param name="val"></param>
        private void changeInteractables(bool val)
        {
            // Locks or unlocks all text and voice inputs together; the connect button is left to
            // Update, which enables it only while video is stopped.
            MessageInputField.interactable = val;
            SendMessageButton.interactable = val;
            VoiceInputButton.interactable = val;
            SettingOpenButton.interactable = val;
        }

        /// <summary>
        /// キャラクターと会話します
        /// </summary>
        /// <param name="message">入力メッセージ</param>
        /// <param name="isVoiceInput">音声入力なら true</param>
        /// <returns></returns>
        private IEnumerator sendMessage(string message, bool isVoiceInput)
        {
            // textFinished_ false marks a turn in progress: it makes the dictation handler ignore
            // results and holds the wait loop below until Update or a failed send sets it back.
            textFinished_ = false;
            // The previous reply is dropped so Update cannot finish it again during the request.
            message_ = null;
            // 送信中はUI更新を止める
            changeInteractables(false);

            //サーバーにメッセージを送信
            string http_url = HttpUrl;
            // An empty URL falls back to the default, which also guarantees the last-character
            // check below has a character to read.
            if (string.IsNullOrEmpty(http_url))
            {
                http_url = HTTP_URL_DEFAULT;
            }
            // 末尾がスラッシュならスラッシュを除去
            if (http_url[http_url.Length - 1] == '/')
            {
                http_url = http_url.Remove(http_url.Length - 1);
            }
            SendMessageRequest request = new SendMessageRequest();
            request.message = message;
            string request_json = JsonUtility.ToJson(request);

            //送信
            using (UnityWebRequest webRequest = new UnityWebRequest(http_url + "/send_message", "POST"))
            {
                // The JSON body is sent as raw UTF-8 bytes, matching the charset named in the
                // Content-Type header.
                webRequest.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(request_json));
                webRequest.downloadHandler = new DownloadHandlerBuffer();
                webRequest.SetRequestHeader("Content-Type", "application/json; charset=utf-8");

                //通信
                yield return webRequest.SendWebRequest();
                //失敗
                if (webRequest.result == UnityWebRequest.Result.ConnectionError
                    || webRequest.result == UnityWebRequest.Result.ProtocolError)
                {
                    // On a network or HTTP error the turn ends here: the flag and UI are restored
                    // so the user can send again, and dictation is not restarted.
                    Debug.LogError(webRequest.error);
                    textFinished_ = true;
                    changeInteractables(true);
                    yield break;
                }

                //メッセージ受け取り
                SendMessageResponse response = JsonUtility.FromJson<SendMessageResponse>(webRequest.downloadHandler.text);
                // When success is false there is no reply to show, so the wait loop below ends at
                // once.
                if (response.success)
                {
                    // Cleared so Update types the reply out from empty.
                    MessageText.text = "";

                    // Storing message_ lets Update reveal it, but only after AudioDetect clears
                    // audioWait_.
                    message_ = response.message;
                    // 表示更新時刻
                    messageStartTime_ = 0f;
                    // 表示終了時刻
                    messageEndTime_ = response.end - response.start;

                    // For now messageStartTime_ is 0 and messageEndTime_ holds only the duration;
                    // the detect flag makes Update add Time.time to both. Example: a duration of 4
                    // with voice detected at Time.time 10 gives a window from 10 to 14.
                    audioDetect_ = false;
                    // 音声入力を受け取るまで待つ
                    audioWait_ = true;

                    // 音声開始チェック
                    if (RawAudioComponent.GetComponent<ClientControlCheckAudio>() == null)
                    {
                        // Attached once to the RawAudio object so it reads that object's audio
                        // data; later turns reuse it, since it only acts while IsAudioWait is
                        // true.
                        var check = RawAudioComponent.gameObject.AddComponent<ClientControlCheckAudio>();
                        check.ControlUI = this;
                    }
                }
                else
                {
                    // The code after the wait loop still clears the input, unlocks the UI for a
                    // typed turn, or restarts dictation for a voice turn.
                    textFinished_ = true;
                }
            }

            // メッセージ表示完了待ち
            while (textFinished_ == false)
            {
                // Yields one frame at a time while Update reveals the text; the UI stays locked
                // throughout.
                yield return null;
            }

            // 入力欄を空にする
            MessageInputField.text = "";

            // 入力完了
            if (isVoiceInput == false)
            {
                // テキスト入力
                changeInteractables(true);
                // Typed turns end here with the UI unlocked.
                yield break;
            }

            // 音声認識を再度開始
            if (dictationRecognizer_.Status != SpeechSystemStatus.Running)
            {
                // A voice turn keeps the UI locked and listens again; Update may already have
                // started the recognizer in the frame textFinished_ was set, hence the status
                // check.
                changeInteractables(false);
                dictationRecognizer_.Start();
            }
        }

        /// <summary>
        /// 入力されたメッセージ送信ボタンが押された時の処理
        /// </summary>
        public void OnClickSendMessageButton()
        {
            // Clearing isVoiceInput_ stops Update from restarting dictation after this typed
            // reply.
            isVoiceInput_ = false;
            StartCoroutine(sendMessage(MessageInputField.text, false));
        }

        /// <summary>
        /// 音声入力ボタンが押された時の処理
        /// </summary>
        public void OnClickVoiceInputButton()
        {
            // The UI stays locked until a result arrives and its turn finishes; the voice-mode
            // flag makes Update restart dictation after each reply.
            changeInteractables(false);
            isVoiceInput_ = true;
            dictationRecognizer_.Start();
        }

        /// <summary>
        /// 毎フレーム処理
        /// </summary>
        private void Update()
        {
            // Connecting is offered only while video is not running.
            ConnectButton.interactable = RawVideo.IsRunning == false;

            // Reveal runs only once a reply is stored and its voice has been detected, which
            // clears audioWait_.
            if (audioWait_ == false &&
                string.IsNullOrEmpty(message_) == false)
            {
                if (audioDetect_)
                {
                    // Done once per reply: the window that held only the duration now starts at
                    // this frame's time.
                    messageStartTime_ += Time.time;
                    messageEndTime_ += Time.time;
                    audioDetect_ = false;
                }

                // 文字列の長さ
                StringInfo info = new StringInfo(message_);
                // Counting text elements rather than chars keeps surrogate pairs and combining
                // marks whole. Example: an 8-element reply with a window from 10 to 14 at
                // Time.time 12 shows 8 * 2 / 4 + 1 = 5 elements.
                int length = info.LengthInTextElements;
                //表示完了までのパーセンテージ
                int textIndex = (int)(length * (Time.time - messageStartTime_) / (messageEndTime_ - messageStartTime_)) + 1;
                // A reply whose voice has no length is shown whole at once.
                if (textIndex < length && messageEndTime_ > messageStartTime_)
                {
                    //表示文字更新
                    MessageText.text = info.SubstringByTextElements(0, textIndex);
                }
                else
                {
                    //表示終了
                    MessageText.text = message_;
                    //終了
                    textFinished_ = true;
                }

                // After the reply is fully shown in voice mode, dictation restarts here as well as
                // in sendMessage; the status check keeps it from being started twice.
                if (isVoiceInput_ &&
                    textFinished_ &&
                    dictationRecognizer_.Status != SpeechSystemStatus.Running)
                {
                    // 音声認識を再度開始
                    dictationRecognizer_.Start();
                }
            }
        }

        /// <summary>
        /// 音声検知時に呼ばれる
        /// </summary>
        public void AudioDetect()
        {
            // Called from the audio callback; only the first detection per reply counts, and later
            // blocks return here.
            if (audioWait_ == false) return;

            // Detection is set first, so Update never sees the wait over without it.
            audioDetect_ = true;
            audioWait_ = false;
        }

        //=============================================================
        //  設定値の制御
        //=============================================================
        /// <summary>
        /// 送信先URL変更時
        /// </summary>
        /// <param name="url"></param>
        public void OnChangedHttpUrl(string url)
        {
            // An empty entry falls back to the default URL for sending.
            if (string.IsNullOrEmpty(url))
            {
                HttpUrl = HTTP_URL_DEFAULT;
            }
            else
            {
                HttpUrl = url;
            }

            // Saves the text as entered; Start reads it back on the next launch.
            PlayerPrefs.SetString("mascotgirl_httpUrl", url);
            PlayerPrefs.Save();
        }
    }
}
