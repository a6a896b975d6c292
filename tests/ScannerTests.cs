using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using MIScan_Csharp;
using MIScanClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The MIScan library and the Scanner over the device stand-in, as the service joins them.
    /// </summary>
    public class ScannerTests
    {
        [Fact]
        public void ConnectedDeviceIsFoundAndInitialised()
        {
            Scanner scanner = new Scanner();
            string error = "";

            Assert.Equal(0, scanner.GetConnectedDeviceList(ref error));
            Assert.Equal("Connected Device :MIS100V2", error);
            Assert.Equal(0, scanner.Init(ref error));
            Assert.Equal("Device Initialized", error);
            Assert.Equal("MIS100V2", scanner.deviceInfo.Model);
            Assert.Equal(640, scanner.deviceInfo.Width);
            Assert.Equal(480, scanner.deviceInfo.Height);
            Assert.NotEmpty(scanner.deviceInfo.SerialNo);
        }

        [Fact]
        public void CaptureReturnsTheFrameAndGetImageTheSame()
        {
            byte[] frame = Frames.Show(300, 200, 50);
            Scanner scanner = new Scanner();
            string error = "";
            byte[] bitmap = null, image;
            int quality = 0;
            Assert.Equal(0, scanner.Init(ref error));

            Assert.Equal(0, scanner.CaptureIrisData(false, 5000, ref error, ref bitmap, ref quality));
            Assert.Equal("Success", error);
            Assert.True(quality > 0);
            using (Image captured = Image.FromStream(new MemoryStream(bitmap)))
            {
                Assert.Equal(new Size(640, 480), captured.Size);
            }

            Assert.Equal(0, scanner.GetImage(0, out image, ref error));
            Assert.Equal(frame, image);
        }

        [Fact]
        public void CaptureWithNoFrameTimesOut()
        {
            Frames.Hide();
            Scanner scanner = new Scanner();
            string error = "";
            byte[] bitmap = null;
            int quality = 0;
            Assert.Equal(0, scanner.Init(ref error));

            Assert.NotEqual(0, scanner.CaptureIrisData(false, 300, ref error, ref bitmap, ref quality));
            Assert.Equal("Capture timeout", error);
            Assert.Null(bitmap);
        }

        [Fact]
        public void StartCaptureRaisesPreviewThenCompletionWithTheCentre()
        {
            Frames.Show(400, 260, 45);
            MIScan miScan = new MIScan();
            BRIRATEC_DEVICE_INFO info = new BRIRATEC_DEVICE_INFO();
            Assert.Equal(0, miScan.Init("MIS100V2", ref info));
            int previews = 0;
            CaptureData completed = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // Handlers that throw must not take the native caller, or the process, down.
            miScan.OnPreview += data => { Interlocked.Increment(ref previews); throw new InvalidOperationException("preview handler"); };
            miScan.OnCaptureCompleted += data => { completed = data; done.Set(); throw new InvalidOperationException("completion handler"); };

            Assert.Equal(0, miScan.StartCapture(5000, 10));
            Assert.True(done.WaitOne(10000));
            Thread.Sleep(500);

            Assert.True(previews > 0);
            Assert.Equal(0, completed.ErrorCode);
            Assert.NotNull(completed.AutoCaptureBitmap);
            Assert.True(completed.Quality >= 10);
            Assert.Equal(400, completed.X);
            Assert.Equal(260, completed.Y);
            Assert.InRange(completed.R, 43, 47);
            // The bitmap is still whole once the callback has returned.
            using (MemoryStream saved = new MemoryStream())
            {
                completed.AutoCaptureBitmap.Save(saved, ImageFormat.Bmp);
                Assert.Equal(new Size(640, 480), Image.FromStream(saved).Size);
            }
        }

        [Fact]
        public void MatchScoresTheSameFrameAboveAnother()
        {
            MIScan miScan = new MIScan();
            byte[] frame = Frames.Make(320, 240, 40);
            int same, other;

            Assert.Equal(0, miScan.MatchIrisData(frame, frame, out same));
            Assert.Equal(0, miScan.MatchIrisData(frame, Frames.Make(150, 120, 70), out other));
            Assert.True(same > other);
            Assert.NotEqual(0, miScan.MatchIrisData(frame, new byte[100], out other));
        }
    }
}
