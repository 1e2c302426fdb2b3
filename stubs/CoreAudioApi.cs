// Stand-in for NAudio.Wasapi's Windows-only loopback capture and device enumerator, compiled
// in its place off Windows. The default output device is the WAV file named by the environment
// variable AUDIOFFT_OUTPUT; "capturing" it plays that file back in 100 ms chunks, in a loop.
using System;
using System.IO;
using System.Threading;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render }

    public enum Role { Multimedia }

    public class MMDevice : IDisposable
    {
        public MMDevice(string id)
        {
            ID = id;
        }
        public string ID { get; }
        public string FriendlyName => Path.GetFileName(ID);
        // A file name holds nothing to release.
        public void Dispose() { }
    }

    public class MMDeviceEnumerator
    {
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            return new MMDevice(Environment.GetEnvironmentVariable("AUDIOFFT_OUTPUT"));
        }
    }

    public class WasapiLoopbackCapture : IDisposable
    {
        public WaveFormat WaveFormat { get; set; }
        public CaptureState CaptureState { get; private set; }
        public event EventHandler<WaveInEventArgs> DataAvailable;

        public void StartRecording()
        {
            var reader = new WaveFileReader(new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID);
            var buffer = new byte[WaveFormat.AverageBytesPerSecond / 10];
            CaptureState = CaptureState.Capturing;
            new Thread(() =>
            {
                using (reader)
                {
                    while (CaptureState == CaptureState.Capturing)
                    {
                        // Fill a whole chunk, starting over at the file's end.
                        for (int filled = 0; filled < buffer.Length;)
                        {
                            int read = reader.Read(buffer, filled, buffer.Length - filled);
                            if (read == 0)
                            {
                                reader.Position = 0;
                            }
                            filled += read;
                        }
                        DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
                        Thread.Sleep(100);
                    }
                }
                CaptureState = CaptureState.Stopped;
            }) { IsBackground = true }.Start();
        }

        public void StopRecording()
        {
            if (CaptureState == CaptureState.Capturing)
            {
                CaptureState = CaptureState.Stopping;
            }
        }

        public void Dispose()
        {
            StopRecording();
        }
    }
}
