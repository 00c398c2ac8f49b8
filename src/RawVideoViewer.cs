/*
 * Shows frames read from the named pipe "mascot_image_pipe" as a 512x512 RGBA32 texture. A
 * background thread reads frames of 512 * 512 * 4 = 1,048,576 bytes and publishes each complete
 * one by replacing buffer_. Update uploads the latest frame into TargetTexture every frame,
 * copying through a temporary Texture2D when the target is a RenderTexture. OnDestroy closes the
 * pipe and joins the thread.
 */
using System.Threading;
using System.IO.Pipes;
using System.IO;
using UnityEngine;

namespace MascotGirlClient
{
    /// <summary>
    /// 動画を受け取る
    /// </summary>
    public class RawVideoViewer : MonoBehaviour
    {
        // 映像データのサイズ
        private const int VIDEO_SIZE = 512;
        // 表示制御
        public Texture TargetTexture;
        // 表示オブジェクト
        public Renderer TargetRenderer;

        private BinaryReader reader_;

        // フレームの映像データ
        private byte[] buffer_;
        // 受信スレッド
        private Thread thread_;
        // 終了フラグ
        private bool isExit_ = false;

        // 映像を受け始めていれば true
        public bool IsRunning { get { return reader_ != null; } }

        /// <summary>
        /// 映像取得用スレッド本体
        /// </summary>
        private void mainThread()
        {
            try
            {
                // IsRunning turns false once OnDestroy clears reader_, which ends the loop between
                // frames.
                while (IsRunning)
                {
                    var buf = reader_.ReadBytes(VIDEO_SIZE * VIDEO_SIZE * 4);
                    // A short array means the pipe has ended, so no part frame is kept.
                    if (buf.Length < VIDEO_SIZE * VIDEO_SIZE * 4) break;
                    // Replacing the whole array reference means Update sees either a complete new
                    // frame or the previous one.
                    buffer_ = buf;
                }
            }
            catch (System.Exception) when (isExit_)
            {
                // 開放時に閉じたパイプの読み込みは例外で終わる
            }
        }

        /// <summary>
        /// クライアント的動作を開始
        /// </summary>
        public void StartView()
        {
            // 相手と接続
            var piped_stream = new NamedPipeClientStream(".", "mascot_image_pipe", PipeDirection.In);
            // Connect blocks until the server end of the pipe is available.
            piped_stream.Connect();
            reader_ = new BinaryReader(piped_stream);

            if (TargetTexture == null)
            {
                // A texture is made only when none is assigned; an assigned RenderTexture or
                // Texture2D is drawn into instead.
                TargetTexture = new Texture2D(VIDEO_SIZE, VIDEO_SIZE, TextureFormat.RGBA32, false);
            }

            // 受信スレッド開始
            thread_ = new Thread(mainThread);
            thread_.Start();
        }

        /// <summary>
        /// 受け取った映像データをテクスチャに描画する
        /// </summary>
        private void drawDefault()
        {
            // テクスチャ情報を取得
            var t = TargetTexture;

            // 表示先がRenderTexture
            Texture2D t2d = null;
            if (t is RenderTexture)
            {
                // A RenderTexture cannot take raw bytes, so the frame goes into a temporary
                // Texture2D first, which is destroyed after the Blit.
                t2d = new Texture2D(VIDEO_SIZE, VIDEO_SIZE, TextureFormat.RGBA32, false);
            }
            else
            {
                t2d = t as Texture2D;
            }

            // 表示先が無ければ何もしない
            if (t2d == null) return;

            // テクスチャにデータをセット
            // SetPixels()よりLoadRawTextureData-Apply()のほうが負荷は軽い
            t2d.LoadRawTextureData(buffer_);
            // The byte layout matches a 512x512 RGBA32 texture, the format of the textures created
            // here.
            t2d.Apply();

            // 表示先がRenderTextureならコピーが必要
            if (t is RenderTexture)
            {
                // 適用
                Graphics.Blit(t2d, t as RenderTexture);
                Destroy(t2d);
            }
        }

        /// <summary>
        /// 毎フレーム処理
        /// </summary>
        private void Update()
        {
            // Nothing is drawn until the first full frame arrives; after that the latest frame is
            // uploaded on every Update, even if unchanged.
            if( reader_ == null || buffer_ == null)
            {
                return;
            }

            // デフォルトの表示制御
            drawDefault();

            // Rendererが指定されてれば処理する
            if (TargetRenderer != null)
            {
                // Reading .material gives this renderer its own material instance, which then
                // shows the video texture.
                TargetRenderer.material.mainTexture = TargetTexture;
            }
        }

        /// <summary>
        /// 開放時
        /// </summary>
        void OnDestroy()
        {
            // isExit_ is set before closing, so the exception the blocked read throws is caught
            // instead of passed on.
            isExit_ = true;
            if (reader_ != null)
            {
                reader_.Close();
                reader_.Dispose();
                reader_ = null;
            }

            // 閉じたパイプで受信スレッドが終わるのを待つ
            if (thread_ != null)
            {
                thread_.Join();
                thread_ = null;
            }
        }
    }
}
