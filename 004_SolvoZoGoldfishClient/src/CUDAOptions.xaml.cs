/*
 * Benchmarks a CPU Fourier transform (Math.NET) against a GPU one (ManagedCuda cuFFT) on the same
 * random data, and lets the user switch graphics-card processing on or off; the choice is saved to
 * settings.xml when the window closes. On load, a background worker checks OS support and the CUDA
 * libraries, and its completion handler disables the controls if they are not ready. The benchmark
 * button starts a second worker. That worker builds shared frequency-band tables, times five runs
 * of each test, and stores two scores and their ratio in fields. The completion handler then reads
 * those fields on the UI thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Windows;
using ManagedCuda;
using ManagedCuda.BasicTypes;
using ManagedCuda.CudaFFT;
using ManagedCuda.VectorTypes;
using MathNet.Numerics.IntegralTransforms;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using System.ComponentModel;
using SolvoZo.GUILibrary.Helper;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Goldfish.Client;
using SolvoZo.Goldfish.Client.Helper;
using SolvoZo.Goldfish.Client.Measurement;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary;

namespace SolvoZo.Goldfish.Client {
	public partial class CUDAOptions : Window {
        /// <summary>
        /// Written by bwLoad_DoWork on the worker thread and read only in
        /// bwLoad_RunWorkerCompleted, after the worker has finished.
        /// </summary>
        private bool cudaReady;
        private SolvoZo.GUILibrary.ProgressPopup progress;
        private GoldfishCore core;

        /// <summary>
        /// The checkbox is loaded from the core's Settings object, which is the same object written
        /// back when the window closes.
        /// </summary>
        public CUDAOptions(GoldfishCore core) {
			this.InitializeComponent();
            this.core = core;
        }

        private void button2_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        protected override void OnSourceInitialized(EventArgs e) {
            base.OnSourceInitialized(e);
            GlassHelper.AllGlass(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            this.Title = SolvoZo.Goldfish.Languages.Language.GraphicsCardOptions;
            this.btnClose.Content = Squid.Languages.Language.OK;
            this.chkEnableCUDA.Content = SolvoZo.Goldfish.Languages.Language.EnableGraphicsCard;
            this.grpComparison.Header = SolvoZo.Goldfish.Languages.Language.CPUGPUComparison;
            this.btnBenchmark.Content = SolvoZo.Goldfish.Languages.Language.RunBenchmark;
            this.txtResCpu.Text = "";
            this.txtResGpu.Text = "";
            this.txtResult.Text = "";
            this.chkEnableCUDA.IsChecked = this.core.Settings.EnableCUDA;
            // The popup stays up with an indeterminate value of -1 until the library check
            // finishes; it is shown after the worker starts and closed by
            // bwLoad_RunWorkerCompleted.
            this.progress = new ProgressPopup("NoiseTools");
            this.progress.Status = SolvoZo.Goldfish.Languages.Language.Downloading;
            this.progress.Progress = -1;

            BackgroundWorker bwLoad = new BackgroundWorker();
            bwLoad.DoWork += bwLoad_DoWork;
            bwLoad.RunWorkerCompleted += bwLoad_RunWorkerCompleted;
            bwLoad.RunWorkerAsync();

            this.progress.Show();
        }

        private void bwLoad_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            this.progress.Close();

            // When the OS or library check fails, both the checkbox and the benchmark are locked
            // so a CUDA test can never start; the same message is shown whatever the cause.
            if (!this.cudaReady) {
                this.chkEnableCUDA.IsEnabled = false;
                this.btnBenchmark.IsEnabled = false;
                this.txtResult.Text = "Only supported on 64bit Operating Systems";
            }
        }

        private void bwLoad_DoWork(object sender, DoWorkEventArgs e) {
            this.cudaReady = false;
            // CheckLibraries runs only when CudaHelper reports the OS as supported; otherwise the
            // flag stays false.
            if (CudaHelper.IsOSSupported) {
                this.cudaReady = CudaHelper.CheckLibraries();
            }
        }

        void Window_Closing(object sender, CancelEventArgs e) {
			// The checkbox state is copied into the shared settings before saving, so the core
			// sees the choice even if writing the file fails.
			this.core.Settings.EnableCUDA = (bool)this.chkEnableCUDA.IsChecked;
			// IO and access errors are swallowed so a failed write never blocks the window from
			// closing.
			try {
				XmlSerializer xmlser = new XmlSerializer( typeof( Settings ) );
				// StreamWriter overwrites any existing settings.xml with the full serialized
				// Settings object.
				StreamWriter sw = new StreamWriter( GoldfishCore.MAIN_PATH + "settings.xml" );
				xmlser.Serialize( sw, this.core.Settings );
				sw.Close();
				sw.Dispose();
			} catch ( IOException ) {
			} catch ( UnauthorizedAccessException ) {
			}
		}

        /// <summary>
        /// Filled by bw_DoWork on the worker thread and shown by bw_RunWorkerCompleted;
        /// btnBenchmark_Click zeroes them first so a failed run cannot show numbers from an earlier
        /// one.
        /// </summary>
        private int cpuScore;
        private int gpuScore;
        private float result;

        private void btnBenchmark_Click(object sender, RoutedEventArgs e) {
            // Both buttons stay disabled until bw_RunWorkerCompleted, so the window cannot close
            // or start a second benchmark while the worker is still writing the shared fields.
            this.btnBenchmark.IsEnabled = false;
            this.btnClose.IsEnabled = false;
            this.cpuScore = 0;
            this.gpuScore = 0;
            this.result = 0;
            this.Cursor = System.Windows.Input.Cursors.Wait;
            this.progressBar1.Value = 0;
            this.progressBar1.Visibility = Visibility.Visible;

            BackgroundWorker bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.DoWork += bw_DoWork;
            bw.RunWorkerCompleted += bw_RunWorkerCompleted;
            bw.ProgressChanged += bw_ProgressChanged;

            bw.RunWorkerAsync();
        }

        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            this.progressBar1.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// A ratio above one turns the graphics card on and shows it to one decimal, e.g. 2.5
        /// gives "2.5x"; otherwise it is turned off.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            this.txtResCpu.Text = String.Format(SolvoZo.Goldfish.Languages.Language.CPUScore, this.cpuScore);
            this.txtResGpu.Text = String.Format(SolvoZo.Goldfish.Languages.Language.GPUScore, this.gpuScore);
            if (this.result > 1) {
                this.chkEnableCUDA.IsChecked = true;
                this.txtResult.Text = String.Format(SolvoZo.Goldfish.Languages.Language.GraphicsCardFaster, this.result.ToString("0.0") + "x");
            } else {
                this.chkEnableCUDA.IsChecked = false;
                this.txtResult.Text = String.Format(SolvoZo.Goldfish.Languages.Language.GraphicsCardSlower, "");
            }
            this.btnBenchmark.IsEnabled = true;
            this.btnClose.IsEnabled = true;
            this.Cursor = System.Windows.Input.Cursors.Arrow;
            this.progressBar1.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Band edges and per-bin frequencies are computed once per benchmark in bw_DoWork and read
        /// by both tests, so CPU and GPU do the same band-extraction work.
        /// </summary>
        private double[] freqBands;
        private double[] freqScale;

        private void bw_DoWork(object sender, DoWorkEventArgs e) {
            // Preloading happens before any stopwatch starts, so its time falls outside both
            // scores.
            CudaHelper.PreloadLibraries();

            Stopwatch sw = new Stopwatch();
            double scoreScaleFactor = 0.001;
            int testRepeatCount = 5;
            Random random = new Random();
            // Ten million random non-negative ints are the shared input for both tests; a fresh
            // set is drawn on every click.
            int[] data = new int[10000000];
            for (int i = 0; i < data.Length; i++) { data[i] = random.Next(int.MaxValue); }
            int maxNd = 0;
            // maxNd climbs until FCtoFT(NtoFC(maxNd)) reaches half the data length, then steps
            // back one, leaving the last index whose value is below that half.
            while (Octave3D.FCtoFT(Octave3D.NtoFC(maxNd)) < data.Length / 2) { maxNd++; }
            maxNd--;
            int minNd = 0;
            // minNd counts down from 0 until NtoFC drops to 100 or below, so it is never positive.
            while (Octave3D.NtoFC(minNd) > 100) { minNd--; }
            // One slot per index from minNd to maxNd plus one for the final edge; e.g. minNd = -3
            // and maxNd = 5 give 10 slots, with slots 0 to 8 filled by the loop and slot 9 by f2.
            this.freqBands = new double[maxNd - minNd + 2];
            for (int Nd = minNd; Nd <= maxNd; Nd++) {
                double f = Octave3D.FCtoFB(Octave3D.NtoFC(Nd));
                // Offsetting by -minNd maps minNd to slot 0.
                this.freqBands[Nd + (0 - minNd)] = f;
            }
            double f2 = Octave3D.FCtoFT(Octave3D.NtoFC(maxNd));
            this.freqBands[this.freqBands.Length - 1] = f2;
            // Math.NET returns the frequency of each of the N bins for a sampling rate equal to
            // the data length.
            this.freqScale =
                Fourier.FrequencyScale(Octave3D.FFT_BLOCK_SIZE_16[2], data.Length);
            (sender as BackgroundWorker).ReportProgress(20);

            sw.Start();
            bool success = false;
            // Only the last repetition's return value decides success; an exception instead ends
            // DoWork and goes straight to the completion handler with the scores as they stand.
            for (int i = 0; i < testRepeatCount; i++) {
                success = this.MathNetTest(data);
            }
            sw.Stop();
            if (success)
                this.cpuScore =
                    CalculateScore(data.Length, testRepeatCount, sw.Elapsed.TotalSeconds, scoreScaleFactor);
            sw.Reset();

            (sender as BackgroundWorker).ReportProgress(60);
            sw.Start();
            success = false;
            for (int i = 0; i < testRepeatCount; i++) {
                success = this.CudaTest(data);
            }
            sw.Stop();
            if (success)
                this.gpuScore =
                    CalculateScore(data.Length, testRepeatCount, sw.Elapsed.TotalSeconds, scoreScaleFactor);
            (sender as BackgroundWorker).ReportProgress(100);

            // A CPU score of 0 gives an infinite or NaN ratio; NaN fails the faster test and
            // counts as slower.
            this.result = ((float)this.gpuScore / (float)this.cpuScore);
        }

        /// <summary>
        /// Samples processed per second, scaled down; e.g. 10,000,000 samples × 5 runs in 2 seconds
        /// × 0.001 gives 25,000. The cast truncates toward zero.
        /// </summary>
        private static int CalculateScore(int length, int repeatCount, double time, double scoreScaleFactor) {
            return (int)((length * repeatCount) / time * scoreScaleFactor);
        }

        /// <summary>
        /// Processes the data on device 0 in chunks of batchCount blocks of N samples, so each FFT
        /// call transforms N × batchCount values at once. The context and plan are created on every
        /// call, so their setup time is part of each timed repetition. Returns true whenever no
        /// exception is thrown.
        /// </summary>
        private bool CudaTest(int[] data) {
            int N = Octave3D.FFT_BLOCK_SIZE_16[2];
            int batchCount = 10;

            using (CudaContext context = new CudaContext(0, false))
            using (CudaFFTPlan1D fft = new CudaFFTPlan1D(N, cufftType.R2C, batchCount)) {
            CUdeviceptr d_timeSignal = context.AllocateMemory(N * batchCount * cuFloatReal.SizeOf);
            CUdeviceptr d_freqSignal = context.AllocateMemory(N * batchCount * cuFloatComplex.SizeOf);

            for (var i = 0; i < data.Length; ) {
                // A new zeroed buffer per chunk means the final, shorter chunk is padded with
                // zeros up to the full batch.
                int[] leftOvers = new int[N * batchCount];
                Array.Copy(data, i, leftOvers, 0, Math.Min(N * batchCount, data.Length - i));
                cuFloatReal[] cudaLeftOvers = new cuFloatReal[N * batchCount];
                for (int j = 0; j < leftOvers.Length; j++) {
                    cuFloatReal cudaFloat = new cuFloatReal();
                    // Each int becomes the real part of a single-precision sample.
                    cudaFloat.real = leftOvers[j];
                    cudaLeftOvers[j] = cudaFloat;
                }
                context.CopyToDevice(d_timeSignal, cudaLeftOvers);

                fft.Exec(d_timeSignal, d_freqSignal);

                cuFloatComplex[] h_freqSignalNew = new cuFloatComplex[cudaLeftOvers.Length];
                context.CopyToHost(h_freqSignalNew, d_freqSignal);

                double[] results = new double[this.freqBands.Length * batchCount];
                // The band results are discarded; the call makes the timing include band
                // extraction as well as the transform.
                Octave3D.ExtractFreqBandsFromSpectrum(h_freqSignalNew, this.freqScale, ref results, batchCount, N, this.freqBands);

                i += N * batchCount;
            }
            context.FreeMemory(d_timeSignal);
            context.FreeMemory(d_freqSignal);
            fft.Dispose();
            }

            return true;
        }

        /// <summary>
        /// CPU counterpart of CudaTest. It handles one N-sample block at a time, zero-padded at the
        /// end, converted to complex values with a zero imaginary part and transformed in place by
        /// Math.NET. Returns true unless an exception is thrown; band results are discarded as in
        /// CudaTest.
        /// </summary>
        private bool MathNetTest(int[] data) {
            int N = Octave3D.FFT_BLOCK_SIZE_16[2];

            for (var i = 0; i < data.Length; ) {
                int[] leftOvers = new int[N];
                Array.Copy(data, i, leftOvers, 0, Math.Min(N, data.Length - i));
                Complex[] complexSignal = new Complex[N];
                for (int j = 0; j < leftOvers.Length; j++) {
                    Complex complexFloat = new Complex(leftOvers[j], 0);
                    complexSignal[j] = complexFloat;
                }
                Fourier.Forward(complexSignal);

                double[] results = new double[this.freqBands.Length];
                Octave3D.ExtractFreqBandsFromSpectrum(complexSignal, this.freqScale, ref results, this.freqBands);

                i += N;
            }

            return true;
        }
    }
}
