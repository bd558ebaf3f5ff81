using System;
using System.IO;

namespace CameraApp
{
    public static class SimpleFileLogger
    {
        private const string DefaultFileName = "cameraapp.log";

        public static void Initialize(string customPath)
        {
            lock (LockObj)
            {
                // A blank path keeps the current file, which defaults to cameraapp.log in the
                // working directory.
                if (string.IsNullOrWhiteSpace(customPath))
                {
                    return;
                }

                try
                {
                    // 如果传入的参数直接就是以 .log 结尾的物理文件路径，则直接使用
                    if (customPath.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                    {
                        LogFilePath = customPath;
                    }
                    else
                    {
                        // 传入的是目录路径，则使用目录里面的默认日志文件路径
                        LogFilePath = Path.Combine(customPath, DefaultFileName);
                    }

                    // 提取出最终日志文件所在的物理目录
                    string directory = Path.GetDirectoryName(LogFilePath);
                    if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Initialize log path failed: " + ex.Message + "，将回退使用默认路径。");
                    // On failure, logging falls back to the working directory rather than being
                    // disabled.
                    LogFilePath = DefaultFileName; // 降级方案
                }
            }
        }

        /// <summary>
        /// Every call opens, appends to and closes the file under a single lock, so concurrent
        /// callers write whole lines. Failures go to the console only.
        /// </summary>
        public static void Log(string message)
        {
            lock (LockObj)
            {
                try
                {
                    // 检查文件大小并在必要时清空
                    CheckLogFileSize();

                    using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                    {
                        string logEntry = string.Format("{0:yyyy-MM-dd HH:mm:ss} - {1}",
                            DateTime.Now, message);
                        writer.WriteLine(logEntry);
                    }
                }
                catch (Exception ex)
                {
                    // 静默失败，不影响主程序运行
                    Console.WriteLine($"Failed to write to log file: {ex.Message}");
                }
            }
        }

        public static void LogError(string message, Exception ex = null)
        {
            string fullMessage = "ERROR: " + message;
            if (ex != null)
            {
                fullMessage += "\nException: " + ex.GetType().Name +
                              "\nMessage: " + ex.Message +
                              "\nStack Trace: " + ex.StackTrace;
            }
            Log(fullMessage);
        }

        private static void CheckLogFileSize()
        {
            try
            {
                if (File.Exists(LogFilePath))
                {
                    FileInfo fileInfo = new FileInfo(LogFilePath);
                    if (fileInfo.Length > MaxLogSize)
                    {
                        // 清空日志文件
                        File.WriteAllText(LogFilePath, string.Empty);
                        // This re-enters Log on the same thread, which the lock allows. Because
                        // the file is now empty, the size check passes, so there is no further
                        // recursion.
                        Log("Log file cleared due to size limit (10MB) reached");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to check log file size: " + ex.Message);
            }
        }

        private static string LogFilePath = DefaultFileName;
        /// <summary>
        /// 10 * 1024 * 1024 = 10485760 bytes. When the file grows past this, it is truncated to
        /// empty rather than rotated.
        /// </summary>
        private static readonly long MaxLogSize = 10 * 1024 * 1024; // 10MB
        private static readonly object LockObj = new object();
    }
}
