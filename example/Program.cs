/*
 * Command-line demo that loads the capture engine from the executable's folder, builds a media
 * source from Key=Value arguments, records to the named file for about a second, then closes the
 * source and shuts the engine down. The Base value that the first creation callback stores in
 * created is what CreateMediaSourceEnd and GetInitializeResult receive; if that callback has not
 * run, they get null. Recording is attempted only when initialization succeeded, with each Begin
 * call followed by its End call and start before stop. The exit code is 2 for missing arguments, 1
 * when initialization failed and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

using AudioCapture.Core;
using AudioCapture.Media;

namespace Example
{
    /// <summary>
    /// Records about a second through the engine: Example file.wav [Key=Value ...], with keys such
    /// as SampleRate, Channels and BitsPerSample.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Example file.wav [Key=Value ...]");
                return 2;
            }
            var properties = new List<KeyValuePair<string, string>>();
            for (int i = 1; i < args.Length; i++)
            {
                // A count of 2 splits only at the first '=', so "Codec=a=b" gives key "Codec" and
                // value "a=b"; an argument without '=' gets an empty value.
                string[] kv = args[i].Split(new[] { '=' }, 2);
                properties.Add(new KeyValuePair<string, string>(kv[0], kv.Length > 1 ? kv[1] : ""));
            }

            Console.WriteLine("MediaModule.Initialize: " + MediaModule.Initialize(AppDomain.CurrentDomain.BaseDirectory));
            Console.WriteLine("MediaManager.Initialize: " + MediaManager.Initialize());
            MediaManager manager = MediaModule.GetMediaManager();

            Base created = null;
            MediaSource source = manager.CreateMediaSourceBegin(properties,
                result => { Console.WriteLine("create: result"); created = result; },
                result => Console.WriteLine("create: source ready"),
                text => { Console.WriteLine("create: complete, " + text); return 0; });
            Console.WriteLine("CreateMediaSourceEnd: " + manager.CreateMediaSourceEnd(source, created));
            bool initialized = source.GetInitializeResult(created);
            Console.WriteLine("GetInitializeResult: " + initialized);
            Console.WriteLine("PrimaryType: " + source.PrimaryType);
            Console.WriteLine("SecondaryType: " + source.SecondaryType);
            Console.WriteLine("PrivateData: " + BitConverter.ToString(source.PrivateData));

            // Handlers attached here only see events raised after this point, not any raised while
            // the source was being created.
            source.eOnStatus += (error, code, message) =>
                Console.WriteLine("status: error={0} code=0x{1:X8} {2}", error, code, message);
            int frames = 0, handlerFrames = 0;
            // Interlocked keeps each increment atomic even if frame events arrive on another
            // thread.
            source.eOnFrame += frame => Interlocked.Increment(ref frames);
            source.eOnFrameHandler += frame => Interlocked.Increment(ref handlerFrames);

            if (initialized)
            {
                // A COMException from any start or stop call is printed with its HRESULT, and
                // execution still falls through to Close, Dispose and Shutdown below.
                try
                {
                    Base recording = null;
                    Console.WriteLine("StartRecordingBegin: " + source.StartRecordingBegin(args[0],
                        result => { Console.WriteLine("start: result"); recording = result; },
                        text => { Console.WriteLine("start: complete, " + text); return 0; }));
                    Console.WriteLine("StartRecordingEnd: " + source.StartRecordingEnd(recording));
                    // The sleep is the recording window; about one second of frames is captured
                    // between start and stop.
                    Thread.Sleep(1000);
                    Console.WriteLine("StopRecordingBegin: " + source.StopRecordingBegin(
                        result => Console.WriteLine("stop: result"),
                        text => { Console.WriteLine("stop: complete, " + text); return 0; }));
                    Console.WriteLine("StopRecordingEnd: " + source.StopRecordingEnd(
                        text => { Console.WriteLine("stop end: " + text); return 0; }));
                    // The source's own frame count is printed beside both event counters so any
                    // mismatch between them is visible.
                    Console.WriteLine("frames: {0}; eOnFrame: {1}; eOnFrameHandler: {2}",
                        source.getFrameCount(), frames, handlerFrames);
                }
                catch (COMException ex)
                {
                    Console.WriteLine("recording failed: 0x{0:X8}", ex.ErrorCode);
                }
            }

            // Close runs even when initialization failed, and comes before Dispose and before the
            // engine is shut down.
            manager.Close(source, result => Console.WriteLine("close: result"));
            source.Dispose();
            Console.WriteLine("MediaModule.Shutdown: " + MediaModule.Shutdown());
            return initialized ? 0 : 1;
        }
    }
}
