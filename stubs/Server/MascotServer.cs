// Stand-in for the character chat server: it repeats each message as its reply, voices the reply
// as a tone on the pipe "mascot_pipe", and sends blank placeholder frames of one flat colour on
// "mascot_image_pipe" (another colour while the tone plays), as there is no character art.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Text.Json;
using System.Threading;

namespace MascotServerStub
{
    public class MascotServer
    {
        //=============================================================
        //  定数
        //=============================================================
        private const int SAMPLE_RATE = 48000;
        private const int FRAME_BYTES = 512 * 512 * 4;
        // 文字ごとの音の長さと、その前の無音 (秒)
        private const float ELEMENT_SECONDS = 0.1f;
        private const float SILENCE_SECONDS = 0.1f;

        private readonly HttpListener listener_ = new HttpListener();
        // 再生待ちの音声
        private readonly Queue<short> voice_ = new Queue<short>();
        // 音を流していれば true
        private volatile bool speaking_ = false;

        public MascotServer(int port)
        {
            listener_.Prefixes.Add($"http://localhost:{port}/");
        }

        /// <summary>
        /// HTTP と二つのパイプを開始
        /// </summary>
        public void Start()
        {
            listener_.Start();
            foreach (ThreadStart body in new ThreadStart[] { serveHttp, serveAudio, serveImage })
            {
                new Thread(body) { IsBackground = true }.Start();
            }
        }

        //=============================================================
        //  HTTP
        //=============================================================
        private void serveHttp()
        {
            while (true)
            {
                var context = listener_.GetContext();
                try
                {
                    answer(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// POST /send_message に答え、返事の音声を積む
        /// </summary>
        private void answer(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/send_message")
            {
                context.Response.StatusCode = 404;
                return;
            }
            var request = JsonSerializer.Deserialize<JsonElement>(context.Request.InputStream);
            string message = request.GetProperty("message").GetString();
            string reply = "You said: " + message;

            int tone_samples = (int)(SAMPLE_RATE * ELEMENT_SECONDS) * new StringInfo(reply).LengthInTextElements;
            lock (voice_)
            {
                for (int i = 0; i < SAMPLE_RATE * SILENCE_SECONDS; ++i) voice_.Enqueue(0);
                for (int i = 0; i < tone_samples; ++i)
                {
                    voice_.Enqueue((short)(0.3 * 32767 * Math.Sin(2 * Math.PI * 440 * i / SAMPLE_RATE)));
                }
            }

            float start = SILENCE_SECONDS;
            float end = start + (float)tone_samples / SAMPLE_RATE;
            var body = JsonSerializer.SerializeToUtf8Bytes(new { success = true, message = reply, start, end });
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body);
            Console.WriteLine($"\"{message}\" answered with \"{reply}\", voiced {start:0.0} s to {end:0.0} s");
        }

        //=============================================================
        //  パイプ
        //=============================================================
        /// <summary>
        /// 48000 サンプル/秒: 積まれた音声、無ければ無音
        /// </summary>
        private void serveAudio()
        {
            var bytes = new byte[SAMPLE_RATE / 100 * 2];
            serve("mascot_pipe", 100, stream =>
            {
                bool sound = false;
                lock (voice_)
                {
                    for (int i = 0; i < bytes.Length; i += 2)
                    {
                        short sample = voice_.Count > 0 ? voice_.Dequeue() : (short)0;
                        sound |= sample != 0;
                        bytes[i] = (byte)sample;
                        bytes[i + 1] = (byte)(sample >> 8);
                    }
                }
                speaking_ = sound;
                stream.Write(bytes);
            });
        }

        /// <summary>
        /// 30 フレーム/秒: 無音なら青灰色、話していれば橙色の一色
        /// </summary>
        private void serveImage()
        {
            var silent = flatFrame(60, 70, 90);
            var speaking = flatFrame(240, 150, 40);
            serve("mascot_image_pipe", 30, stream => stream.Write(speaking_ ? speaking : silent));
        }

        private static byte[] flatFrame(byte r, byte g, byte b)
        {
            var frame = new byte[FRAME_BYTES];
            for (int i = 0; i < frame.Length; i += 4)
            {
                frame[i] = r;
                frame[i + 1] = g;
                frame[i + 2] = b;
                frame[i + 3] = 255;
            }
            return frame;
        }

        /// <summary>
        /// クライアントが繋がるたび、時計に合わせて毎秒 perSecond 回書く
        /// </summary>
        private static void serve(string pipeName, int perSecond, Action<Stream> write)
        {
            // One instance throughout, so a client that comes as another goes is kept.
            using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.Out);
            while (true)
            {
                pipe.WaitForConnection();
                var clock = Stopwatch.StartNew();
                try
                {
                    for (long count = 1; ; ++count)
                    {
                        write(pipe);
                        long wait = count * 1000 / perSecond - clock.ElapsedMilliseconds;
                        if (wait > 0) Thread.Sleep((int)wait);
                    }
                }
                catch (IOException)
                {
                    // クライアントが去った: 次を待つ
                    pipe.Disconnect();
                }
            }
        }

        //=============================================================
        //  起動
        //=============================================================
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 55007;
            new MascotServer(port).Start();
            Console.WriteLine($"Listening on http://localhost:{port}/ and the pipes mascot_pipe, mascot_image_pipe");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
