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
                Assert.True(PlayedSeconds() > 0.5);
                Assert.False(File.Exists(flag));
            }
        }
    }
}
