/*
 * Plays 16-bit audio read from the named pipe "mascot_pipe". A background thread reads blocks of
 * Int16 samples, scales them to floats and appends them to bufferList_. Unity's audio callback
 * drains that list into its output, treating the stream as one channel and copying each sample to
 * every output channel. The two threads share bufferList_ under a lock, and the reader needs
 * dataSize_ from the audio callback before it can size its blocks. OnDestroy sets isExit_, closes
 * the pipe and joins the thread.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using System.IO.Pipes;
using System.IO;

namespace MascotGirlClient
{
    /// <summary>
    /// 音声取得
    /// </summary>
    public class RawAudio : MonoBehaviour
    {
        //データ取得に使用するバッファ
        private List<float> bufferList_ = new List<float>();

        // サイズ
        private int dataSize_ = -1;

        // 音声データ受信
        private BinaryReader reader_;
        // 受信スレッド
        private Thread thread_;
        // 終了フラグ
        private bool isExit_ = false;
        // サーバに繋がっていれば true
        public bool IsRunning { get { return reader_ != null && isExit_ == false; } }

        // 内部データ量
        public int BufferedLength { get { return bufferList_.Count; } }

        /// <summary>
        /// 音声取得用スレッド本体
        /// </summary>
        private void mainThread()
        {
            // dataSize_ stays -1 until OnAudioFilterRead has run once; the block size is the
            // number of output frames per callback.
            while (dataSize_ < 0)
            {
                // 待つ間に開放されたら終了
                if (isExit_) return;
                System.Threading.Thread.Sleep(1);
            }
            float[] buf = new float[dataSize_];

            try
            {
                while (reader_ != null && isExit_ == false)
                {
                    // Each block holds one sample per output frame; dividing by 32768 maps -32768
                    // to -1.0 and 16384 to 0.5.
                    for (int i = 0; i < dataSize_; ++i)
                    {
                        // -1.0～1.0に正規化
                        buf[i] = reader_.ReadInt16() / 32768f;
                    }

                    // The lock is shared with OnAudioFilterRead, which removes samples from the
                    // front of the same list.
                    lock (bufferList_)
                    {
                        bufferList_.AddRange(buf);
                    }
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
        public void StartPlayer()
        {
            // 相手と接続
            var pipe_stream = new NamedPipeClientStream(".", "mascot_pipe", PipeDirection.In);
            // Connect blocks until the server end of the pipe is available.
            pipe_stream.Connect();
            reader_ = new BinaryReader(pipe_stream);

            //受信スレッドの開始
            thread_ = new Thread(mainThread);
            thread_.Start();
        }

        /// <summary>
        /// 音声情報を毎フレーム受け取る
        /// </summary>
        void OnAudioFilterRead(float[] data, int channels)
        {
            // Set on every callback, even before a connection, so the thread can size its blocks
            // as soon as it starts.
            dataSize_ = data.Length / channels;
            if (reader_ == null) return;

            //再生可能なら出力する(不足時は無音を出す)
            lock (bufferList_)
            {
                //スレッドと同期をとる
                int count = 0;

                for (int i = 0; i < (data.Length / channels); i++)
                {
                    // Frame i takes buffered sample i; once the buffer runs short, the remaining
                    // frames get silence and nothing extra is removed.
                    if (i < bufferList_.Count)
                    {
                        // 1フレーム分のデータが有ればいれる
                        for (int j = 0; j < channels; j++)
                        {
                            data[i * channels + j] = bufferList_[i];
                        }
                        count++;
                    }
                    else
                    {
                        // 足りなければ無音
                        for (int j = 0; j < channels; j++)
                        {
                            data[i * channels + j] = 0;
                        }
                    }
                }

                // 使った分を除去
                if (count > 0)
                {
                    // Only consumed samples are removed, so leftover data stays for the next
                    // callback.
                    bufferList_.RemoveRange(0, count);
                }
            }
        }

        /// <summary>
        /// 開放
        /// </summary>
        void OnDestroy()
        {
            // The thread checks this flag between blocks; closing the reader first ends a pending
            // read, so Join does not wait for the server.
            isExit_ = true;
            if (reader_ != null)
            {
                reader_.Close();
                reader_.Dispose();
                reader_ = null;
            }

            if (thread_ != null)
            {
                thread_.Join();
                thread_ = null;
            }
        }

    }
}
