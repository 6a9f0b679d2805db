/*
 * xUnit tests for the engine bindings, run serially because the module and engine are
 * process-wide. Manager initializes the module from the test binary's folder and returns the
 * shared manager, and Create builds a source through it, storing the creation callback's Base in
 * created and the completion text in completed for later assertions. The tests check loading and
 * shutdown, the negotiated audio format, rejection of a bad format, recording with frame and
 * status events and the resulting WAV file, error reporting for an unwritable path, and closing a
 * source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

using AudioCapture.Core;
using AudioCapture.Media;
using Xunit;

namespace AudioCapture.Tests
{
    /// <summary>
    /// MediaModule and the engine hold process-wide state, so these tests share one collection
    /// and never run in parallel.
    /// </summary>
    [Collection("engine")]
    public class MediaTests
    {
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        private static MediaManager Manager()
        {
            // Initialize is asserted true on each call, so a failed load fails the test right here
            // rather than later.
            Assert.True(MediaModule.Initialize(Folder + Path.DirectorySeparatorChar));
            return MediaModule.GetMediaManager();
        }

        /// <summary>What the engine handed back on creating the last source.</summary>
        private Base created;
        private string completed;

        private MediaSource Create(params string[] properties)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            // Arguments are read as flat key, value pairs: ("SampleRate", "8000", "Channels", "1")
            // gives two pairs, no arguments give an empty list, and an odd count throws on
            // properties[i + 1].
            for (int i = 0; i < properties.Length; i += 2)
                pairs.Add(new KeyValuePair<string, string>(properties[i], properties[i + 1]));
            Base ready = null;
            MediaSource source = Manager().CreateMediaSourceBegin(pairs,
                r => created = r, r => ready = r, t => { completed = t; return 0; });
            // Asserting ready non-null requires the source-ready callback to have run before
            // CreateMediaSourceBegin returned.
            Assert.NotNull(ready);
            return source;
        }

        [Fact]
        public void LoadsTheEngineAndThrowsForAFolderWithoutIt()
        {
            Assert.True(MediaModule.Initialize(Folder));
            Assert.NotNull(MediaModule.getLibrary());
            // The new temporary folder is empty, so after Shutdown a load from it is expected to
            // throw and leave no library loaded.
            string empty = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(empty);
            Assert.True(MediaModule.Shutdown());
            Assert.ThrowsAny<Exception>(() => MediaModule.Initialize(empty));
            Assert.Null(MediaModule.getLibrary());
        }

        [Fact]
        public void SharesOneManagerAndCallsTheEngineInitialize()
        {
            MediaManager manager = Manager();
            Assert.NotNull(manager);
            Assert.Same(manager, MediaModule.GetMediaManager());
            Assert.Equal(Base.S_OK, MediaManager.Initialize());
        }

        [Fact]
        public void CreatesASourceWithTheFormatGiven()
        {
            MediaSource source = Create("SampleRate", "8000", "Channels", "1", "BitsPerSample", "8");
            // The completion text spells out the format that was applied, built from the three
            // properties passed above.
            Assert.Equal("PCM 8000 Hz, 1 channels, 8 bits", completed);
            Assert.True(MediaModule.GetMediaManager().CreateMediaSourceEnd(source, created));
            Assert.True(source.GetInitializeResult(created));

            Assert.Equal(new Guid("73647561-0000-0010-8000-00aa00389b71"), source.PrimaryType);
            Assert.Equal(new Guid("00000001-0000-0010-8000-00aa00389b71"), source.SecondaryType);
            byte[] format = source.PrivateData;
            // PrivateData is read as an 18-byte WAVEFORMATEX: channels at offset 2, sample rate at
            // offset 4, bits per sample at offset 14.
            Assert.Equal(18, format.Length);
            Assert.Equal(1, BitConverter.ToUInt16(format, 2));
            Assert.Equal(8000u, BitConverter.ToUInt32(format, 4));
            Assert.Equal(8, BitConverter.ToUInt16(format, 14));
            MediaModule.GetMediaManager().Close(source, t => 0);
        }

        [Fact]
        public void RejectsAFormatThatIsNotAPositiveNumber()
        {
            // Create still returns a source here, because the ready callback runs even when the
            // format is rejected; the failure shows up only in the End and initialize results.
            MediaSource source = Create("SampleRate", "-1");
            Assert.False(MediaModule.GetMediaManager().CreateMediaSourceEnd(source, created));
            Assert.False(source.GetInitializeResult(created));
            // A source whose initialization failed cannot start recording; the call throws instead
            // of returning false.
            Assert.Throws<COMException>(() => source.StartRecordingBegin(Path.GetTempFileName(), r => { }, t => 0));
            MediaModule.GetMediaManager().Close(source, t => 0);
        }

        [Fact]
        public void RecordsFramesStatusAndAWaveFile()
        {
            MediaSource source = Create("SampleRate", "8000", "Channels", "1");
            var statuses = new List<string>();
            int frames = 0, handled = 0;
            source.eOnStatus += (error, code, message) => statuses.Add(error + " " + code + " " + message);
            source.eOnFrame += frame => Interlocked.Increment(ref frames);
            source.eOnFrameHandler += frame => { Assert.NotNull(frame.Payload); Interlocked.Increment(ref handled); };
            string file = Path.GetTempFileName();

            Base started = null, stopped = null;
            Assert.True(source.StartRecordingBegin(file, r => started = r, t => 0));
            Assert.True(source.StartRecordingEnd(started));
            Thread.Sleep(300);
            Assert.True(source.StopRecordingBegin(r => stopped = r, t => 0));
            Assert.True(source.StopRecordingEnd(t => 0));
            Assert.NotNull(stopped);

            // 300 ms of recording is expected to yield more than five frames, and each frame must
            // reach both events exactly once.
            Assert.True(source.getFrameCount() > 5);
            Assert.Equal(source.getFrameCount(), frames);
            Assert.Equal(frames, handled);
            // Only one eOnFrame handler was attached in this test, so the subscriber count must be
            // exactly 1.
            Assert.Equal(1, source.getOnFrameSubscriberCount());
            Assert.Equal(new[] { "False 0 recording started", "False 0 recording stopped" }, statuses);

            byte[] wave = File.ReadAllBytes(file);
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wave, 0, 4));
            // Canonical 44-byte RIFF header: sample rate at byte 24, data length at byte 40.
            Assert.Equal(8000u, BitConverter.ToUInt32(wave, 24));
            Assert.Equal(wave.Length - 44, BitConverter.ToInt32(wave, 40));
            // Each frame adds 160 data bytes, so 30 frames give a file of 44 + 4800 bytes.
            Assert.Equal(frames * 160, wave.Length - 44);
            MediaModule.GetMediaManager().Close(source, t => 0);
        }

        [Fact]
        public void ReportsAnErrorStatusForAFileThatCannotBeWritten()
        {
            MediaSource source = Create();
            bool error = false;
            uint code = 0;
            source.eOnStatus += (e, c, message) => { error = e; code = c; };
            var ex = Assert.Throws<COMException>(() =>
                source.StartRecordingBegin(Path.Combine(Folder, "missing", "a.wav"), r => { }, t => 0));
            Assert.True(error);
            // The HRESULT in the error status equals the thrown exception's ErrorCode, cast to
            // uint for comparison.
            Assert.Equal((uint)ex.ErrorCode, code);
            MediaModule.GetMediaManager().Close(source, t => 0);
        }

        [Fact]
        public void ClosesTheSourceWithEitherCallback()
        {
            MediaSource source = Create();
            int frames = 0;
            source.eOnFrame += frame => Interlocked.Increment(ref frames);
            Assert.True(source.StartRecordingBegin(Path.GetTempFileName(), r => { }, t => 0));
            Thread.Sleep(50);

            int closed = 0;
            // This Close overload takes a Base callback, which must run exactly once before Close
            // returns.
            MediaModule.GetMediaManager().Close(source, r => { closed++; });
            Assert.Equal(1, closed);
            int after = frames;
            Thread.Sleep(50);
            // No frame arrives after Close, and stopping a closed source returns false rather than
            // throwing.
            Assert.Equal(after, frames);
            Assert.False(source.StopRecordingBegin(r => { }, t => 0));

            string closedText = null;
            // Closing again through the text overload still reports "closed", so a second Close on
            // the same source is accepted.
            MediaModule.GetMediaManager().Close(source, t => { closedText = t; return 0; });
            Assert.Equal("closed", closedText);
            source.Dispose();
        }

        [Fact]
        public void ShutsTheEngineDownAndLoadsItAgain()
        {
            MediaManager before = Manager();
            Assert.True(MediaModule.Shutdown());
            // A second Shutdown returns false and the shared manager is cleared, so reloading must
            // produce a new manager instance.
            Assert.False(MediaModule.Shutdown());
            Assert.Null(MediaModule.GetMediaManager());

            Assert.NotSame(before, Manager());
            MediaSource source = Create();
            Assert.True(MediaModule.GetMediaManager().CreateMediaSourceEnd(source, created));
            MediaModule.GetMediaManager().Close(source, t => 0);
        }
    }
}
