/*
 * Settings window that lets the user switch CUDA processing on or off and compare CPU and GPU
 * speed with a benchmark. On load, a background worker checks OS support and the CUDA libraries
 * and sets cudaReady; its completion handler disables the controls if that check fails. The
 * benchmark button starts a second worker that builds the shared freqBands and freqScale arrays,
 * times MathNetTest and CudaTest on the same random data, and stores both scores and their ratio.
 * The completion handler shows those results and ticks or clears the checkbox. Closing the window
 * copies the checkbox into core.Settings and saves the settings as XML.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using ManagedCuda;
using ManagedCuda.BasicTypes;
using ManagedCuda.VectorTypes;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Goldfish.Client.Measurement;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Goldfish.Client.Helper;
using SolvoZo.Goldfish;
using MathNet.Numerics.IntegralTransforms;
using static System.Math;

namespace SolvoZo.Goldfish.Client.Settings
{
    /// <summary>
    /// Interaction logic for CUDAOptions.xaml
    /// </summary>
    public partial class CUDAOptions : Window
    {
        /// <summary>
        /// Written by bwLoad_DoWork on the worker thread and read by bwLoad_RunWorkerCompleted only
        /// after that work has finished.
        /// </summary>
        bool cudaReady = false;
        private ProgressPopup progress;
        private GoldfishCore core;
        private int cpuScore;
        private int gpuScore;
        /// <summary>
        /// Ratio of gpuScore to cpuScore, set at the end of bw_DoWork; a value above 1 means the
        /// GPU run was faster.
        /// </summary>
        private float result;

        /// <summary>
        /// Band edges shared by both tests: one entry per band from lowIndex to index, plus a final
        /// upper limit.
        /// </summary>
        double[] freqBands;
        /// <summary>
        /// Bin frequencies from Fourier.FrequencyScale, used together with freqBands to sort
        /// spectrum bins into bands.
        /// </summary>
        double[] freqScale;

        public CUDAOptions(GoldfishCore core)
        {
            InitializeComponent();

            this.core = core;
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

            Title = SolvoZo.Goldfish.Languages.Language.GraphicsCardOptions;

            btnClose.Content = SolvoZo.Squid.Languages.Language.OK;

            chkEnableCUDA.Content =
                SolvoZo.Goldfish.Languages.Language.EnableGraphicsCard;

            grpComparison.Header =
                SolvoZo.Goldfish.Languages.Language.CPUGPUComparison;

            btnBenchmark.Content =
                SolvoZo.Goldfish.Languages.Language.RunBenchmark;

            txtResCpu.Text = "";
            txtResGpu.Text = "";
            txtResult.Text = "";

            chkEnableCUDA.IsChecked = core.Settings.EnableCUDA;

            // The popup stays open until bwLoad_RunWorkerCompleted closes it, so the library check
            // runs without blocking the window.
            progress = new ProgressPopup(SolvoZo.Goldfish.Languages.Language.NoiseTools);
            

            progress.Status = SolvoZo.Goldfish.Languages.Language.Downloading;
            progress.Progress = -1;

            BackgroundWorker bwLoad = new BackgroundWorker();

            bwLoad.DoWork += bwLoad_DoWork;
            bwLoad.RunWorkerCompleted += bwLoad_RunWorkerCompleted;
            bwLoad.RunWorkerAsync();

            progress.Show();

        }

        /// <summary>
        /// Runs on the UI thread after the check, so it can safely change the controls that depend
        /// on cudaReady.
        /// </summary>
        void bwLoad_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            progress.Close();

            if (cudaReady == false)
            {
                chkEnableCUDA.IsEnabled = false;
                btnBenchmark.IsEnabled = false;
                txtResult.Text = "Only supported on 64bit Operating Systems";
            }
        }

        void bwLoad_DoWork(object sender, DoWorkEventArgs e)
        {

            cudaReady = false;

            // CheckLibraries is only tried when the OS is supported; otherwise cudaReady stays
            // false.
            if (CudaHelper.IsOSSupported)
                cudaReady = CudaHelper.CheckLibraries();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The checkbox value is saved whether the user set it or the benchmark set it.
            core.Settings.EnableCUDA = chkEnableCUDA.IsChecked.Value;

            try
            {
                // Overwrites settings.xml under MAIN_PATH with the whole Settings object. IO and
                // access errors are ignored so that the window still closes.
                XmlSerializer serializer = new XmlSerializer(typeof(SolvoZo.Goldfish.Settings));

                StreamWriter writer =
                    new StreamWriter(GoldfishCore.MAIN_PATH + "settings.xml");

                serializer.Serialize(writer, core.Settings);

                writer.Close();
                writer.Dispose();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }



        }

        private void btnBenchmark_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled until bw_RunWorkerCompleted, which stops a second
            // benchmark from starting and stops the window from closing mid-run.
            btnBenchmark.IsEnabled = false;
            btnClose.IsEnabled = false;
            // Resetting these fields means a test that does not report success leaves its score at
            // 0.
            cpuScore = 0;
            gpuScore = 0;
            result = 0;

            this.Cursor = System.Windows.Input.Cursors.Wait;

            progressBar1.Value = 0;

            progressBar1.Visibility =
                System.Windows.Visibility.Visible;

            BackgroundWorker bw =
                new BackgroundWorker();

            bw.WorkerReportsProgress = true;

            bw.DoWork += 
                new DoWorkEventHandler(bw_DoWork);

            bw.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);

            bw.ProgressChanged +=
                new ProgressChangedEventHandler(bw_ProgressChanged);

            bw.RunWorkerAsync();
        }

        void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBar1.Value = e.ProgressPercentage;
        }

        void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Both scores are shown no matter which is higher; only the result text and the
            // checkbox depend on the ratio.
            txtResCpu.Text = string.Format(SolvoZo.Goldfish.Languages.Language.CPUScore, cpuScore);
            txtResGpu.Text = string.Format(SolvoZo.Goldfish.Languages.Language.GPUScore, gpuScore);

            // Example: cpuScore 20000 and gpuScore 30000 give 1.5, so the text shows "1.5x" and
            // CUDA is turned on.
            if (result > 1)
            {
                chkEnableCUDA.IsChecked = true;
                txtResult.Text = string.Format(SolvoZo.Goldfish.Languages.Language.GraphicsCardFaster, 
                    result.ToString("0.0") + "x");
            }
            else
            {
                chkEnableCUDA.IsChecked = false;
                txtResult.Text = string.Format(SolvoZo.Goldfish.Languages.Language.GraphicsCardSlower, "");
            }

            btnBenchmark.IsEnabled = true;
            btnClose.IsEnabled = true;

            this.Cursor = System.Windows.Input.Cursors.Arrow;

            progressBar1.Visibility =
                System.Windows.Visibility.Hidden;
        }

        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // Library loading happens before the stopwatch starts, so load time is not counted in
            // the GPU score.
            CudaHelper.PreloadLibraries();

            Stopwatch watch = new Stopwatch();

            double scoreScaleFactor = 0.001D;
            int testRepeatCount = 5;

            Random rng = new Random();

            // Ten million random values in [0, int.MaxValue) give both tests exactly the same
            // input.
            int[] testData = new int[10000000];

            for (int i = 0; i < testData.Length; i++)
            {
                testData[i] = rng.Next((int)int.MaxValue);
            }

            // The loop below stops at the first index whose Octave3D.FCtoFT value reaches half of
            // testData.Length; the decrement that follows steps back to the last band below that
            // limit.
            int index = 0;

            while (Octave3D.FCtoFT(Octave3D.NtoFC(index)) < (testData.Length / 2)) index++;

            index--;

            // Steps lowIndex down from 0 until the value from Octave3D.NtoFC is at most 100, which
            // sets the lowest band.
            int lowIndex = 0;
            while (Octave3D.NtoFC(lowIndex) > 100) lowIndex--;

            // The loop fills index-lowIndex+1 slots with FCtoFB values, and the extra slot holds
            // bandmax. For example, lowIndex -3 and index 5 give 10 slots: 9 band values and 1
            // limit.
            freqBands = new double[((index - lowIndex) + 2)];
            for (int i = lowIndex; i <= index; i++)
            {
                double bandhigh = Octave3D.FCtoFB(Octave3D.NtoFC(i));
                freqBands[(i - lowIndex) + 0] = bandhigh;
            }

            double bandmax = Octave3D.FCtoFT(Octave3D.NtoFC(index));
            freqBands[freqBands.Length - 1] = bandmax;

            // testData.Length is passed as the sample-rate argument, so the half-length limit used
            // above matches the top of this scale. Progress then moves to 20% before timing
            // starts.
            freqScale = Fourier.FrequencyScale(Octave3D.FFT_BLOCK_SIZE_16[2], testData.Length);

            ((BackgroundWorker)sender).ReportProgress(20);

            watch.Start();

            // This local hides the result field; it only records whether the last repetition
            // returned true.
            bool result = false;
            for (int rep = 0; rep < testRepeatCount; rep++)
            {
                result = MathNetTest(testData);
            }

            watch.Stop();

            // The timing covers all five repetitions, and CalculateScore divides by that total
            // time.
            if (result)
                cpuScore = CalculateScore(testData.Length, testRepeatCount, watch.Elapsed.TotalSeconds, scoreScaleFactor);

            // The reset is needed so the GPU timing does not add onto the CPU time; progress then
            // reports 60%.
            watch.Reset();

            ((BackgroundWorker)sender).ReportProgress(60);

            watch.Start();

            result = false;
            for (int rep = 0; rep < testRepeatCount; rep++)
            {
                result = CudaTest(testData);
            }

            watch.Stop();

            if (result)
                gpuScore = CalculateScore(testData.Length, testRepeatCount, watch.Elapsed.TotalSeconds, scoreScaleFactor);

            ((BackgroundWorker)sender).ReportProgress(100);

            // gpuScore is divided by cpuScore, which is converted to float to avoid integer
            // division.
            this.result = ((float)gpuScore) / cpuScore;

        }

        /// <summary>
        /// Score is values processed per second, scaled by scoreScaleFactor. For example,
        /// 10,000,000 values × 5 repetitions / 2.5 s × 0.001 = 20000.
        /// </summary>
        private static int CalculateScore(int length, int repeatCount, double time, double scoreScaleFactor)
        {
            return (int)((double)length * repeatCount / time * scoreScaleFactor);
        }

        private bool CudaTest(int[] data)
        {

            int FFTSize = Octave3D.FFT_BLOCK_SIZE_16[2];
            // The data is handled in chunks of ten FFT blocks, so each device transfer covers
            // FFTSize × 10 values.
            int blockCount = 10;


            // First define a Cuda context. In this example we use the device with id 0.
            using CudaContext ctx = new CudaContext(0, false);

            // Now allocate some device memory for the input

            CUdeviceptr deviceInput =
                ctx.AllocateMemory((SizeT)(FFTSize * blockCount * cuFloatReal.SizeOf));

            // The output buffer holds one complex value for each input value, matching the size of
            // draftAudioBufferCx.
            CUdeviceptr deviceOutput =
               ctx.AllocateMemory((SizeT)(FFTSize * blockCount * cuFloatComplex.SizeOf));

            int i = 0;
            while (i < data.Length)
            {
                // The buffer is allocated fresh for each chunk, so a final partial chunk is
                // zero-padded after the copied values.
                int[] audioBuffer = new int[FFTSize * blockCount];
                Array.Copy(data, i, audioBuffer, 0, Min(FFTSize * blockCount, data.Length - i));

                cuFloatReal[] realAudioBuffer =
                    new cuFloatReal[FFTSize * blockCount];

                for (int cnt = 0; cnt < audioBuffer.Length; cnt++)
                {
                    cuFloatReal real = new cuFloatReal();
                    real.real = audioBuffer[cnt];
                    realAudioBuffer[cnt] = real;
                }

                // The input is copied to the device before the output is read back into the host
                // array.
                ctx.CopyToDevice(deviceInput, realAudioBuffer);

                cuFloatComplex[] draftAudioBufferCx =
                    new cuFloatComplex[realAudioBuffer.Length];

                ctx.CopyToHost(draftAudioBufferCx, deviceOutput);

                // Holds one set of band values for each of the blockCount blocks, using the
                // overload that takes the block count and FFT size.
                double[] bands = new double[freqBands.Length * blockCount];

                Octave3D.ExtractFreqBandsFromSpectrum(draftAudioBufferCx,
                    freqScale,
                    ref bands, blockCount, FFTSize,
                    freqBands);


                // Device memory is reused by every chunk and freed after the loop; the using
                // declaration then disposes the context.
                i += FFTSize * blockCount;
            }

            ctx.FreeMemory(deviceInput);
            ctx.FreeMemory(deviceOutput);

            return true;
        }

        /// <summary>
        /// Makes a CPU pass over the same data in single FFTSize blocks, giving the baseline for
        /// the score ratio.
        /// </summary>
        private bool MathNetTest(int[] data)
        {
            int FFTSize = Octave3D.FFT_BLOCK_SIZE_16[2];

            int i = 0;
            while (i < data.Length)
            {
                int[] audioBuffer = new int[FFTSize];
                Array.Copy(data, i, audioBuffer, 0, Min(FFTSize, data.Length - i));
 
                // Each integer sample becomes a complex value with zero imaginary part.
                Complex[] cpxSignal =
                    new Complex[FFTSize];

                for (int cnt = 0; cnt < audioBuffer.Length; cnt++)
                {
                    Complex cpx = new Complex(audioBuffer[cnt], 0);
                    cpxSignal[cnt] = cpx;
                }

                // Fourier.Forward transforms cpxSignal in place, so the next call reads the
                // spectrum from the same array.
                Fourier.Forward(cpxSignal);

                double[] bands = new double[freqBands.Length];

                Octave3D.ExtractFreqBandsFromSpectrum(cpxSignal,
                    freqScale,
                    ref bands,
                    freqBands);


                i += FFTSize;
            }

            // Returns true once every block has been processed, which lets bw_DoWork record
            // cpuScore.
            return true;
        }


    }
}
