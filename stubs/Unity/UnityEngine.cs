// Stand-in for the UnityEngine part of the Unity engine: only the members that the client's
// scripts call, plus Player, which plays the engine's frame loop and audio thread.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;

namespace UnityEngine
{
    //=============================================================
    //  オブジェクト
    //=============================================================
    public class Object
    {
        private bool destroyed_ = false;

        /// <summary>
        /// 破棄する; OnDestroy は一度だけ呼ばれる
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, where Unity waits until the frame ends. Also, obj
            // == null is a plain reference test, so a destroyed object is not null here as it is
            // in Unity.
            if (obj == null || obj.destroyed_) return;
            obj.destroyed_ = true;
            obj.onDestroy();
        }

        /// <summary>
        /// シーン内で最初に見つかった T を返す
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            // Inactive GameObjects are searched too, unlike Unity's FindObjectOfType, which skips
            // them by default.
            foreach (var game_object in GameObject.Scene())
            {
                var found = game_object.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        internal bool IsDestroyed { get { return destroyed_; } }

        internal virtual void onDestroy()
        {
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        // Start() が呼ばれていれば true
        internal bool started_ = false;

        /// <summary>
        /// 同じ GameObject のコンポーネントを取得
        /// </summary>
        public T GetComponent<T>() where T : Object
        {
            return gameObject.GetComponent<T>();
        }

        internal override void onDestroy()
        {
            Player.Call(this, "OnDestroy");
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// コルーチンを開始し、最初の yield まで進める
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            Player.StartCoroutine(this, routine);
        }
    }

    public class GameObject : Object
    {
        private static readonly List<GameObject> scene_ = new List<GameObject>();
        // Replaced, never changed, so the audio thread can read it safely.
        internal Component[] components_ = new Component[0];

        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// The name is dropped in this stub; Unity keeps it as the object's name.
        /// </summary>
        public GameObject(string name)
        {
            lock (scene_)
            {
                scene_.Add(this);
            }
        }

        /// <summary>
        /// シーン内の GameObject の写し
        /// </summary>
        internal static GameObject[] Scene()
        {
            lock (scene_)
            {
                return scene_.ToArray();
            }
        }

        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the components.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // Awake is never called in this stub; Unity calls it on the new component inside
            // AddComponent.
            var component = new T();
            component.gameObject = this;
            components_ = [.. components_, component];
            return component;
        }

        public T GetComponent<T>() where T : Object
        {
            foreach (var component in components_)
            {
                if (component is T found) return found;
            }
            return null;
        }

        internal override void onDestroy()
        {
            foreach (var component in components_)
            {
                Destroy(component);
            }
            lock (scene_)
            {
                scene_.Remove(this);
            }
        }
    }

    //=============================================================
    //  描画
    //=============================================================
    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public class Texture : Object
    {
        internal byte[] data_;

        /// <summary>
        /// 画素のバイト列 (RenderTexture では Blit で写されたもの)
        /// </summary>
        public byte[] GetRawTextureData()
        {
            return data_;
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
        }

        public void LoadRawTextureData(byte[] data)
        {
            // The array is kept by reference here; Unity copies the bytes into the texture.
            data_ = data;
        }

        public void Apply()
        {
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Both textures share one array here, where Unity copies the pixels on the GPU.
            dest.data_ = source.data_;
        }
    }

    public class Material
    {
        public Texture mainTexture;
    }

    public class Renderer : Component
    {
        public Material material = new Material();
    }

    //=============================================================
    //  ユーティリティ
    //=============================================================
    public static class PlayerPrefs
    {
        private const string FILE_NAME = "PlayerPrefs.json";
        private static Dictionary<string, string> values_;

        /// <summary>
        /// 初回はファイルから読む
        /// </summary>
        private static Dictionary<string, string> values()
        {
            if (values_ == null)
            {
                values_ = File.Exists(FILE_NAME)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FILE_NAME))
                    : new Dictionary<string, string>();
            }
            return values_;
        }

        public static string GetString(string key, string defaultValue)
        {
            return values().TryGetValue(key, out var value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            values()[key] = value;
        }

        public static void Save()
        {
            // Preferences go to a JSON file in the working directory, and only on Save; Unity
            // stores them elsewhere and also saves them on quit.
            File.WriteAllText(FILE_NAME, JsonSerializer.Serialize(values()));
        }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options_ = new JsonSerializerOptions { IncludeFields = true };

        public static string ToJson(object obj)
        {
            // With IncludeFields, public properties are written too, which Unity's JsonUtility
            // leaves out.
            return JsonSerializer.Serialize(obj, obj.GetType(), options_);
        }

        public static T FromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, options_);
        }
    }

    public static class Debug
    {
        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class Time
    {
        // 起動からの秒数 (フレーム中は一定)
        public static float time { get; internal set; }
    }

    public static class Mathf
    {
        public static float Abs(float f)
        {
            return Math.Abs(f);
        }
    }

    public class AsyncOperation
    {
        private volatile bool isDone_ = false;

        public bool isDone { get { return isDone_; } internal set { isDone_ = value; } }
    }

    //=============================================================
    //  プレイヤー (エンジンの役)
    //=============================================================
    /// <summary>
    /// Plays the engine: runs frames on the caller's thread and audio on a thread of its own.
    /// </summary>
    public static class Player
    {
        private const int SAMPLE_RATE = 48000;
        private const int AUDIO_FRAMES = 1024;

        private class Routine
        {
            public MonoBehaviour Owner;
            public IEnumerator Body;
            public int Frame;
            public AsyncOperation Operation;
        }

        private static readonly Stopwatch clock_ = new Stopwatch();
        private static readonly List<Routine> routines_ = new List<Routine>();
        private static int frame_ = 0;

        /// <summary>
        /// プレイヤーを開始 (二度目からは何もしない)
        /// </summary>
        public static void Start()
        {
            if (clock_.IsRunning) return;
            clock_.Start();
            ExceptionHandling.SetUnhandledExceptionHandler(e =>
            {
                Debug.LogError(e);
                return true;
            });
            new Thread(audioThread) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 1フレーム: Start, Update, それからコルーチン
        /// </summary>
        public static void Frame()
        {
            frame_++;
            Time.time = (float)clock_.Elapsed.TotalSeconds;
            foreach (var game_object in GameObject.Scene())
            {
                if (game_object.activeSelf == false) continue;
                foreach (var component in game_object.components_)
                {
                    if (component.started_ == false)
                    {
                        component.started_ = true;
                        Call(component, "Start");
                    }
                    Call(component, "Update");
                }
            }
            // Coroutines keep running here while their GameObject is inactive; Unity stops them
            // when the object is deactivated.
            foreach (var routine in routines_.ToArray())
            {
                if (routine.Frame < frame_ && (routine.Operation == null || routine.Operation.isDone))
                {
                    step(routine);
                }
            }
        }

        /// <summary>
        /// シーンを破棄し、音声認識を止める
        /// </summary>
        public static void Quit()
        {
            // OnApplicationQuit is never called in this stub, whereas Unity calls it before
            // destroying the scene.
            foreach (var game_object in GameObject.Scene())
            {
                Object.Destroy(game_object);
            }
            routines_.Clear();
            Windows.Speech.DictationRecognizer.StopAll();
        }

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator body)
        {
            var routine = new Routine { Owner = owner, Body = body };
            routines_.Add(routine);
            step(routine);
        }

        /// <summary>
        /// コルーチンを次の yield まで進める
        /// </summary>
        private static void step(Routine routine)
        {
            bool going = false;
            try
            {
                going = routine.Owner.IsDestroyed == false && routine.Body.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
            if (going == false)
            {
                routines_.Remove(routine);
                return;
            }
            routine.Frame = frame_;
            routine.Operation = routine.Body.Current as AsyncOperation;
        }

        /// <summary>
        /// スクリプトのメソッドがあれば呼ぶ; 例外はログに出す
        /// </summary>
        internal static void Call(object target, string name, params object[] args)
        {
            var method = target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                method?.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        /// <summary>
        /// 音声スレッド: 48kHz ステレオを 1024 フレームずつフィルタに通す
        /// </summary>
        private static void audioThread()
        {
            var data = new float[AUDIO_FRAMES * 2];
            for (long block = 1; ; ++block)
            {
                double wait = (double)block * AUDIO_FRAMES / SAMPLE_RATE - clock_.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                foreach (var game_object in GameObject.Scene())
                {
                    Array.Clear(data);
                    foreach (var component in game_object.components_)
                    {
                        // Components join once started, so their fields are set first.
                        if (component.started_) Call(component, "OnAudioFilterRead", data, 2);
                    }
                }
            }
        }
    }
}
