using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using MascotGirlClient;
using UnityCommandLineParser;
using UnityEngine;
using Xunit;

// The pipe names and the server's port are fixed, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MascotGirlClient.Tests
{
    public class ClientTests : IDisposable
    {
        private ClientControlUI ui_;

        /// <summary>
        /// シーンを作り、start_local の有無を決める
        /// </summary>
        private ClientControlUI scene(bool withServer, bool startLocal)
        {
            typeof(ClientControlUI).GetField("startLocal_", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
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
            return runUntil(() => ui_.MessageText.text == "You said: " + message && ui_.MessageInputField.interactable);
        }

        public void Dispose()
        {
            Player.Quit();
        }

        //=============================================================
        //  設定
        //=============================================================
        [Fact]
        public void SettingsPanelOpensClosesAndSavesTheUrl()
        {
            var ui = scene(false, false);
            Assert.False(ui.SettingParent.activeSelf);
            ClientScene.Handle(ui, "/settings");
            Assert.True(ui.SettingParent.activeSelf);
            ClientScene.Handle(ui, "/url http://localhost:55007/");
            Assert.Equal("http://localhost:55007/", ui.HttpUrl);
            Assert.Contains("http://localhost:55007/", File.ReadAllText("PlayerPrefs.json"));
            ClientScene.Handle(ui, "/close");
            Assert.False(ui.SettingParent.activeSelf);

            Player.Quit();
            ui = scene(false, false);
            Assert.Equal("http://localhost:55007/", ui.HttpUrlInputField.text);
        }

        [Fact]
        public void BackPanelHidesAndShowsTheControls()
        {
            var ui = scene(false, false);
            ClientScene.Handle(ui, "/back");
            Assert.False(ui.ControlParent.activeSelf);
            ClientScene.Handle(ui, "/settings");
            Assert.False(ui.SettingParent.activeSelf);
            ClientScene.Handle(ui, "/back");
            Assert.True(ui.ControlParent.activeSelf);
        }
    }
}
