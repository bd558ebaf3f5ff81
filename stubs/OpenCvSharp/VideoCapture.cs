// Stand-in for OpenCvSharp's camera capture on machines without DirectShow. It serves STUB_CAMERAS
// cameras (default 2) at indices 0..N-1, or at the indices it lists ("0,2"); each frame is drawn from
// its camera's index and a frame count.
using System;
using System.Threading;

namespace OpenCvSharp
{
    public enum VideoCaptureAPIs
    {
        DSHOW = 700
    }

    public class VideoCapture : IDisposable
    {
        private readonly int _index;
        private volatile bool _opened;
        private int _frameCount;

        public VideoCapture(int index, VideoCaptureAPIs apiPreference)
        {
            _index = index;
            string setting = Environment.GetEnvironmentVariable("STUB_CAMERAS") ?? "";
            if (setting.Contains(",")) _opened = Array.IndexOf(setting.Split(','), index.ToString()) >= 0;
            else _opened = index >= 0 && index < (int.TryParse(setting, out int cameras) ? cameras : 2);
        }

        public bool IsOpened() => _opened;

        /// <summary>
        /// Fills the Mat with a new frame: the camera's own colour, and a bright square that moves a
        /// step to the right with every frame.
        /// </summary>
        public bool Read(Mat image)
        {
            if (!_opened) return false;
            int frame = Interlocked.Increment(ref _frameCount);
            byte[] colour = { (byte)(40 + 53 * _index), (byte)(120 + 101 * _index), (byte)(200 + 151 * _index) };
            int left = frame * 8 % (Mat.Width - 100);
            var data = new byte[Mat.Width * Mat.Height * 3];
            for (int y = 0; y < Mat.Height; y++)
            {
                for (int x = 0; x < Mat.Width; x++)
                {
                    bool square = y >= 190 && y < 290 && x >= left && x < left + 100;
                    int p = (y * Mat.Width + x) * 3;
                    for (int c = 0; c < 3; c++) data[p + c] = square ? (byte)255 : colour[c];
                }
            }
            image.Data = data;
            return true;
        }

        public void Release() => _opened = false;

        public void Dispose() => Release();
    }
}
