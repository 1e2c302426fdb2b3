using System;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Xunit;

namespace AudioFFT.Tests
{
    public class StartupTests
    {
        readonly Startup startup = new Startup();
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        // One second of a sine in the capture's format, as the stand-in device plays it.
        string WriteTone(int frequency)
        {
            string path = Path.Combine(folder, frequency + "Hz.wav");
            using (var writer = new WaveFileWriter(path, new WaveFormat(40000, 1)))
            {
                for (int i = 0; i < 40000; i++)
                {
                    writer.WriteSample((float)(0.5 * Math.Sin(2 * Math.PI * frequency * i / 40000)));
                }
            }
            return path;
        }

        async Task<int[]> GetFFTData(int lineNumber, int windowSize)
        {
            dynamic input = new ExpandoObject();
            input.lineNumber = lineNumber;
            input.windowSize = windowSize;
            return (int[])await startup.getFFTData((object)input);
        }

        // Polls until the first band at 255 is the given one (-1: none), for a few seconds at most.
        async Task<int[]> WaitForPeak(int band)
        {
            DateTime deadline = DateTime.Now.AddSeconds(8);
            int[] levels = await GetFFTData(10, 1);
            while (Array.IndexOf(levels, 255) != band && DateTime.Now < deadline)
            {
                await Task.Delay(100);
                levels = await GetFFTData(10, 1);
            }
            return levels;
        }

        // SystemAudio keeps its state in statics, so the steps that depend on order stay in one test.
        [Fact]
        public async Task CapturesTheDefaultDeviceFollowsItsChangeAndStops()
        {
            Assert.Equal(new int[10], await GetFFTData(10, 1));

            string tone = WriteTone(1000);
            Environment.SetEnvironmentVariable("AUDIOFFT_OUTPUT", tone);
            var stop = (Func<object, Task<object>>)await startup.systemAudio(null);
            int[] sharp = await WaitForPeak(5);
            Assert.Equal(255, sharp[5]);
            Assert.All(sharp.Where((level, band) => band != 5), level => Assert.True(level < 255));
            int[] smooth = await GetFFTData(10, 2);
            Assert.True(smooth[4] > sharp[4] && smooth[6] > sharp[6], string.Join(" ", sharp) + " / " + string.Join(" ", smooth));

            Environment.SetEnvironmentVariable("AUDIOFFT_OUTPUT", WriteTone(100));
            Assert.Equal(255, (await WaitForPeak(2))[2]);
            // Bins are 40000 / 4096 Hz wide (4000 samples padded to 4096), so 1240 Hz is in band 5 (632-1262 Hz).
            Environment.SetEnvironmentVariable("AUDIOFFT_OUTPUT", WriteTone(1240));
            Assert.Equal(255, (await WaitForPeak(5))[5]);
            // 2520 Hz peaks on bin 258, the edge that bands 6 and 7 share: each band's level is that bin.
            Environment.SetEnvironmentVariable("AUDIOFFT_OUTPUT", WriteTone(2520));
            Assert.Equal(255, (await WaitForPeak(6))[7]);
            // Silence leaves every band equal, which Normalization turns into zeros.
            Environment.SetEnvironmentVariable("AUDIOFFT_OUTPUT", WriteTone(0));
            Assert.Equal(new int[10], await WaitForPeak(-1));

            Assert.Equal(CaptureState.Stopping, await stop(null));
            // After the stop, a change of device must not start the capture again.
            Environment.SetEnvironmentVariable("AUDIOFFT_OUTPUT", tone);
            await Task.Delay(3000);
            Assert.Equal(new int[10], await GetFFTData(10, 1));
            Directory.Delete(folder, true);
        }
    }
}
