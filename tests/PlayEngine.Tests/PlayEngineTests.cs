/*
 * Checks PlayEngine's lifecycle end to end: speaking a flag file, recording a WAV, forwarding a
 * second start's flag to the running instance, quitting, and ending by itself once no host process
 * remains. Each assertion waits for PlayEngine's own console lines in order.
 */
using Xunit;
using static PlayEngine.Tests.PlayEngineRun;

namespace PlayEngine.Tests
{
    public class PlayEngineTests
    {
        [Fact]
        public void SpeaksCeVIOAIFlagFile()
        {
            var flag = Flag("CeVIO-AI", "美緒", "こんにちは、ゆかりねっとです。");
            using (var run = new PlayEngineRun(flag))
            {
                run.Expect("[Speech代替] CeVIO-AI/美緒：「こんにちは、ゆかりねっとです。」");
                run.Expect("発話の終了を検知。");
                run.Expect("1発話処理を終了。");
                // PlayEngine deletes a flag file once it has handled it.
                Assert.False(File.Exists(flag));
            }
        }

        [Fact]
        public void RecordsAndPlaysVOICEVOXFlagFile()
        {
            File.Delete(Played);
            var flag = Flag("VOICEVOX", "ずんだもん", "ずんだもんなのだ。", ("prePhoneme", "0.1"), ("postPhoneme", "0.1"));
            using (var run = new PlayEngineRun(flag))
            {
                run.Expect("[Speech代替] VOICEVOX/ずんだもん：「ずんだもんなのだ。」");
                run.Expect("1発話処理を終了。");
                Assert.True(PlayedSeconds() > 0);
                Assert.False(File.Exists(flag));
            }
        }

        [Fact]
        public void SecondStartHandsItsFlagFileToTheRunningOne()
        {
            var flag = Flag("CeVIO-AI", "美緒", "二つ目の指示です。");
            using (var run = new PlayEngineRun(Flag("VOICEVOX", "ずんだもん", "一つ目の指示です。")))
            {
                run.Expect("1発話処理を終了。");
                using (var second = new PlayEngineRun(flag))
                {
                    second.Expect("指示を転送完了。");
                    Assert.Equal(0, second.ExitCode());
                }
                // The IPC thread prints this line, so it can come before or after lines already
                // read.
                run.ExpectAnywhere("発話待ちに登録：" + flag);
                run.Expect("エンジンの切り替えを行います 美緒/CeVIO-AI");
                // Switching to another engine releases the previous controller before the new
                // voice speaks.
                run.Expect("[Speech代替] VOICEVOX/ずんだもん：開放");
                run.Expect("[Speech代替] CeVIO-AI/美緒：「二つ目の指示です。」");
                run.Expect("1発話処理を終了。");
                Assert.False(File.Exists(flag));
            }
        }

        [Fact]
        public void QuitStopsTheRunningOneAndAFirstStart()
        {
            using (var run = new PlayEngineRun(Flag("CeVIO-AI", "美緒", "終わります。")))
            {
                run.Expect("1発話処理を終了。");
                HandOver("quit");
                run.Expect("終了コマンドを受信しました。");
                run.Expect("[Speech代替] CeVIO-AI/美緒：開放");
                run.Expect("エンジンの開放を実施");
                Assert.Equal(0, run.ExitCode());
            }
            // Started with quit and no instance running, it becomes the main instance itself and
            // still quits with code 0.
            using (var run = new PlayEngineRun("quit"))
            {
                run.Expect("他に起動している物がないのでメイン起動します。");
                run.Expect("終了コマンドを受信しました。");
                run.Expect("エンジンの開放を実施");
                Assert.Equal(0, run.ExitCode());
            }
        }

        [Fact]
        public void EndsOnceNoHostRuns()
        {
            var yukarinette = StartHost("Yukarinette");
            using (var run = new PlayEngineRun(""))
            {
                run.Expect("1発話処理を終了。");
                // It keeps running for 6 seconds while Yukarinette runs, and killing Yukarinette
                // alone while YNC_Neo runs does not stop it either.
                Assert.True(run.Running(6));
                var neo = StartHost("YNC_Neo");
                yukarinette.Kill();
                Assert.True(run.Running(6));
                neo.Kill();
                // It exits, with code 1, only after both hosts have ended.
                run.Expect("ゆかりねっとと、NEOが終了しました。タスクも終了します", 10);
                Assert.Equal(1, run.ExitCode(5));
            }
        }
    }
}
