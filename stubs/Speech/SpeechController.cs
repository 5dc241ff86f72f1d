// 代替品：音声合成コントローラーライブラリ Speech の代わり（PlayEngine が呼ぶメンバーだけ）。
// VOICEVOX・COEIROINK・CoeFont・CeVIO の各エンジン本体は作らず、合成は espeak-ng（ja 声、SSML）に渡して WAV を作る。
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Security;
using System.Text;

namespace Speech
{
    public class SpeechEngineInfo
    {
        public string EngineName { get; set; }
        public string LibraryName { get; set; }
    }

    public interface ISpeechController : IDisposable
    {
        event EventHandler Finished;
        void Activate();
        void Play(string text);
        void SetVolume(float value);
        void SetSpeed(float value);
        void SetPitch(float value);
        void SetPitchRange(float value);
    }

    public class SpeechController : ISpeechController
    {
        //この代替品にインストールされている声（固定）
        static readonly SpeechEngineInfo[] Voices =
        {
            new SpeechEngineInfo { EngineName = "VOICEVOX", LibraryName = "ずんだもん" },
            new SpeechEngineInfo { EngineName = "COEIROINK", LibraryName = "つくよみちゃん" },
            new SpeechEngineInfo { EngineName = "CoeFont", LibraryName = "アリアル" },
            new SpeechEngineInfo { EngineName = "CeVIO-AI", LibraryName = "美緒" },
            new SpeechEngineInfo { EngineName = "CeVIO", LibraryName = "さとうささら" },
            new SpeechEngineInfo { EngineName = "CeVIO64", LibraryName = "さとうささら64" },
        };

        static readonly Dictionary<string, Func<SpeechController>> Engines = new Dictionary<string, Func<SpeechController>>
        {
            { "VOICEVOX", () => new VOICEVOXController() },
            { "COEIROINK", () => new COEIROINKController() },
            { "CoeFont", () => new CoeFontController() },
            { "CeVIO-AI", () => new CeVIOAIController() },
            { "CeVIO", () => new CeVIOController() },
            { "CeVIO64", () => new CeVIO64Controller() },
        };

        public static SpeechEngineInfo[] GetAllSpeechEngine()
        {
            return Voices;
        }

        public static ISpeechController GetInstance(string engineName, string libraryName)
        {
            var info = Voices.FirstOrDefault(v => v.EngineName == engineName && v.LibraryName == libraryName);
            if (info == null) return null;
            var controller = Engines[engineName]();
            controller.info = info;
            return controller;
        }

        public event EventHandler Finished;

        SpeechEngineInfo info;
        //発話ごとの表示の頭：代替品の印とエンジン/声
        string Voice => "[Speech代替] " + info.EngineName + "/" + info.LibraryName;
        readonly string wavFile = Path.GetTempFileName();
        float volume = 1f;
        float speed = 1f;
        float pitch = 1f;
        float pitchRange = 1f;
        //前後の無音と、句点・読点の後の間（秒）
        protected float PrePhoneme, PostPhoneme, Kuten, Toten;

        //エンジン本体の起動は不要（espeak-ng は発話ごとに起動する）
        public void Activate() { }

        public void SetVolume(float value) { volume = value; }
        public void SetSpeed(float value) { speed = value; }
        public void SetPitch(float value) { pitch = value; }
        public void SetPitchRange(float value) { pitchRange = value; }

        public void Play(string text)
        {
            using (var player = new SoundPlayer(Synthesize(text)))
            {
                player.PlaySync();
            }
            Finished?.Invoke(this, EventArgs.Empty);
        }

        //エンジン独自の設定（発話ごとの表示用）
        protected virtual string OwnSettings()
        {
            return "";
        }

        protected static string Invariant(float value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        //espeak-ng は音の前にない break を捨てるので、ゼロ幅スペースの後に置く
        static string Break(float seconds)
        {
            return seconds > 0 ? "&#x200B;<break time=\"" + (int)(seconds * 1000) + "ms\"/>" : "";
        }

        //espeak-ng で WAV ファイルに合成し、そのパスを返す
        protected string Synthesize(string text)
        {
            Console.WriteLine(Voice + "：「" + text + "」 音量=" + Invariant(volume)
                + " 話速=" + Invariant(speed) + " 高さ=" + Invariant(pitch) + " 抑揚=" + Invariant(pitchRange) + OwnSettings());
            var ssml = "<speak>" + Break(PrePhoneme) + "<prosody range=\"" + ((int)((pitchRange - 1) * 100)).ToString("+0;-0") + "%\">"
                + SecurityElement.Escape(text).Replace("。", "。" + Break(Kuten)).Replace("、", "、" + Break(Toten))
                + "</prosody>" + Break(PostPhoneme) + "</speak>";
            var args = string.Format("-v ja -m --stdin -a {0} -s {1} -p {2} -w \"{3}\"",
                (int)(volume * 100), (int)(speed * 175), Math.Min(99, (int)(pitch * 50)), wavFile);
            using (var espeak = Process.Start(new ProcessStartInfo("espeak-ng", args) { UseShellExecute = false, RedirectStandardInput = true }))
            {
                var bytes = Encoding.UTF8.GetBytes(ssml);
                espeak.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                espeak.StandardInput.Close();
                espeak.WaitForExit();
            }
            return wavFile;
        }

        public void Dispose()
        {
            Console.WriteLine(Voice + "：開放");
            File.Delete(wavFile);
        }
    }

    public class VOICEVOXController : SpeechController
    {
        public void SetPrePhoneme(float value) { PrePhoneme = value; }
        public void SetPostPhoneme(float value) { PostPhoneme = value; }

        public string Record(string text)
        {
            return Synthesize(text);
        }

        protected override string OwnSettings()
        {
            return " 前無音=" + Invariant(PrePhoneme) + " 後無音=" + Invariant(PostPhoneme);
        }
    }

    //COEIROINK は VOICEVOX と同じ API で呼ぶ
    public class COEIROINKController : VOICEVOXController
    {
    }

    public class CoeFontController : SpeechController
    {
        string accessKey = "";
        string secretKey = "";
        string fontID = "";

        public void SetKuten(float value) { Kuten = value; }
        public void SetToten(float value) { Toten = value; }
        public void SetAccessKey(string value) { accessKey = value; }
        public void SetAccessSecretKey(string value) { secretKey = value; }
        public void SetfontID(string value) { fontID = value; }

        public string Record(string text)
        {
            return Synthesize(text);
        }

        protected override string OwnSettings()
        {
            return " 句点=" + Invariant(Kuten) + " 読点=" + Invariant(Toten) + " フォント=" + fontID + " アクセスキー=" + accessKey + " シークレットキー=" + secretKey;
        }
    }

    public class CeVIOController : SpeechController
    {
        float quality = 1f;
        readonly Dictionary<string, uint> voiceParams = new Dictionary<string, uint>();

        public void SetVoiceQuality(float value) { quality = value; }
        public void SetVoiceParam(string name, uint value) { voiceParams[name] = value; }

        protected override string OwnSettings()
        {
            return " 声質=" + Invariant(quality) + string.Concat(voiceParams.Select(p => " " + p.Key + "=" + p.Value));
        }
    }

    public class CeVIOAIController : CeVIOController
    {
    }

    public class CeVIO64Controller : CeVIOController
    {
    }
}
