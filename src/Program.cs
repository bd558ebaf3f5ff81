using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using OpenCvSharp;

namespace CameraApp
{
    public static class OpenCVCameraScanner
    {
        /// <summary>
        /// 获取系统中所有可访问的摄像头物理索引列表 (安全探测)
        /// </summary>
        public static List<int> GetAvailableCameraIndices()
        {
            // Probes indices 0 to 5 and returns the ones that opened, in ascending order. It stops
            // at the first exception, and at the first failure after an unbroken run of successes
            // from 0. An empty list means index 0 did not open or the probe threw.
            var availableIndices = new List<int>();
            
            // 我们探测索引 0 到 5，出现中断时停止探测，极大地提升速度
            for (int i = 0; i < 6; i++)
            {
                try
                {
                    // Dispose() 确保探测后立即释放摄像头句柄
                    using (var capture = new VideoCapture(i, VideoCaptureAPIs.DSHOW))
                    {
                        if (capture.IsOpened())
                        {
                            availableIndices.Add(i);
                        }
                        else
                        {
                            // 如果之前的索引都能打开而当前索引打不开，通常就不用继续探测后续索引了
                            if (i > 0 && availableIndices.Count == i)
                            {
                                // Reached only when every index from 0 to i-1 opened. For example,
                                // with 0 and 1 open and 2 closed, probing stops and returns [0,
                                // 1].
                                break;
                            }
                        }
                    }
                }
                catch
                {
                    // 探测异常则立即中断
                    break;
                }
            }
            return availableIndices;
        }
    }

    static class Program
    {
        // 程序输出照片保存路径
        private static string photoPath = "webcam_test_capture.jpg";
        /// <summary>
        /// This is relative to the working directory unless the "s" mode passes a path for it.
        /// </summary>
        private static string indexSavePath = "cameraIndex.txt";

        // 指定的摄像头索引 (默认0)
        private static int cameraIndex = 0;
        
        // 是否启动为无界面静默拍照模式
        private static bool hiddenMode = false;

        // 无界面模式下摄像头热机采集延迟时间(毫秒），请合理配置
        private static int webcamSleep = 3000;

        [STAThread]
        static void Main(string[] args)
        {
            // These must run before any form is created, and the window is created only after
            // parsing.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 1. 解析命令行参数
            ParseArguments();

            // 2. 初始化本地日志记录器 (存放在照片路径的上上级目录中)
            SimpleFileLogger.Initialize(logPath);
            // The logger is initialized before this, so in the hidden mode these lines land next
            // to the photo's grandparent directory.
            SimpleFileLogger.Log("Webcam App started(CV)...");
            SimpleFileLogger.Log("parameters: " + string.Join(", ", args));

            // 3. 执行业务分支
            if (hiddenMode)
            {
                ExecuteSilentCapture();
            }
            else
            {
                Application.Run(new MainForm(cameraIndex, photoPath, indexSavePath));
            }
        }

        /// <summary>
        /// 参数解析逻辑
        /// </summary>
        private static void ParseArguments()
        {
            // GetCommandLineArgs includes the executable at [0], so 4 elements means 3 user
            // arguments. Any other count keeps all the defaults and opens the window.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length == 4)
            {
                // Mode：Hide webcam popup and exit automatically, example: webcamapp.exe 15000 test.jpg 1 
                webcamSleep = getWebCamSleep(args[1]);
                photoPath = args[2];
                if (int.TryParse(args[3], out int rawIndex))
                {
                    // User input is 1-based. "1" maps to 0, and "0" maps to -1 and is bumped back
                    // to 0. A negative input such as "-3" still gives -4.
                    cameraIndex = rawIndex - 1; //rawIndex start from 1
                    if (cameraIndex < 0) cameraIndex++; //special process
                }
                hiddenMode = true;
            }
            else if (args.Length == 5 && args[1].ToLower() == "s")
            {
                // Mode：Show webcam popup, can choose webcam, and save exit status
                photoPath = args[2];
                if (int.TryParse(args[3], out int rawIndex))
                {
                    cameraIndex = rawIndex - 1; //rawIndex start from 1
                    if (cameraIndex < 0) cameraIndex++; //special process
                }
                indexSavePath = args[4];
                hiddenMode = false;
            }

            // An empty photo path leaves logPath empty, so the logger keeps its default file in
            // the working directory.
            if (photoPath.Length > 0)
            {
                logPath = GetParentDirectoryOfFile(photoPath);
            }
        }

        private static string logPath = "";

        /// <summary>
        /// 执行静默后台抓取逻辑
        /// </summary>
        private static void ExecuteSilentCapture()
        {
            // 静默抓拍模式
            SimpleFileLogger.Log("CaptureAndExit, capture video image automatically, photoPath: " + photoPath);

            // Dispose closes the capture even when opening fails. If the camera does not open,
            // nothing is saved and no error is logged here.
            using (var cameraService = new CameraService(cameraIndex))
            {
                if (cameraService.OpenCamera())
                {
                    // The camera is given this warm-up time before the single frame is read.
                    Thread.Sleep(webcamSleep);
                    cameraService.SaveSnapshot(photoPath);
                }
            }
        }

        private static int getWebCamSleep(string str)
        {
            int.TryParse(str, out int sleep);
            if (sleep < 1000 || sleep > 15000) sleep = 3000;
            return sleep;
        }

        /// <summary>
        /// Returns two levels up from a file path, or one level if only one exists. For example,
        /// C:\Data\Logs\test.log gives C:\Data, and C:\test.jpg gives C:\. A bare file name gives
        /// an empty string.
        /// </summary>
        public static string GetParentDirectoryOfFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return string.Empty;
            }

            try
            {
                // 1. 获取文件 C:\Data\Logs\test.log --> C:\Data\Logs
                string fileDir = Path.GetDirectoryName(filePath);

                if (string.IsNullOrWhiteSpace(fileDir))
                {
                    return string.Empty;
                }
                // 2. 获取 C:\Data\Logs --> C:\Data
                string grandparentDir = Path.GetDirectoryName(fileDir);

                // GetDirectoryName returns null for a root such as C:\, so fileDir is used then.
                return grandparentDir ?? fileDir; // 如果上一级是根目录则返回原路径
            }
            catch (Exception ex)
            {
                Console.WriteLine("Get grandfather directory failed: " + ex.Message);
                return string.Empty;
            }
        }
    }
}
