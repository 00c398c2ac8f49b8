/*
 * Tests drive a client scene by feeding commands and messages to ClientScene.Handle and stepping
 * it with Player.Frame, against one MascotServer on port 55007 that is started the first time a
 * test asks for it. Each test builds a fresh scene with scene(), polls for results with runUntil,
 * and Dispose quits the player afterwards. Some tests quit and rebuild mid-test to check what
 * survives a restart, such as the URL saved in PlayerPrefs.json. Reflection reaches private
 * members of ClientControlUI and RawVideoViewer to reset a static flag or to drive the video
 * reader directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using MascotGirlClient;
using MascotServerStub;
using UnityCommandLineParser;
using UnityEngine;
using Xunit;

// The pipe names and the server's port are fixed, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MascotGirlClient.Tests
{
    public class ClientTests : IDisposable
    {
        /// <summary>
        /// Static and lazy, so the server starts once, on the first read of Value, and stays up for
        /// every later test that talks to localhost:55007.
        /// </summary>
        private static readonly Lazy<MascotServer> server_ = new Lazy<MascotServer>(() =>
        {
            var server = new MascotServer(55007);
            server.Start();
            return server;
        });

        /// <summary>
        /// Set by scene() and read by talk(), so talk() only works after scene() has run in the
        /// same test.
        /// </summary>
        private ClientControlUI ui_;

        /// <summary>
        /// シーンを作り、start_local の有無を決める
        /// </summary>
        private ClientControlUI scene(bool startLocal)
        {
            _ = server_.Value;
            // Static fields outlive a test in the same process, so a -start_local from an earlier
            // test is cleared here before the scene is built.
            typeof(ClientControlUI).GetField("startLocal_", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // The player starts before the scene is built, and the command line is parsed before
            // the first frame is stepped.
            Player.Start();
            ui_ = ClientScene.Build();
            if (startLocal) CommandLineParser.Run(new[] { "-start_local" });
            Player.Frame();
            return ui_;
        }

        /// <summary>
        /// 条件が満たされるまでフレームを回す
        /// </summary>
        private static bool runUntil(Func<bool> done, double seconds = 10)
        {
            // Gives up after the given seconds and returns false rather than throwing, so callers
            // wrap it in Assert.True; each pass sleeps 16 ms, so the default 10 s allows roughly
            // 600 frames.
            var clock = Stopwatch.StartNew();
            while (done() == false)
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(16);
                Player.Frame();
            }
            return true;
        }

        /// <summary>
        /// メッセージを打って送り、返事が全部出て入力が戻るまで待つ
        /// </summary>
        private bool talk(string message)
        {
            ClientScene.Handle(ui_, message);
            // Done only when the whole echo is shown and the input is usable again, which is what
            // the server's reply and the unlock look like at the end.
            return runUntil(() => ui_.MessageText.text == "You said: " + message && ui_.MessageInputField.interactable);
        }

        public void Dispose()
        {
            // xUnit builds a new instance per test and disposes it afterwards, so every test ends
            // with the player stopped.
            Player.Quit();
        }

        //=============================================================
        //  設定
        //=============================================================
        [Fact]
        public void SettingsPanelOpensClosesAndSavesTheUrl()
        {
            var ui = scene(false);
            Assert.False(ui.SettingParent.activeSelf);
            ClientScene.Handle(ui, "/settings");
            Assert.True(ui.SettingParent.activeSelf);
            ClientScene.Handle(ui, "/url http://localhost:55007/");
            Assert.Equal("http://localhost:55007/", ui.HttpUrl);
            // The saved URL is checked in the file in the working directory, not only in memory.
            Assert.Contains("http://localhost:55007/", File.ReadAllText("PlayerPrefs.json"));
            ClientScene.Handle(ui, "/close");
            Assert.False(ui.SettingParent.activeSelf);

            // Quitting and rebuilding checks that the saved URL is loaded back into the input
            // field.
            Player.Quit();
            ui = scene(false);
            Assert.Equal("http://localhost:55007/", ui.HttpUrlInputField.text);
        }

        [Fact]
        public void BackPanelHidesAndShowsTheControls()
        {
            var ui = scene(false);
            ClientScene.Handle(ui, "/back");
            Assert.False(ui.ControlParent.activeSelf);
            // While the controls are hidden by /back, /settings is expected to leave the panel
            // closed.
            ClientScene.Handle(ui, "/settings");
            Assert.False(ui.SettingParent.activeSelf);
            ClientScene.Handle(ui, "/back");
            Assert.True(ui.ControlParent.activeSelf);
        }

        //=============================================================
        //  映像
        //=============================================================
        [Fact]
        public void StartLocalPutsAFrameOnTheRenderer()
        {
            var ui = scene(true);
            // The null-conditional covers a texture that is missing or not yet a Texture2D before
            // the first frame arrives.
            Assert.True(runUntil(() => (ui.RawVideo.TargetRenderer.material.mainTexture as Texture2D)?.GetRawTextureData() != null));
            // A frame is 512 × 512 pixels × 4 bytes (RGBA) = 1,048,576 bytes.
            Assert.Equal(512 * 512 * 4, ((Texture2D)ui.RawVideo.TargetRenderer.material.mainTexture).GetRawTextureData().Length);
            Assert.False(ui.ConnectButton.interactable);
        }

        [Fact]
        public void FrameReachesARenderTextureThroughBlit()
        {
            var ui = scene(false);
            // With a RenderTexture as the target, the frame is expected to reach it and the
            // renderer to show that same texture.
            var target = new RenderTexture(512, 512, 0);
            ui.RawVideo.TargetTexture = target;
            CommandLineParser.Run(new[] { "-start_local" });
            Assert.True(runUntil(() => target.GetRawTextureData() != null));
            Assert.Equal(512 * 512 * 4, target.GetRawTextureData().Length);
            Assert.Same(target, ui.RawVideo.TargetRenderer.material.mainTexture);
        }

        [Fact]
        public void VideoEndsWithThePipeAndKeepsTheLastWholeFrame()
        {
            Player.Start();
            var viewer = new GameObject("RawVideoViewer").AddComponent<RawVideoViewer>();
            viewer.TargetTexture = new Texture2D(512, 512, TextureFormat.RGBA32, false);
            // One whole frame, then a part of one, then the end of the pipe.
            var reader = new BinaryReader(new MemoryStream(new byte[512 * 512 * 4 + 100]));
            typeof(RawVideoViewer).GetField("reader_", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(viewer, reader);
            // The private receive loop runs on a background thread so a hang cannot keep the test
            // process alive; Join with 5000 ms asserts that the loop ends when the stream does.
            var receive = new Thread(() => typeof(RawVideoViewer).GetMethod("mainThread", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(viewer, null)) { IsBackground = true };
            receive.Start();
            Assert.True(receive.Join(5000));
            // One frame lets the main thread copy the received frame into the texture.
            Player.Frame();
            Assert.Equal(512 * 512 * 4, viewer.TargetTexture.GetRawTextureData().Length);
        }

        //=============================================================
        //  音声
        //=============================================================
        [Fact]
        public void AudioDestroyedBeforeItsFirstBlockLetsGo()
        {
            _ = server_.Value;
            var audio = new GameObject("RawAudio").AddComponent<RawAudio>();
            audio.StartPlayer();
            // Destroy runs on another thread, and the join asserts that it returns within 5 s
            // instead of waiting for an audio block that has not come.
            var destroy = new Thread(() => UnityEngine.Object.Destroy(audio.gameObject)) { IsBackground = true };
            destroy.Start();
            Assert.True(destroy.Join(5000));
        }

        //=============================================================
        //  会話
        //=============================================================
        [Fact]
        public void ReplyIsRevealedInStepWithItsVoice()
        {
            var ui = scene(true);
            var clock = Stopwatch.StartNew();
            ClientScene.Handle(ui, "hello");
            Assert.False(ui.MessageInputField.interactable);

            // Zero means no reply text has been seen yet.
            double first_shown = 0;
            bool partial = false;
            Assert.True(runUntil(() =>
            {
                if (first_shown == 0 && ui.MessageText.text != "") first_shown = clock.Elapsed.TotalSeconds;
                // "You said: hello" is 15 characters, so any poll that sees 2 to 14 of them caught
                // the reply mid-reveal.
                partial |= ui.MessageText.text.Length > 1 && ui.MessageText.text.Length < 15;
                return ui.MessageText.text == "You said: hello";
            }));
            double revealed = clock.Elapsed.TotalSeconds - first_shown;
            // The voice follows 0.1 s of silence and lasts 1.5 s, one tenth a text element.
            Assert.True(first_shown > 0.1, $"shown at {first_shown}");
            // 15 text elements at 0.1 s each give 1.5 s; the range leaves room for frame timing.
            Assert.InRange(revealed, 1.2, 2.0);
            Assert.True(partial);
            Assert.True(runUntil(() => ui.MessageInputField.interactable));
            // After the reply, the input is unlocked and emptied.
            Assert.Equal("", ui.MessageInputField.text);
        }

        [Fact]
        public void UrlRulesAndAnUnreachableServer()
        {
            var ui = scene(true);
            var errors = new StringWriter();
            // Standard error is restored in finally, so later tests write to the real stream even
            // if an assertion fails here.
            var standard_error = Console.Error;
            Console.SetError(errors);
            try
            {
                // Port 1 is expected to refuse the connection, and the client's error text should
                // say so.
                ui.OnChangedHttpUrl("http://localhost:1");
                ClientScene.Handle(ui, "lost");
                Assert.True(runUntil(() => ui.MessageInputField.interactable));
                Assert.Contains("refused", errors.ToString());
                // A failed send leaves the message area empty.
                Assert.Equal("", ui.MessageText.text);
            }
            finally
            {
                Console.SetError(standard_error);
            }

            // A URL with a trailing slash must also work.
            ui.OnChangedHttpUrl("http://localhost:55007/");
            Assert.True(talk("slash"));
            // Empty: the default at once, and again after a restart reads the saved "".
            ui.OnChangedHttpUrl("");
            Assert.True(talk("empty"));
            Player.Quit();
            ui = scene(true);
            // After the restart, the empty string saved earlier is read back as the URL.
            Assert.Equal("", ui.HttpUrl);
            Assert.True(talk("restarted"));
        }

        [Fact]
        public void RefusedMessageUnlocksTheInput()
        {
            var ui = scene(false);
            // A separate listener on port 55008 answers with a failure body, to check that a
            // refusal from the server still unlocks the input.
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:55008/");
            listener.Start();
            // This URL has no trailing slash.
            ui.HttpUrl = "http://localhost:55008";
            ClientScene.Handle(ui, "refused");
            // GetContext blocks until the client's request arrives, which Handle above has already
            // started.
            var context = listener.GetContext();
            // The u8 suffix turns the literal into UTF-8 bytes for the response stream.
            context.Response.OutputStream.Write("{\"success\":false}"u8);
            context.Response.Close();
            listener.Stop();
            Assert.True(runUntil(() => ui.MessageInputField.interactable));
        }

        [Fact]
        public void VoiceInputIsSentAndListensAgain()
        {
            var ui = scene(true);
            ClientScene.Handle(ui, "/voice");
            // In voice mode typed input is locked, and text passed to Handle is treated as speech
            // and placed in the field.
            Assert.False(ui.MessageInputField.interactable);
            ClientScene.Handle(ui, "spoken");
            Assert.Equal("spoken", ui.MessageInputField.text);
            Assert.True(runUntil(() => ui.MessageText.text == "You said: spoken" && ui.MessageInputField.text == ""));

            // Still locked, and the next phrase is heard, not typed.
            ClientScene.Handle(ui, "again");
            Assert.False(ui.MessageInputField.interactable);
            Assert.Equal("again", ui.MessageInputField.text);
            Assert.True(runUntil(() => ui.MessageText.text == "You said: again"));
        }

        //=============================================================
        //  接続ボタンと二通目
        //=============================================================
        [Fact]
        public void ConnectStartsAudioAndVideoThenTurnsOff()
        {
            var ui = scene(false);
            // Audio runs a while first, as it does before any click.
            Thread.Sleep(100);
            Assert.True(ui.ConnectButton.interactable);
            ClientScene.Handle(ui, "/connect");
            // Both streams are running right after /connect, but the button state only changes
            // after a frame is stepped.
            Assert.True(ui.RawAudioComponent.IsRunning);
            Assert.True(ui.RawVideo.IsRunning);
            Player.Frame();
            Assert.False(ui.ConnectButton.interactable);
        }

        [Fact]
        public void SecondMessageStaysLockedUntilItsReplyIsWhole()
        {
            var ui = scene(true);
            Assert.True(talk("one"));
            ClientScene.Handle(ui, "two");
            Assert.True(runUntil(() =>
            {
                // Checked on every poll: until the second reply is whole, the input must stay
                // locked.
                Assert.True(ui.MessageText.text == "You said: two" || ui.MessageInputField.interactable == false);
                return ui.MessageText.text == "You said: two";
            }));
        }
    }
}
