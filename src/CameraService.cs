using System;
using OpenCvSharp;

namespace CameraApp
{
    public class CameraService : IDisposable
    {
        private VideoCapture _capture;
        private Mat _frame;

        /// <summary>
        /// 当前摄像头索引，0 为默认
        /// </summary>
        public int CameraIndex { get; private set; }

        /// <summary>
        /// This is false after CloseCamera, because _capture becomes null.
        /// </summary>
        public bool IsOpened => _capture != null && _capture.IsOpened();

        public CameraService(int cameraIndex = 0)
        {
            this.CameraIndex = cameraIndex;
            _frame = new Mat();
        }

        /// <summary>
        /// 初始化并打开摄像头
        /// </summary>
        public bool OpenCamera()
        {
            // If the capture is already open it is reused, and CameraIndex changes take effect
            // only through ChangeCamera.
            if (IsOpened) return true;

            // 重载构造方法支持自定义设备索引和底层视图驱动
            _capture?.Dispose();
            _capture = new VideoCapture(CameraIndex, VideoCaptureAPIs.DSHOW);
            return _capture.IsOpened();
        }

        /// <summary>
        /// 切换摄像头索引
        /// </summary>
        public bool ChangeCamera(int newIndex)
        {
            CloseCamera();
            CameraIndex = newIndex;
            // CloseCamera already disposed and nulled the previous Mat, so a new one is required
            // before reading.
            _frame = new Mat();  // 重置画面帧 Mat 对象，防止画面缓存冲突
            return OpenCamera();
        }

        /// <summary>
        /// 捕获单帧画面
        /// </summary>
        public Mat CaptureFrame()
        {
            if (!IsOpened && !OpenCamera()) return null;
            // This can reopen the camera on its own, and then needs a new Mat, since CloseCamera
            // disposed and nulled the previous one.
            if (_frame == null) _frame = new Mat();
            _capture.Read(_frame);
            // The returned Mat is the shared buffer that the next read overwrites. Callers must
            // not dispose it, and should copy it to keep it.
            return _frame.Empty() ? null : _frame;
        }

        /// <summary>
        /// 抓拍当前单帧画面并直接保存至文件系统
        /// </summary>
        public bool SaveSnapshot(string savePath)
        {
            Mat frame = CaptureFrame();
            if (frame == null || frame.Empty()) return false;
            // The frame is cloned so the write uses its own copy rather than the shared read
            // buffer.
            using (Mat cloneMat = frame.Clone())
            {
                // OpenCvSharp 自动识别图片格式后缀将数据保存到硬盘
                return Cv2.ImWrite(savePath, cloneMat);
            }
        }

        /// <summary>
        /// 彻底释放摄像头句柄资源
        /// </summary>
        public void CloseCamera()
        {
            if (_capture != null)
            {
                _capture.Release();
                _capture.Dispose();
                _capture = null;
            }
            if (_frame != null)
            {
                _frame.Dispose();
                _frame = null;
            }
        }

        public void Dispose()
        {
            CloseCamera();
        }
    }
}
