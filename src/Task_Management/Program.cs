using NAudio.Wave;
using Newtonsoft.Json;
using Speech;
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Text;
using System.Threading;
using System.Timers;

namespace PlayEngine
{

    /*
        引数： フラグファイルパス

        フラグファイルは以下の形式
        {
            "Text":"発話させる文章",
            "NoSettings":true,
            "Speed":"1.0",
            "Pitch":"1.0",
            "Accent":"1.0",
            "Volume":"1.0",
            "Engine1":"CeVIO-AI",
            "Engine2":"美緒"
        }
    */

    class Program
    {
        /// <summary>
        /// Guards FileList, because the IPC receive handler enqueues on a remoting thread while the
        /// main loop dequeues.
        /// </summary>
        static object FileLock = new object();
        /// <summary>
        /// Pending instruction-file paths or commands, in arrival order; an empty string is treated
        /// as "nothing to do".
        /// </summary>
        static Queue<string> FileList = new Queue<string>();
        /// <summary>
        /// Set by the literal "quit" command or by the process-watch timer; the main loop checks it
        /// before each iteration.
        /// </summary>
        static bool stopThread = false;
        static void Main(string[] args)
        {
            Console.WriteLine("=========================================================");
            Console.WriteLine("VoicePlugin with Yukarinette  // Background Task Manager");
            Console.WriteLine("=========================================================");
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            Console.WriteLine(string.Format("Version : {0}", version));

            //ローカル変数宣言
            ISpeechController VoiceEngine = null;
            // Starts signalled and is reset before each utterance. It is set again by the engine's
            // Finished event or on error, so the loop can wait for speech to end.
            ManualResetEventSlim voiceWaitFlag = new ManualResetEventSlim(initialState: true);
            // Starts unsignalled; the IPC handler sets it whenever it queues a path, waking the
            // loop when the queue was empty.
            ManualResetEventSlim voiceThreadFlag = new ManualResetEventSlim(initialState: false);

            // With no argument an empty string is queued; it fails File.Exists later and is
            // skipped.
            string param = (args.Length == 0) ? "" : args[0];

            //以下、二重起動しているかを確認して制御する。
            try
            {
                // The count includes this process, so more than one means another instance is
                // already running and this one only acts as a client.
                if (System.Diagnostics.Process.GetProcessesByName("PlayEngine").Length > 1)
                {
                    Console.WriteLine("既に起動しているPlayEngineを見つけました。連係に切り替えます");
                    try
                    {
                        Console.WriteLine("通信を準備します…");
                        // The second argument asks for a secured channel everywhere except on Unix
                        // platforms.
                        ChannelServices.RegisterChannel(new IpcClientChannel(), Environment.OSVersion.Platform != PlatformID.Unix);
                        // Gets a proxy for the MessageBlock the first instance marshalled under
                        // the name "Queue" on the "PlayEngine" IPC port.
                        MessageBlock messageReceiver = (MessageBlock)Activator.GetObject(
                            typeof(MessageBlock),
                            "ipc://PlayEngine/Queue");
                        // Runs in the first instance and enqueues this argument there; if that
                        // instance is gone, the call throws and the error is only logged.
                        messageReceiver.receiveData(param);
                        Console.WriteLine("指示を転送完了。");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("[ERROR] 実行失敗：" + e.Message);
                    }
                    // The client instance always exits here, whether or not forwarding succeeded.
                    return;
                }
            }
            catch (Exception e)
            {
                // If the process lookup itself fails, control falls through and this process
                // starts as the main instance.
                Console.WriteLine("[ERROR] 実行失敗：" + e.Message);
            }

            Console.WriteLine("他に起動している物がないのでメイン起動します。");
            try
            {
                Console.WriteLine("現在認識しているエンジン==============");
                // Lists the engines the Speech library reports, for diagnostics only; any failure
                // here is ignored.
                foreach (var e in SpeechController.GetAllSpeechEngine())
                {
                    Console.WriteLine("・" + e.LibraryName + "/" + e.EngineName);
                }
            } catch
            { }
            try
            {
                //コマンド引数をファイルキューに入れる
                lock(FileLock){ 
                    // The launching argument becomes the first queued item, so the first instance
                    // also handles its own request.
                    FileList.Enqueue(param); 
                }

                // Names from the last successful engine switch; a request with the same pair
                // reuses the engine already created.
                string prevEngine1 = "";
                string prevEngine2 = "";

                System.Timers.Timer processChecker = new System.Timers.Timer();
                // Checks every 5000 ms on a timer thread. When both watched process names have no
                // instances, it exits with code 1, without running the disposal at the end of
                // Main.
                processChecker.Elapsed += (sender, e) => {
                    System.Diagnostics.Process[] yukarinetteProcess = System.Diagnostics.Process.GetProcessesByName("Yukarinette");
                    System.Diagnostics.Process[] yncProcess = System.Diagnostics.Process.GetProcessesByName("YNC_Neo");
                    if (yukarinetteProcess.Length == 0 && yncProcess.Length == 0)
                    {
                        Console.WriteLine("ゆかりねっとと、NEOが終了しました。タスクも終了します");
                        stopThread = true;
                        Environment.Exit(1);
                    }
                };
                processChecker.Interval = 5000;
                processChecker.AutoReset = true;
                processChecker.Enabled = true;

                //多重起動の受信対応
                //ここから
                ChannelServices.RegisterChannel(new IpcServerChannel("PlayEngine"), Environment.OSVersion.Platform != PlatformID.Unix);

                // Receives forwarded paths from later launches. The handler queues the path under
                // the lock and then wakes the loop through voiceThreadFlag.
                MessageBlock messageReceiver = new MessageBlock();
                messageReceiver.onReceive += delegate (string e) { 
                    Console.WriteLine("着信しました。");
                    lock (FileLock)
                    {
                        FileList.Enqueue(e);
                    }
                    voiceThreadFlag.Set();
                    Console.WriteLine("発話待ちに登録：" + e);
                    Console.WriteLine("通信を一旦終了します。");
                };

                // Publishes this instance under "Queue" on the server channel named "PlayEngine",
                // matching the URI the client branch connects to.
                RemotingServices.Marshal(messageReceiver, "Queue", typeof(MessageBlock));
                //ここまで
                while (!stopThread)
                {
                    try
                    {
                        // Blocks only when nothing is queued. A Set from the IPC handler releases
                        // the Wait, and the Reset re-arms the flag for the next time the queue
                        // runs dry.
                        if(FileList.Count == 0)
                        {
                            voiceThreadFlag.Wait();
                            Console.WriteLine("発話スレッドはデータを待ちます。");
                            voiceThreadFlag.Reset();
                        }

                        lock (FileLock)
                        {
                            // If the queue is empty after waking, param becomes "" and the
                            // iteration does nothing but log.
                            param = (FileList.Count > 0) ? FileList.Dequeue() : "";
                        }

                        // The literal command "quit" ends the loop and leads to disposal of the
                        // current engine.
                        if (param == "quit")
                        {
                            Console.WriteLine("終了コマンドを受信しました。");
                            stopThread = true;
                            break;
                        }

                        // Anything that is not an existing file path, including "", skips straight
                        // to the end of the iteration.
                        if (File.Exists(param))
                        {
                            Console.WriteLine("発話スレッドは発話指示を開始します。");
                            Dictionary<string, object> dictionary;
                            using (StreamReader reader = new StreamReader(param, Encoding.UTF8))
                            {
                                // Newtonsoft returns JSON booleans as bool, strings as string and
                                // numbers as long or double. A missing required key below throws,
                                // and the loop's outer catch logs it as Error2.
                                dictionary = JsonConvert.DeserializeObject<Dictionary<string, object>>(reader.ReadToEnd());
                                reader.Close();
                            }
                            Console.WriteLine("データ解釈を実施");
                            var engineNames = new string[] { "", "" };
                            var speed = 1f;
                            var pitch = 1f;
                            var accent = 1f;
                            var volume = 1f;
                            float quality = 1f;

                            // NoSettings must be a JSON boolean; the string "true" would fail this
                            // cast.
                            bool noSet = (bool)dictionary["NoSettings"];
                            // TryParse sets its output to 0 on failure, so an unparsable Speed
                            // such as "fast" gives 0, not the default 1. Parsing uses the current
                            // culture.
                            float.TryParse(dictionary["Speed"].ToString(), out speed);
                            float.TryParse(dictionary["Pitch"].ToString(), out pitch);
                            float.TryParse(dictionary["Accent"].ToString(), out accent);
                            float.TryParse(dictionary["Volume"].ToString(), out volume);

                            // Quality is optional and stays 1 when absent.
                            if (dictionary.ContainsKey("Quality"))
                            {
                                float.TryParse(dictionary["Quality"].ToString(), out quality);
                            }

                            var text = (string)dictionary["Text"];
                            // Engine1 goes into slot 1 and Engine2 into slot 0. GetInstance below
                            // is called as (Engine1, Engine2).
                            engineNames[1] = (string)dictionary["Engine1"];
                            engineNames[0] = (string)dictionary["Engine2"];

                            // The engine is rebuilt when there is none yet or when either name
                            // differs from the last switch. A null engine after a failed Activate
                            // therefore forces a retry even for the same names.
                            if((VoiceEngine==null || engineNames[0] != prevEngine2) ||  engineNames[1] != prevEngine1)
                            {
                                Console.WriteLine("エンジンの切り替えを行います " + engineNames[0] + "/" + engineNames[1]);
                                if (VoiceEngine != null) VoiceEngine.Dispose();
                                // Example: Engine1 "X" with Engine2 "Y" first tries
                                // GetInstance("X", "Y"); if that returns null, it tries
                                // GetInstance("X", "Y64").
                                VoiceEngine = SpeechController.GetInstance(engineNames[1], engineNames[0]);
                                if (VoiceEngine == null) VoiceEngine = SpeechController.GetInstance(engineNames[1], engineNames[0] + "64");
                                if (VoiceEngine != null)
                                {
                                    // A new handler is attached to each freshly created engine. It
                                    // releases the voiceWaitFlag wait in the direct Play path
                                    // below.
                                    VoiceEngine.Finished += (sender, e) =>
                                    {
                                            Console.WriteLine("発話の終了を検知。");
                                            voiceWaitFlag.Set();
                                    };
                                    prevEngine2 = engineNames[0];
                                    prevEngine1 = engineNames[1];
                                    
                                    try
                                    {
                                        Console.WriteLine(engineNames[0] + "を起動する処置をします。");
                                        if (VoiceEngine != null) VoiceEngine.Activate();
                                    }
                                    catch (Exception e)
                                    {
                                        Console.WriteLine("Error5:" + e.Message + e.StackTrace);
                                        // A failed Activate drops the engine. This request then
                                        // reports that initialization failed, and the next request
                                        // attempts creation again.
                                        VoiceEngine = null;
                                    }
                                }
                            }

                            if (VoiceEngine != null)
                            {
                                if (VoiceEngine != null)
                                {

                                    // NoSettings true skips the volume, speed, pitch, accent and
                                    // phoneme settings. Each setter has its own catch so one
                                    // failure does not block the rest.
                                    if (!noSet)
                                    {
                                        try { if (VoiceEngine != null) VoiceEngine.SetVolume(volume); } catch { }
                                        try { if (VoiceEngine != null) VoiceEngine.SetSpeed(speed); } catch { }
                                        try { if (VoiceEngine != null) VoiceEngine.SetPitch(pitch); } catch { }
                                        try { if (VoiceEngine != null) VoiceEngine.SetPitchRange(accent); } catch { }

                                        try
                                        {
                                            if (VoiceEngine?.GetType() == typeof(VOICEVOXController))
                                            {
                                                float prePhoneme = 0.1f;
                                                float postPhoneme = 0.4f;
                                                // If prePhoneme or postPhoneme is missing, the
                                                // lookup throws before either setter runs and the
                                                // catch below ignores it. An unparsable value
                                                // becomes 0.
                                                float.TryParse(dictionary["prePhoneme"].ToString(), out prePhoneme);
                                                float.TryParse(dictionary["postPhoneme"].ToString(), out postPhoneme);
                                                ((VOICEVOXController)VoiceEngine)?.SetPrePhoneme(prePhoneme);
                                                ((VOICEVOXController)VoiceEngine)?.SetPostPhoneme(postPhoneme);
                                            }

                                            if (VoiceEngine?.GetType() == typeof(COEIROINKController))
                                            {
                                                float prePhoneme = 0.1f;
                                                float postPhoneme = 0.4f;
                                                float.TryParse(dictionary["prePhoneme"].ToString(), out prePhoneme);
                                                float.TryParse(dictionary["postPhoneme"].ToString(), out postPhoneme);
                                                ((COEIROINKController)VoiceEngine)?.SetPrePhoneme(prePhoneme);
                                                ((COEIROINKController)VoiceEngine)?.SetPostPhoneme(postPhoneme);
                                            }
                                        }
                                        catch
                                        {

                                        }
                                    }

                                    //CeVIO共通部分
                                    try
                                    {
                                        // For the three CeVIO controller types, pitch is set to
                                        // the request value plus 1, even when NoSettings is true.
                                        // Example: Pitch "1.0" gives 2.0, overwriting the plain
                                        // value set above.
                                        if (VoiceEngine?.GetType() == typeof(CeVIOAIController) || VoiceEngine?.GetType() == typeof(CeVIOController) || VoiceEngine?.GetType() == typeof(CeVIO64Controller))
                                        {
                                            try { if (VoiceEngine != null) VoiceEngine.SetPitch(pitch + 1.0f); } catch { }
                                        }
                                        // Quality is likewise offset by 0.5 for these types, so
                                        // the default 1 is sent as 1.5.
                                        if (VoiceEngine?.GetType() == typeof(CeVIO64Controller))
                                        {
                                            ((CeVIO64Controller)VoiceEngine).SetVoiceQuality(quality + 0.5f);
                                        }
                                        if (VoiceEngine?.GetType() == typeof(CeVIOController))
                                        {
                                            ((CeVIOController)VoiceEngine).SetVoiceQuality(quality + 0.5f);
                                        }
                                        if (VoiceEngine?.GetType() == typeof(CeVIOAIController))
                                        {
                                            ((CeVIOAIController)VoiceEngine).SetVoiceQuality(quality + 0.5f);
                                        }
                                    }
                                    catch
                                    {


                                    }

                                    if (dictionary.ContainsKey("VoiceParam"))
                                    {
                                        // VoiceParam is a nested JSON object; its ToString text is
                                        // parsed again into a flat key/value dictionary.
                                        var options = JsonConvert.DeserializeObject<Dictionary<string, object>>(dictionary["VoiceParam"].ToString());

                                        if (VoiceEngine?.GetType() == typeof(CeVIOAIController))
                                        {
                                            foreach (var item in options)
                                            {
                                                uint vparam = 0;
                                                // Each value must parse as an unsigned integer. For
                                                // example "50" sends 50, while "-5" or "50.5" fail
                                                // and send 0. The "Name" entry is never forwarded,
                                                // and each setter failure is ignored per key.
                                                uint.TryParse(item.Value.ToString(), out vparam);
                                                try
                                                {
                                                    if (item.Key != "Name")
                                                    {
                                                        ((CeVIOAIController)VoiceEngine).SetVoiceParam(item.Key, vparam);
                                                    }
                                                }
                                                catch { }
                                            }
                                        }

                                        if (VoiceEngine?.GetType() == typeof(CeVIOController))
                                        {
                                            foreach (var item in options)
                                            {
                                                uint vparam = 0;
                                                uint.TryParse(item.Value.ToString(), out vparam);
                                                try
                                                {
                                                    if (item.Key != "Name")
                                                    {
                                                        ((CeVIOController)VoiceEngine).SetVoiceParam(item.Key, vparam);
                                                    }
                                                }
                                                catch { }
                                            }
                                        }

                                        if (VoiceEngine?.GetType() == typeof(CeVIO64Controller))
                                        {
                                            foreach (var item in options)
                                            {
                                                uint vparam = 0;
                                                uint.TryParse(item.Value.ToString(), out vparam);
                                                try
                                                {
                                                    if (item.Key != "Name")
                                                    {
                                                        ((CeVIO64Controller)VoiceEngine).SetVoiceParam(item.Key, vparam);
                                                    }
                                                }
                                                catch { }
                                            }
                                        }

                                        // Kuten and Toten are unboxed as double, so they must come
                                        // from JSON numbers with a fraction; a whole number
                                        // deserializes as long and the cast throws. SK is stored
                                        // encoded and is decoded with YukarinetteDec and a fixed
                                        // key before use.
                                        if (VoiceEngine?.GetType() == typeof(CoeFontController))
                                        {
                                            Console.WriteLine("CoeFont独自設定開始：");
                                            ((CoeFontController)VoiceEngine).SetKuten((float)(double)options["Kuten"]);
                                            ((CoeFontController)VoiceEngine).SetToten((float)(double)options["Toten"]);
                                            ((CoeFontController)VoiceEngine).SetAccessKey((string)options["SA"]);
                                            ((CoeFontController)VoiceEngine).SetAccessSecretKey(YukarinetteDec((string)options["SK"], "Shiorin"));
                                            ((CoeFontController)VoiceEngine).SetfontID((string)options["Voice"]);

                                        }
                                    }

                                    // The instruction file is deleted once its settings are read
                                    // and before playback starts.
                                    try
                                    {
                                        if (File.Exists(param))
                                        {
                                            Console.WriteLine("指示ファイルの削除を実施：" + param);
                                            File.Delete(param);
                                        }
                                    }
                                    catch (Exception)
                                    {

                                    }

                                    // These three controller types produce a wave file through
                                    // Record, which this code then plays itself. All other engines
                                    // are told to speak directly through Play.
                                    if (VoiceEngine?.GetType() == typeof(VOICEVOXController) || VoiceEngine?.GetType() == typeof(COEIROINKController) || VoiceEngine?.GetType() == typeof(CoeFontController))
                                    {
                                        Guid soundDevice = Guid.Empty;
                                        try
                                        {
                                            // Picks the first output device whose Description
                                            // occurs inside the requested name. For example, a
                                            // requested "Speakers (USB Audio)" matches a device
                                            // described as "USB Audio".
                                            var dname = (string)dictionary["soundDevice"];
                                            foreach (DirectSoundDeviceInfo deviceinfo in DirectSoundOut.Devices)
                                            {
                                                if (dname.IndexOf(deviceinfo.Description) >= 0)
                                                {
                                                    soundDevice = deviceinfo.Guid;
                                                    break;
                                                }
                                            }
                                        }
                                        catch
                                        {
                                            // A missing soundDevice key, or any error in the
                                            // lookup, falls back to the default-device path below.
                                            soundDevice = Guid.Empty;
                                        }

                                        try
                                        {
                                            // Record is expected to return the path of the
                                            // generated wave file, which both playback branches
                                            // open.
                                            string outputFilePath = "";
                                            if (VoiceEngine?.GetType() == typeof(VOICEVOXController))
                                            {
                                                outputFilePath = ((VOICEVOXController)VoiceEngine)?.Record(text);
                                            }
                                            else if (VoiceEngine?.GetType() == typeof(COEIROINKController))
                                            {
                                                outputFilePath = ((COEIROINKController)VoiceEngine)?.Record(text);
                                            }
                                            else if (VoiceEngine?.GetType() == typeof(CoeFontController))
                                            {
                                                outputFilePath = ((CoeFontController)VoiceEngine)?.Record(text);
                                            }

                                            // With a matched device, playback goes through NAudio
                                            // DirectSoundOut on that device. Otherwise SoundPlayer
                                            // plays on the default device.
                                            if (soundDevice != Guid.Empty)
                                            {
                                                voiceWaitFlag.Reset();
                                                // Compressed formats are first decoded to PCM, and
                                                // non-16-bit PCM is then converted to 16 bits at the
                                                // same sample rate and channel count before the
                                                // 32-bit channel wrapper.
                                                WaveStream ws = new WaveFileReader(outputFilePath);
                                                if (ws.WaveFormat.Encoding != WaveFormatEncoding.Pcm)
                                                {
                                                    ws = WaveFormatConversionStream.CreatePcmStream(ws);
                                                    ws = new BlockAlignReductionStream(ws);
                                                }
                                                if (ws.WaveFormat.BitsPerSample != 16)
                                                {
                                                    ws = new WaveFormatConversionStream(
                                                        new WaveFormat(ws.WaveFormat.SampleRate,
                                                            16, ws.WaveFormat.Channels), ws);
                                                }

                                                BlockAlignReductionStream stream = new BlockAlignReductionStream(new WaveChannel32(ws));
                                                using (DirectSoundOut directSoundOut = new DirectSoundOut(soundDevice))
                                                {
                                                    using (ManualResetEvent eventWaiter = new ManualResetEvent(false))
                                                    {

                                                        // Play returns immediately; the loop thread is held
                                                        // by WaitOne until the PlaybackStopped handler
                                                        // signals the event.
                                                        directSoundOut.Init(new WaveChannel32(stream));
                                                        directSoundOut.Play();
                                                        directSoundOut.PlaybackStopped += (sender, arg) =>
                                                        {
                                                            eventWaiter.Set();
                                                        };
                                                        eventWaiter.WaitOne();
                                                        // playback has stopped (because we reached the end of the input file)
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                var playWaveFile = new SoundPlayer(outputFilePath); 
                                                voiceWaitFlag.Reset();
                                                // PlaySync blocks until the whole file has played,
                                                // so the flag's Reset and Set only bracket that
                                                // blocking call.
                                                playWaveFile.PlaySync();
                                                voiceWaitFlag.Set();
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Console.WriteLine("Error4:" + e.Message + e.StackTrace);
                                            voiceWaitFlag.Set();
                                        }

                                    }
                                    else
                                    {
                                        try
                                        {
                                            Console.WriteLine("再生を指示します　発話＝" + text);
                                            // The flag is reset before Play, so only this
                                            // utterance's Finished event can release the wait.
                                            voiceWaitFlag.Reset();
                                            if (VoiceEngine != null) VoiceEngine.Play(text);
                                            // Waits at most 15 * 1000 = 15000 ms. If Finished
                                            // never fires, the loop moves on after 15 seconds.
                                            voiceWaitFlag.Wait(15 * 1000);
                                        }
                                        catch (Exception e)
                                        {
                                            Console.WriteLine("Error4:" + e.Message + e.StackTrace);
                                            voiceWaitFlag.Set();
                                        }
                                    }

                                }
                            }
                            else
                            {
                                // Reached when no engine could be created or activated for the
                                // requested names; the recognized engines are listed for
                                // comparison.
                                Console.WriteLine(engineNames[0] + "を初期化できません。");
                                Console.WriteLine("現在認識しているエンジン==============");
                                foreach (var e in SpeechController.GetAllSpeechEngine())
                                {
                                    Console.WriteLine("・" + e.LibraryName + "/" + e.EngineName);
                                }
                            }
                            // Also covers the path where no engine was available, so the
                            // instruction file is still removed.
                            try
                            {
                                if (File.Exists(param))
                                {
                                    Console.WriteLine("指示ファイルの削除を実施：" + param);
                                    File.Delete(param);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // Cleared so a stale path is never reused if the next dequeue finds the
                        // queue empty.
                        param = "";
                        Console.WriteLine("1発話処理を終了。");
                    }
                    catch (Exception e)
                    {
                        // Any failure while handling one request is logged, and the loop continues
                        // with the next item.
                        Console.WriteLine("Error2:" + e.Message + e.StackTrace);
                    }
                }
                // Reached after "quit"; the timer's exit path skips this disposal.
                if (VoiceEngine != null) VoiceEngine.Dispose();
                Console.WriteLine("エンジンの開放を実施");
            }
            catch (Exception e)
            {
                // Failures during setup, such as registering the IPC server channel, end Main here
                // after logging.
                Console.WriteLine("Error1:" + e.Message + e.StackTrace);
            }
        }

        /// <summary>
        /// Derives from MarshalByRefObject, so a client's call on its proxy runs in the process
        /// that marshalled it and raises onReceive there.
        /// </summary>
        public class MessageBlock : MarshalByRefObject
        {
            public delegate void CallEventHandler(string e);
            public event CallEventHandler onReceive = null;
            public void receiveData(string fileName)
            {
                // With no subscriber, the forwarded path is silently dropped.
                if (onReceive != null)
                {
                    onReceive(fileName);
                }
            }
        }

        //結月ゆかり拡張専用処理　簡易難読化適用
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string YukarinetteEnc(string text, string key)
        {
            // ASCII encoding turns any non-ASCII character into byte 63 ('?'), so only ASCII text
            // survives the round trip.
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
            byte[] keyBytes = System.Text.Encoding.ASCII.GetBytes(key);

            int ptr = 0;

            string code = "";

            for (int i = 0; i < bytes.Length; i++)
            {
                // The key index cycles 1, 2, …, key length, then back to 1, so each byte is XORed
                // with the key byte at ptr - 1. An empty key makes ptr 1 and indexing keyBytes[0]
                // throws.
                if (ptr < keyBytes.Length) ptr++; else ptr = 1;
                bytes[i] = (byte)(bytes[i] ^ keyBytes[ptr - 1]);

                // Each XORed byte is written as exactly three decimal digits (000–255). Example:
                // 65 XOR 3 = 66, written as "066", so n input bytes yield 3n characters.
                code += String.Format("{0:000}", bytes[i]);
            }
            return code;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string YukarinetteDec(string code, string key)
        {
            byte[] keyBytes = System.Text.Encoding.ASCII.GetBytes(key);
            // Reads the text in three-digit groups; leftover characters beyond a multiple of three
            // are ignored. A group above 255 or containing a non-digit makes byte.Parse throw.
            byte[] bytes = new byte[code.Length / 3];
            for (int s = 0; s < code.Length / 3; s++)
            {
                bytes[s] = byte.Parse(code.Substring(s * 3, 3));
            }

            int ptr = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                // Uses the same key cycle as YukarinetteEnc. Because XOR with the same key byte
                // undoes itself, decoding with the same key restores the original bytes.
                if (ptr < keyBytes.Length) ptr++; else ptr = 1;
                bytes[i] = (byte)(bytes[i] ^ keyBytes[ptr - 1]);

            }
            // Bytes above 127 are not valid ASCII and come back as '?'.
            return System.Text.Encoding.ASCII.GetString(bytes);
        }

    }
}
