/*
 * Runs PlayEngine end to end with flag files and checks which voice it picks and which settings
 * reach the controller, read from the controller's console line; the recording test measures the
 * played WAV instead.
 */
using Xunit;
using static PlayEngine.Tests.PlayEngineRun;

namespace PlayEngine.Tests
{
    //エンジンの検索と、エンジンごとの設定
    public class EngineTests
    {
        [Fact]
        public void UnknownVoiceIsReportedAnd64VoiceIsFoundWithoutSuffix()
        {
            // No voice of this name exists under VOICEVOX, so PlayEngine lists the voices it
            // knows, ends the utterance and deletes the flag file.
            var unknown = Flag("VOICEVOX", "いない声", "届きません。");
            using (var run = new PlayEngineRun(unknown))
            {
                run.Expect("いない声を初期化できません。");
                run.Expect("・さとうささら64/CeVIO64");
                run.Expect("1発話処理を終了。");
                Assert.False(File.Exists(unknown));
                // The name without its 64 suffix still reaches さとうささら64 under CeVIO64.
                HandOver(Flag("CeVIO64", "さとうささら", "六十四です。"));
                run.Expect("[Speech代替] CeVIO64/さとうささら64：「六十四です。」");
            }
        }

        [Fact]
        public void CeVIOFamilySetsPitchQualityAndVoiceParamAlsoWithNoSettings()
        {
            var settings = new (string, object)[] { ("Volume", "0.5"), ("Speed", "1.5"), ("Pitch", "0.5"), ("Accent", "0.7"), ("Quality", "0.8"),
                ("VoiceParam", new Dictionary<string, object> { ["Name"] = "さとうささら", ["元気"] = 60, ["普通"] = 40 }) };
            // With NoSettings true, volume, speed and range stay at 1, yet pitch 0.5 still logs as
            // 1.5, quality 0.8 as 1.3, and the VoiceParam entries other than Name are passed.
            using (var run = new PlayEngineRun(Flag("CeVIO", "さとうささら", "設定なし。", settings.Append(("NoSettings", true)).ToArray())))
            {
                Assert.EndsWith("：「設定なし。」 音量=1 話速=1 高さ=1.5 抑揚=1 声質=1.3 元気=60 普通=40", run.Expect("[Speech代替] CeVIO/"));
                HandOver(Flag("CeVIO-AI", "美緒", "設定あり。", settings));
                Assert.EndsWith("：「設定あり。」 音量=0.5 話速=1.5 高さ=1.5 抑揚=0.7 声質=1.3 元気=60 普通=40", run.Expect("[Speech代替] CeVIO-AI/"));
                HandOver(Flag("CeVIO64", "さとうささら64", "六十四。", settings));
                Assert.EndsWith("：「六十四。」 音量=0.5 話速=1.5 高さ=1.5 抑揚=0.7 声質=1.3 元気=60 普通=40", run.Expect("[Speech代替] CeVIO64/"));
            }
        }

        //再生した WAV は音声デバイスが閉じる PlayEngine の終了時に書き終わるので、一発話ずつ起動して測る
        static double PlayedSecondsOf(string engine1, string engine2, string prePhoneme, string postPhoneme)
        {
            using (var run = new PlayEngineRun(Flag(engine1, engine2, "ずんだもんなのだ。", ("prePhoneme", prePhoneme), ("postPhoneme", postPhoneme))))
            {
                run.Expect("[Speech代替] " + engine1 + "/");
                run.Expect("1発話処理を終了。");
                HandOver("quit");
                run.ExitCode();
            }
            return PlayedSeconds();
        }

        [Fact]
        public void VOICEVOXAndCOEIROINKRecordTheSilenceAsked()
        {
            var plain = PlayedSecondsOf("VOICEVOX", "ずんだもん", "0", "0");
            // The extra silence is prePhoneme plus postPhoneme: 0.25 + 0.5 = 0.75 s over the plain
            // take, allowed a tenth either way; the next line expects 0.5 + 1.0 = 1.5 s.
            Assert.InRange(PlayedSecondsOf("COEIROINK", "つくよみちゃん", "0.25", "0.5") - plain, 0.65, 0.85);
            Assert.InRange(PlayedSecondsOf("VOICEVOX", "ずんだもん", "0.5", "1.0") - plain, 1.4, 1.6);
        }

        [Fact]
        public void CoeFontGetsItsPausesFontAndDecodedSecretKey()
        {
            // Deleting the last WAV keeps an earlier test's file from passing the length check.
            File.Delete(Played);
            var voiceParam = new Dictionary<string, object> { ["Kuten"] = 0.5, ["Toten"] = 0.25, ["SA"] = "access-key",
                ["SK"] = "032013010029023029067056013016", ["Voice"] = "font-0001" };
            using (var run = new PlayEngineRun(Flag("CoeFont", "アリアル", "はい、どうぞ。", ("VoiceParam", voiceParam))))
            {
                // The logged secret key is not the SK text from the flag, so PlayEngine converts
                // it before passing it on.
                Assert.EndsWith(" 句点=0.5 読点=0.25 フォント=font-0001 アクセスキー=access-key シークレットキー=secret-key", run.Expect("[Speech代替] CoeFont/アリアル"));
                run.Expect("1発話処理を終了。");
                Assert.True(PlayedSeconds() > 0);
            }
        }
    }
}
