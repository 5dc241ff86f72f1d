/*
 * Starts PlayEngine through the bash scripts under stubs and collects every stdout and stderr line
 * into one shared list. Output handlers append to the list under its lock and pulse it, while
 * Expect sleeps on the same monitor until a matching line arrives or the deadline passes. Expect
 * keeps a cursor, so successive calls must match lines in order, but ExpectAnywhere ignores that
 * cursor. Static helpers write flag files, hand arguments to a running instance and measure the
 * played WAV.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

//PlayEngine のプロセス名と IPC ポートはマシンに一つなので、テストは一つずつ動かす
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlayEngine.Tests
{
    //README の起動コマンド（stubs/PlayEngine.sh）で PlayEngine を起動し、コンソールを一行ずつ読む
    sealed class PlayEngineRun : IDisposable
    {
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);
        /// <summary>
        /// The script receives this path through PLAYENGINE_PLAYED, and PlayedSeconds reads the
        /// same file.
        /// </summary>
        public static readonly string Played = Path.Combine(Path.GetTempPath(), "PlayEngine-test-played.wav");

        readonly Process process;
        readonly List<string> lines = new List<string>();
        int next;

        public PlayEngineRun(string arg)
        {
            var info = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(Root, "stubs", "PlayEngine.sh"));
            info.ArgumentList.Add(arg);
            info.Environment["PLAYENGINE_PLAYED"] = Played;
            process = new Process { StartInfo = info };
            process.OutputDataReceived += (sender, e) => Add(e.Data);
            process.ErrorDataReceived += (sender, e) => Add(e.Data);
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        static string FindRoot(string dir)
        {
            // Walks up one directory at a time from the test binaries until it finds
            // stubs/PlayEngine.sh.
            return File.Exists(Path.Combine(dir, "stubs", "PlayEngine.sh")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);
        }

        void Add(string? line)
        {
            // A null line marks the end of that stream, so nothing is stored.
            if (line == null) return;
            lock (lines)
            {
                lines.Add(line);
                Monitor.PulseAll(lines);
            }
        }

        //前に読んだ行より後で、fragment を含む行を待って返す
        public string Expect(string fragment, int seconds = 30)
        {
            lock (lines)
            {
                // Wait takes the lock again, which the monitor allows on the same thread. The
                // cursor then moves past the match, so the next Expect cannot match the same line.
                next = Wait(fragment, next, seconds) + 1;
                return lines[next - 1];
            }
        }

        //IPC の受信スレッドが書く行は発話スレッドの行と前後するので、読んだ位置によらず待つ
        public void ExpectAnywhere(string fragment)
        {
            Wait(fragment, 0, 30);
        }

        int Wait(string fragment, int from, int seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            lock (lines)
            {
                while (true)
                {
                    for (; from < lines.Count; from++)
                    {
                        if (lines[from].Contains(fragment)) return from;
                    }
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) Assert.Fail("「" + fragment + "」が出ません:\n" + string.Join("\n", lines));
                    // Releases the lock until Add pulses or the time left runs out. The loop then
                    // scans only the new lines, because from keeps its value across wakeups.
                    Monitor.Wait(lines, left);
                }
            }
        }

        public int ExitCode(int seconds = 30)
        {
            Assert.True(process.WaitForExit(seconds * 1000), "PlayEngine が終了しません:\n" + string.Join("\n", lines));
            // The parameterless WaitForExit also waits for the redirected output handlers to
            // finish, so lines printed just before exit are already in the list.
            process.WaitForExit();
            return process.ExitCode;
        }

        public bool Running(int seconds)
        {
            return !process.WaitForExit(seconds * 1000);
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                // Stops the instance the same way the tests do, through a second start with quit.
                HandOver("quit");
                if (!process.WaitForExit(10000))
                {
                    process.Kill(true);
                    //次のテストが前の PlayEngine を見つけないよう、消えるまで待つ
                    WaitUntil(() => Process.GetProcessesByName("PlayEngine").Length == 0);
                }
            }
            process.WaitForExit();
        }

        //二つ目の起動で、動いている PlayEngine に引数を渡す
        public static void HandOver(string arg)
        {
            using (var second = new PlayEngineRun(arg)) second.ExitCode();
        }

        //代替ホスト（stubs/Yukarinette.sh）を起動し、その名前のプロセスが見えるまで待つ
        public static Process StartHost(string name)
        {
            var host = Process.Start("bash", new[] { Path.Combine(Root, "stubs", "Yukarinette.sh"), name });
            WaitUntil(() => Process.GetProcessesByName(name).Length > 0);
            return host;
        }

        static void WaitUntil(Func<bool> done)
        {
            // Polls every 100 ms for up to 10 seconds and returns without failing on timeout.
            for (var end = DateTime.UtcNow.AddSeconds(10); !done() && DateTime.UtcNow < end;)
            {
                Thread.Sleep(100);
            }
        }

        //フラグファイルを書いてパスを返す
        public static string Flag(string engine1, string engine2, string text, params (string Key, object Value)[] more)
        {
            var flag = new Dictionary<string, object>
            {
                ["Text"] = text, ["NoSettings"] = false, ["Speed"] = "1.0", ["Pitch"] = "1.0", ["Accent"] = "1.0", ["Volume"] = "1.0",
                ["Engine1"] = engine1, ["Engine2"] = engine2,
            };
            // Extra pairs overwrite defaults of the same key, so NoSettings or Volume can be
            // replaced.
            foreach (var (key, value) in more) flag[key] = value;
            var path = Path.Combine(Path.GetTempPath(), "flag-" + Guid.NewGuid() + ".json");
            File.WriteAllText(path, JsonSerializer.Serialize(flag));
            return path;
        }

        //再生された WAV の長さ（秒）
        public static double PlayedSeconds()
        {
            var wav = File.ReadAllBytes(Played);
            // Assumes a 44-byte header and reads the byte rate at offset 28, so an 88244-byte file
            // at 44100 bytes per second gives 2 seconds.
            return (wav.Length - 44) / (double)BitConverter.ToInt32(wav, 28);
        }
    }
}
