using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using OpenCvSharp.Extensions;
using Xunit;

namespace CameraApp.Tests
{
    /// <summary>
    /// The jobs of ../shared/JOBS.md: silent capture through the built webcamapp.exe, the window as
    /// Program.Main runs it. STUB_CAMERAS picks how many stand-in cameras there are.
    /// </summary>
    public class JobTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "webcamapp-" + Guid.NewGuid().ToString("N"))).FullName;

        public JobTests()
        {
            SimpleFileLogger.Initialize(_dir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STUB_CAMERAS", null);
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void SilentCapture_SavesThatCamerasFrameAndLogsInTheGrandparentFolder()
        {
            Assert.Equal(0, Start("2", "1000", "out/a/b/p.jpg", "2"));
            using (var photo = new Bitmap(Path.Combine(_dir, "out/a/b/p.jpg")))
            {
                Assert.Equal(new Size(640, 480), photo.Size);
                Color expected = CameraColour(1), actual = photo.GetPixel(5, 5);
                Assert.True(Math.Abs(expected.R - actual.R) + Math.Abs(expected.G - actual.G) + Math.Abs(expected.B - actual.B) < 20);
            }
            Assert.Contains("Webcam App started(CV)...", File.ReadAllText(Path.Combine(_dir, "out/a/cameraapp.log")));
        }

        [Fact]
        public void SilentCapture_OutOfRangeWarmUpWaits3sAndABareNameLogsInTheWorkingFolder()
        {
            var watch = Stopwatch.StartNew();
            Assert.Equal(0, Start("2", "20000", "p.jpg", "1"));
            Assert.InRange(watch.Elapsed.TotalSeconds, 3, 15);
            Assert.True(File.Exists(Path.Combine(_dir, "p.jpg")));
            Assert.Contains("parameters: 20000, p.jpg, 1", File.ReadAllText(Path.Combine(_dir, "cameraapp.log")));
        }

        [Fact]
        public void SilentCapture_WithNoCameraSavesNothingAndExits()
        {
            Assert.Equal(0, Start("0", "1000", "p.jpg", "1"));
            Assert.False(File.Exists(Path.Combine(_dir, "p.jpg")));
        }

        [Fact]
        public void Log_PastTenMegabytesIsEmptiedAndRestarted()
        {
            string log = Path.Combine(_dir, "cameraapp.log");
            File.WriteAllText(log, new string('x', 10 * 1024 * 1024 + 1));
            SimpleFileLogger.Log("after");
            string[] lines = File.ReadAllLines(log);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("Log file cleared due to size limit (10MB) reached", lines[0]);
            Assert.EndsWith(" - after", lines[1]);
        }

        [Fact]
        public void Preview_ListsTheCamerasAndShowsMovingFramesOfTheFirst()
        {
            var squares = new HashSet<int>();
            RunWindow(0, Steps);
            Assert.True(squares.Count > 1, "the preview does not move");

            IEnumerable<object> Steps(MainForm form)
            {
                Assert.Equal(new[] { "Camera Hardware (Device 1)", "Camera Hardware (Device 2)" }, List(form).Items.Cast<object>().Select(i => i.ToString()));
                while (squares.Count < 2)
                {
                    yield return null;
                    if (Preview(form) == null) continue;
                    Assert.Equal(CameraColour(0), Preview(form).GetPixel(5, 5));
                    squares.Add(Enumerable.Range(0, 640).First(x => Preview(form).GetPixel(x, 240).ToArgb() == Color.White.ToArgb()));
                }
            }
        }

        [Theory]
        [InlineData("2", 1)]
        [InlineData("0,2", 2)] // the second entry is device 3 when device 2 is missing
        public void SwitchCamera_RestartsThePreviewOnThatCamera(string cameras, int device)
        {
            Environment.SetEnvironmentVariable("STUB_CAMERAS", cameras);
            RunWindow(0, Steps);

            IEnumerable<object> Steps(MainForm form)
            {
                while (Preview(form) == null) yield return null;
                List(form).SelectedIndex = 1;
                while (Preview(form).GetPixel(5, 5) != CameraColour(device)) yield return null;
            }
        }

        [Fact]
        public void Capture_SavesTheFrameShowsTheMessageAndLogs()
        {
            string photo = Path.Combine(_dir, "shot.jpg");
            RunWindow(0, Steps, photo);
            using (var saved = new Bitmap(photo))
                Assert.Equal(new Size(640, 480), saved.Size);
            Assert.Contains("Capture video image successfully, path: " + photo, File.ReadAllText(Path.Combine(_dir, "cameraapp.log")));
            using (var camera = new CameraService(0))
            {
                camera.CloseCamera();
                Assert.True(camera.SaveSnapshot(photo), "no capture after the camera was closed");
            }

            IEnumerable<object> Steps(MainForm form)
            {
                while (Preview(form) == null) yield return null;
                Click(form, "Capture Image");
                foreach (object step in CloseMessageBox(form, "Prompt")) yield return step;
            }
        }

        [Fact]
        public void Ok_WritesTheChosenCameraAndExits()
        {
            RunWindow(0, Steps);
            Assert.Equal("2 : Camera Hardware (Device 2)", File.ReadAllText(Path.Combine(_dir, "index.txt")));

            IEnumerable<object> Steps(MainForm form)
            {
                List(form).SelectedIndex = 1;
                Click(form, "OK");
                while (true) yield return null;
            }
        }

        [Fact]
        public void Cancel_ExitsWithoutAnIndexFile()
        {
            RunWindow(0, Steps);
            Assert.False(File.Exists(Path.Combine(_dir, "index.txt")));

            IEnumerable<object> Steps(MainForm form)
            {
                while (Preview(form) == null) yield return null;
                Click(form, "Cancel");
                while (true) yield return null;
            }
        }

        [Theory]
        [InlineData("2", 1, 1)]
        [InlineData("0,2", 2, 2)] // device 3 is the second entry when device 2 is missing
        [InlineData("2", 4, 0)] // a camera that is not detected falls back to the first
        public void SelectionMode_PreviewsTheGivenCameraAndOkWritesItsIndexFile(string cameras, int cameraIndex, int device)
        {
            Environment.SetEnvironmentVariable("STUB_CAMERAS", cameras);
            string entry = $"Camera Hardware (Device {device + 1})";
            RunWindow(cameraIndex, Steps);
            Assert.Equal($"{device + 1} : {entry}", File.ReadAllText(Path.Combine(_dir, "index.txt")));

            IEnumerable<object> Steps(MainForm form)
            {
                Assert.Equal(entry, List(form).SelectedItem);
                while (Preview(form) == null) yield return null;
                Assert.Equal(CameraColour(device), Preview(form).GetPixel(5, 5));
                Click(form, "OK");
                while (true) yield return null;
            }
        }

        [Fact]
        public void NoCamera_WindowSaysSoAndShowsTheError()
        {
            Environment.SetEnvironmentVariable("STUB_CAMERAS", "0");
            RunWindow(0, Steps);
            Assert.Contains("Open camera failed.", File.ReadAllText(Path.Combine(_dir, "cameraapp.log")));

            IEnumerable<object> Steps(MainForm form)
            {
                Assert.Equal(new object[] { "No Camera Detected" }, List(form).Items.Cast<object>());
                foreach (object step in CloseMessageBox(form, "Error")) yield return step;
            }
        }

        [Fact]
        public void ProbeIndices_ReturnsTheOpenIndicesInOrder()
        {
            Assert.Equal(new[] { 0, 1 }, OpenCVCameraScanner.GetAvailableCameraIndices());
            Environment.SetEnvironmentVariable("STUB_CAMERAS", "0");
            Assert.Empty(OpenCVCameraScanner.GetAvailableCameraIndices());
        }

        /// <summary>
        /// Runs webcamapp.exe in the test's folder with that many stand-in cameras, and returns its
        /// exit code.
        /// </summary>
        private int Start(string cameras, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "webcamapp.exe");
            var info = new ProcessStartInfo("mono", $"\"{exe}\" {string.Join(" ", args)}") { WorkingDirectory = _dir, UseShellExecute = false };
            info.EnvironmentVariables["STUB_CAMERAS"] = cameras;
            using (Process process = Process.Start(info))
            {
                Assert.True(process.WaitForExit(30000), "webcamapp.exe did not exit");
                return process.ExitCode;
            }
        }

        /// <summary>
        /// The one thread that runs the windows: Mono hands every async continuation of a window to
        /// the first thread that ran one, so all of them run there, as in the program.
        /// </summary>
        private static readonly BlockingCollection<Action> WindowThread = StartWindowThread();

        private static BlockingCollection<Action> StartWindowThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (Action run in work.GetConsumingEnumerable()) run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>
        /// Runs the window as Program.Main does, and takes one step of the script every 100 ms on its
        /// thread; the window is closed when the script ends.
        /// </summary>
        private void RunWindow(int cameraIndex, Func<MainForm, IEnumerable<object>> script, string photoPath = "p.jpg")
        {
            Exception error = null;
            var closed = new ManualResetEventSlim();
            WindowThread.Add(() =>
            {
                var form = new MainForm(cameraIndex, photoPath, Path.Combine(_dir, "index.txt"));
                IEnumerator<object> steps = script(form).GetEnumerator();
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    try
                    {
                        if (steps.MoveNext()) return;
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    timer.Stop();
                    form.Close();
                };
                timer.Start();
                Application.Run(form);
                timer.Dispose();
                closed.Set();
            });
            Assert.True(closed.Wait(30000), "the window did not close");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        private static Color CameraColour(int index)
        {
            using (var camera = new CameraService(index))
            using (Bitmap frame = BitmapConverter.ToBitmap(camera.CaptureFrame()))
                return frame.GetPixel(5, 5);
        }

        private static Bitmap Preview(MainForm form) => (Bitmap)form.Controls.OfType<PictureBox>().Single().Image;

        private static ComboBox List(MainForm form) => form.Controls.OfType<Panel>().Single().Controls.OfType<ComboBox>().Single();

        /// <summary>
        /// Clicks the button later on the window's thread, so that a message box it opens does not
        /// hold up the script.
        /// </summary>
        private static void Click(MainForm form, string text) =>
            form.BeginInvoke((Action)form.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single(b => b.Text == text).PerformClick);

        /// <summary>
        /// Waits for the message box over the window, checks its caption and closes it.
        /// </summary>
        private static IEnumerable<object> CloseMessageBox(MainForm form, string caption)
        {
            Form box;
            while ((box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form)) == null) yield return null;
            Assert.Equal(caption, box.Text);
            box.Close();
            yield return null;
        }
    }
}
