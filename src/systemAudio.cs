/*
 * Captures whatever the system is playing through WASAPI loopback, turns each captured block into
 * an FFT magnitude spectrum, and on request condenses that spectrum into a fixed number of 0–255
 * bar heights. Start begins capture and a two-second poll that recreates the capture when the
 * default output device changes, and on every tick on Windows 11 builds. Start returns a function
 * that stops both. The capture callback replaces the static fftPower array, which GetFFTData later
 * reads through GenerateBand, FindMaxAmplitude, SmoothArray and Normalization. Until a block has
 * arrived, GetFFTData returns all zeros.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FftSharp;
namespace AudioFFT
{
    /// <summary>
    /// Each entry point hands its dynamic input to the matching SystemAudio method and returns that
    /// method's result.
    /// </summary>
    public class Startup
    {
        public async Task<object> systemAudio(dynamic input)
        {
            return await SystemAudio.Start(input);
        }
        public async Task<object> getFFTData(dynamic input)
        {
            return await SystemAudio.GetFFTData(input);
        }

    }
}
/// <summary>
/// A frequency range in Hz; GenerateBand sets upperFrequency after construction.
/// </summary>
class Band
{
    public Band(double lowerFrequency, double upperFrequency)
    {
        this.lowerFrequency = lowerFrequency;
        this.upperFrequency = upperFrequency;
    }
    public double lowerFrequency { get; set; }
    public double upperFrequency { get; set; }
}
namespace AudioFFT
{
    class SystemAudio
    {
        public static WasapiLoopbackCapture capture = null;
        /// <summary>
        /// Used both as the capture rate and for the bin width, so the two stay consistent; at
        /// 40000 Hz the highest representable frequency is 20000 Hz, equal to endFrequency.
        /// </summary>
        public static int sampleRate = 40000;
        /// <summary>
        /// GenerateBand divides endFrequency by startFrequency as integers; here the ratio is
        /// exactly 1000.
        /// </summary>
        public static int startFrequency = 20;
        public static int endFrequency = 20000;
        /// <summary>
        /// Reused across callbacks and reallocated only when a block's sample count changes.
        /// </summary>
        public static double[] lastBuffer;
        /// <summary>
        /// Replaced by a new array on every callback and null until the first block arrives.
        /// </summary>
        public static double[] fftPower;
        /// <summary>
        /// Holds "ID FriendlyName" of the default output device last seen.
        /// </summary>
        public static string lastOutputDevice = "";
        public static System.Timers.Timer timer = null;
        public static OperatingSystem os = Environment.OSVersion;
        public static Version version = os.Version;

        /// <summary>
        /// Splits startFrequency..endFrequency into log-spaced bands that share one ratio: for 10
        /// bands, exponent = log2(1000)/10 ≈ 0.997 and ratio ≈ 1.995, so the first band is 20 to
        /// about 39.9 Hz. The last upper bound is forced to endFrequency so accumulated rounding
        /// cannot leave a gap. Zero bands yields an empty list.
        /// </summary>
        public static List<Band> GenerateBand(int frequencyBands)
        {
            List<Band> bands = new List<Band>();
            double exponent = Math.Log(endFrequency / startFrequency, 2) / frequencyBands;
            Band band = new Band(startFrequency, 0);
            for (int i = 1; i <= frequencyBands; i++)
            {
                double nextUpperFrequency = band.lowerFrequency * Math.Pow(2, exponent);
                if (i == frequencyBands)
                {
                    band.upperFrequency = endFrequency;
                }
                else
                {
                    band.upperFrequency = nextUpperFrequency;
                }
                bands.Add(band);
                // The next band starts at this band's unrounded upper edge, so the bands are
                // contiguous.
                band = new Band(nextUpperFrequency, 0);
            }
            return bands;
        }
        /// <summary>
        /// Both rounded edge indices are inclusive, so neighbouring bands can share a boundary bin:
        /// with binWidth 9.77, the band 20–39.9 Hz reads bins 2 to 4. The upper index is clamped to
        /// the last bin, and when the lower index exceeds it the loop is skipped and 0 is returned.
        /// Starting from 0 works because magnitudes are non-negative.
        /// </summary>
        public static double FindMaxAmplitude(Band band, double binWidth)
        {
            int lowerIndex = (int)Math.Round(band.lowerFrequency / binWidth);
            // One array throughout, as the capture callback may replace fftPower meanwhile.
            double[] power = fftPower;
            int upperIndex = Math.Min((int)Math.Round(band.upperFrequency / binWidth), power.Length - 1);
            double result = 0;
            for (int i = lowerIndex; i <= upperIndex; i++)
            {
                if (power[i] > result)
                {
                    result = power[i];
                }
            }
            return result;
        }

        /// <summary>
        /// The first min(windowSize, length) entries average inputs 0..i, middle entries average a
        /// centred window of 2·windowSize−1 inputs, and the last min(windowSize, length) entries
        /// average inputs i..end. If length &lt; 2·windowSize, the first and last ranges overlap
        /// and the last pass wins. For length 5 and window 2: in0, (in0+in1)/2, (in1+in2+in3)/3,
        /// (in3+in4)/2, in4. A window of 1 returns the values unchanged.
        /// </summary>
        private static double[] SmoothArray(double[] inputArray, int windowSize)
        {
            int length = inputArray.Length;
            double[] smoothedArray = new double[length];

            for (int i = 0; i < Math.Min(windowSize, length); i++)
            {
                double average = 0;
                for (int j = 0; j <= i; j++)
                {
                    average += inputArray[j];
                }
                smoothedArray[i] = average / (i + 1);
            }

            for (int i = Math.Min(windowSize, length); i < length - Math.Min(windowSize, length); i++)
            {
                double average = 0;
                for (int j = i - windowSize + 1; j <= i + windowSize - 1; j++)
                {
                    average += inputArray[j];
                }
                smoothedArray[i] = average / (2 * windowSize - 1);
            }

            for (int i = length - Math.Min(windowSize, length); i < length; i++)
            {
                double average = 0;
                for (int j = i; j < length; j++)
                {
                    average += inputArray[j];
                }
                smoothedArray[i] = average / (length - i);
            }

            return smoothedArray;
        }

        /// <summary>
        /// Takes each band's peak, smooths and normalises it. A null fftPower or a lineNumber of 0
        /// (Min of an empty array) throws here, and GetFFTData turns that into zeros.
        /// </summary>
        public static int[] GetNiceFftData(int lineNumber, int windowSize)
        {
            List<Band> bands = GenerateBand(lineNumber);
            List<double> resultArrayTemp = new List<double>();
            // Each bin covers sampleRate over the zero-padded FFT length: with 40000 Hz and a
            // 4000-sample buffer padded to 4096, about 9.77 Hz.
            double binWidth = FFT.FrequencyResolution(fftPower.Length, sampleRate);
            for (int i = 0; i < lineNumber; i++)
            {
                double maxNow = FindMaxAmplitude(bands[i], binWidth);
                resultArrayTemp.Add(maxNow);
            }
            return Normalization(SmoothArray(resultArrayTemp.ToArray(), windowSize));
        }

        /// <summary>
        /// Min-max scales into 0–255 and rounds, so [2, 4, 8] becomes 0, 85 and 255. The clamps
        /// catch floating-point overshoot.
        /// </summary>
        public static int[] Normalization(double[] tempData)
        {
            double n_min = tempData.Min();
            double n_max = tempData.Max();
            int[] result = new int[tempData.Length];
            for (int i = 0; i < tempData.Length; i++)
            {
                double dataX = (tempData[i] - n_min) * 255 / (n_max - n_min);
                if (dataX < 0)
                {
                    dataX = 0;
                }
                else if (dataX > 255)
                {
                    dataX = 255;
                }
                result[i] = (int)Math.Round(dataX) < 0 ? 0 : (int)Math.Round(dataX);
            }
            return result;
        }

        /// <summary>
        /// The previous capture is stopped and disposed first, so only one handler writes fftPower.
        /// WaveFormat(sampleRate, 1) requests 16-bit mono PCM, which matches the two-byte ToInt16
        /// reads below.
        /// </summary>
        public static void AudioCapture()
        {
            if (capture != null)
            {
                capture.StopRecording();
                capture.Dispose();
                capture = null;
            }
            capture = new WasapiLoopbackCapture();
            capture.WaveFormat = new WaveFormat(sampleRate, 1);
            capture.DataAvailable += (s, a) =>
            {
                // Any exception drops the block, so fftPower keeps its previous spectrum.
                try
                {
                    int bytesPerSample = ((WasapiLoopbackCapture)s).WaveFormat.BitsPerSample / 8;
                    int samples = a.BytesRecorded / bytesPerSample;

                    if (lastBuffer == null || lastBuffer.Length != samples)
                    {
                        lastBuffer = new double[samples];
                    }

                    for (int i = 0; i < samples; i++)
                    {
                        // Samples stay as raw 16-bit integers in −32768..32767 and are not scaled.
                        lastBuffer[i] = BitConverter.ToInt16(a.Buffer, i * bytesPerSample);
                    }
                    if (lastBuffer != null)
                    {
                        FftSharp.Windows.Hanning window = new FftSharp.Windows.Hanning();
                        // The Hanning window is applied before zero-padding to a power of two, and
                        // the new magnitude array is then published in one assignment.
                        System.Numerics.Complex[] spectrum = FFT.Forward(Pad.ZeroPad(window.Apply(lastBuffer)));
                        fftPower = FFT.Magnitude(spectrum);
                    }
                }
                catch
                {

                }
            };
            capture.StartRecording();
        }

        /// <summary>
        /// Replaces any earlier timer; the single enumerator is captured by the tick handler and
        /// reused on every 2000 ms tick.
        /// </summary>
        public static void HandleOutDeviceChange()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }
            var enumerator = new MMDeviceEnumerator();
            timer = new System.Timers.Timer(2000);
            timer.Elapsed += (s, a) =>
            {
                var outDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                var outId = outDevice.ID + " " + outDevice.FriendlyName;
                outDevice.Dispose();
                // On builds with major 10 and build ≥ 22000 the capture is recreated on every
                // tick; if the device also changed, the check below recreates it again in the same
                // tick.
                if (version.Major == 10 && version.Build >= 22000)//Windows 11
                {
                    AudioCapture();
                }
                // The device counts as changed when its ID or friendly name differs.
                if (!lastOutputDevice.Equals(outId))
                {
                    AudioCapture();
                    lastOutputDevice = outId;
                }
            };
            timer.AutoReset = true;
            timer.Enabled = true;
            timer.Start();
        }

        public static async Task<object> Start(object input)
        {
            AudioCapture();
            var enumerator = new MMDeviceEnumerator();
            // Records the current device before polling starts, so that outside Windows 11 the
            // first tick does not restart an unchanged capture.
            var lastOutputDeviceObject = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            lastOutputDevice = lastOutputDeviceObject.ID + " " + lastOutputDeviceObject.FriendlyName;
            HandleOutDeviceChange();
            // The returned function stops the polling timer, so no tick restarts the capture, then
            // stops recording and reports the resulting capture state.
            return new Func<object, Task<object>>(async (i) =>
            {
                timer.Stop();
                capture.StopRecording();
                return capture.CaptureState;
            });
        }

        public static async Task<object> GetFFTData(dynamic input)
        {
            // These casts sit outside the try, so missing or non-numeric fields throw to the
            // caller; failures inside return lineNumber zeros.
            int lineNumber = (int)input.lineNumber;
            int windowSize = (int)input.windowSize;
            try
            {
                return GetNiceFftData(lineNumber, windowSize);
            }
            catch
            {
                return new int[lineNumber];
            }
        }

    }
}
