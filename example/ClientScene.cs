// The start of the client: builds the scene that the Unity editor would hold, runs the player,
// and takes each line of standard input as one thing the user does.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using TMPro;
using UnityCommandLineParser;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Windows.Speech;

namespace MascotGirlClient
{
    public static class ClientScene
    {
        //=============================================================
        //  シーン
        //=============================================================
        /// <summary>
        /// シーンを組み立て、ClientControlUI を返す
        /// </summary>
        public static ClientControlUI Build()
        {
            // ControlParent carries every main control, so hiding it hides them all at once and
            // click reports each of them as hidden.
            var control_parent = new GameObject("ControlParent");
            var setting_parent = new GameObject("SettingParent");
            // SettingParent starts hidden, so /url and /close only print that it is hidden until
            // something activates it.
            setting_parent.SetActive(false);

            var ui = new GameObject("ClientControlUI").AddComponent<ClientControlUI>();
            ui.ControlParent = control_parent;
            // Several components share one GameObject here, so a GetComponent<Button>() on
            // ControlParent would return ConnectButton, the first Button added.
            ui.ConnectButton = control_parent.AddComponent<Button>();
            ui.MessageInputField = control_parent.AddComponent<TMP_InputField>();
            ui.SendMessageButton = control_parent.AddComponent<Button>();
            ui.VoiceInputButton = control_parent.AddComponent<Button>();
            ui.MessageText = control_parent.AddComponent<TMP_Text>();
            ui.SettingOpenButton = control_parent.AddComponent<Button>();
            ui.SettingParent = setting_parent;
            ui.HttpUrlInputField = setting_parent.AddComponent<TMP_InputField>();

            ui.RawAudioComponent = new GameObject("RawAudio").AddComponent<RawAudio>();
            ui.RawVideo = new GameObject("RawVideoViewer").AddComponent<RawVideoViewer>();
            ui.RawVideo.TargetRenderer = ui.RawVideo.gameObject.AddComponent<Renderer>();
            return ui;
        }

        //=============================================================
        //  ユーザー操作
        //=============================================================
        /// <summary>
        /// 入力一行を処理する; /quit か入力の終わりなら false
        /// </summary>
        public static bool Handle(ClientControlUI ui, string line)
        {
            // A null line is what the reader thread in Main queues when standard input ends, so
            // the end of input quits just as /quit does.
            if (line == null || line == "/quit") return false;

            string[] words = line.Split(' ', 2);
            switch (words[0])
            {
                case "/connect":
                    click(ui.ConnectButton, "ConnectButton", ui.OnClickConnectButton);
                    break;
                case "/voice":
                    click(ui.VoiceInputButton, "VoiceInputButton", ui.OnClickVoiceInputButton);
                    break;
                case "/settings":
                    if (click(ui.SettingOpenButton, "SettingOpenButton", ui.OnClickSettingOpenButton))
                    {
                        Console.WriteLine("HttpUrlInputField: " + ui.HttpUrlInputField.text);
                    }
                    break;
                case "/url":
                    // With no click action, this only checks that the field is shown and
                    // interactable before it is written.
                    if (click(ui.HttpUrlInputField, "HttpUrlInputField", null))
                    {
                        // A bare /url sets the address to an empty string.
                        string url = words.Length > 1 ? words[1] : "";
                        // The text is set before OnChangedHttpUrl, so the field already holds url
                        // when the handler runs.
                        ui.HttpUrlInputField.text = url;
                        ui.OnChangedHttpUrl(url);
                    }
                    break;
                case "/close":
                    // Only an active SettingParent takes the click; otherwise the hidden notice is
                    // printed.
                    if (shown(ui.SettingParent, "SettingParent")) ui.OnClickSettingPanel();
                    break;
                case "/back":
                    // /back goes to the handler with no visibility or interactable check.
                    ui.OnClickBackPanel();
                    break;
                // Any other line, including an unknown word such as /help, is treated as speech or
                // as a chat message.
                default:
                    // Heard while dictation listens, else typed and sent.
                    if (DictationRecognizer.Hear(line) == false &&
                        click(ui.MessageInputField, "MessageInputField", null))
                    {
                        // The text is written before SendMessageButton is checked, so if that
                        // button is hidden or not interactable, the message stays in the field.
                        ui.MessageInputField.text = line;
                        click(ui.SendMessageButton, "SendMessageButton", ui.OnClickSendMessageButton);
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// 見えていて操作できるときだけクリックする
        /// </summary>
        private static bool click(Selectable control, string name, Action onClick)
        {
            // Visibility is checked before interactable, so a hidden control prints only its
            // hidden notice; a null onClick makes this a pure check that still returns true.
            if (shown(control.gameObject, name) == false) return false;
            if (control.interactable == false)
            {
                Console.WriteLine(name + " is not interactable");
                return false;
            }
            onClick?.Invoke();
            return true;
        }

        private static bool shown(GameObject panel, string name)
        {
            if (panel.activeSelf == false) Console.WriteLine(name + " is hidden");
            return panel.activeSelf;
        }

        //=============================================================
        //  起動
        //=============================================================
        /// <summary>
        /// シーンを作り、約 60 フレーム/秒で回す
        /// </summary>
        public static int Main(string[] args)
        {
            // Build runs before CommandLineParser.Run, so static commands picked from the
            // arguments already find the scene objects; the scene's Start methods run only from
            // the first Player.Frame.
            var ui = Build();
            CommandLineParser.Run(args);
            Player.Start();

            var lines = new ConcurrentQueue<string>();
            // Console.ReadLine blocks, so it runs on a background thread that cannot hold the
            // process open, and the frame loop never waits for input.
            new Thread(() =>
            {
                string read_line;
                while ((read_line = Console.ReadLine()) != null) lines.Enqueue(read_line);
                // This final null tells Handle that input has ended.
                lines.Enqueue(null);
            }) { IsBackground = true }.Start();

            string shown_text = ui.MessageText.text;
            var clock = Stopwatch.StartNew();
            for (long frame = 1; ; ++frame)
            {
                // At most one input line is handled per frame, so three pasted lines take three
                // frames, about 50 ms.
                if (lines.TryDequeue(out string line))
                {
                    try
                    {
                        if (Handle(ui, line) == false) break;
                    }
                    catch (Exception e)
                    {
                        UnityEngine.Debug.LogError(e);
                    }
                }
                Player.Frame();
                // MessageText is printed only when it has changed since the last check, so an
                // unchanged message is not repeated.
                if (ui.MessageText.text != shown_text)
                {
                    shown_text = ui.MessageText.text;
                    Console.WriteLine("MessageText: " + shown_text);
                }
                // Each frame's deadline is frame × 1000 / 60 ms from the start, not from the last
                // frame, so delays do not add up: frame 3 is due at 50 ms, and at 47 ms elapsed it
                // sleeps 3 ms. A late frame gets no sleep, and the frames after it catch up.
                int wait = (int)(frame * 1000 / 60 - clock.ElapsedMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
            }
            // Quit destroys the scene, so every component's OnDestroy runs before Main returns.
            Player.Quit();
            return 0;
        }
    }
}
