// Stand-in for OpenCvSharp's Mat on machines without DirectShow: a 640x480 colour frame in BGR
// order, as a camera delivers it. Each read puts a new array in place, so a reader on another
// thread keeps a whole frame.
using System;

namespace OpenCvSharp
{
    public class Mat : IDisposable
    {
        internal const int Width = 640, Height = 480;

        /// <summary>
        /// The pixels row by row, three bytes each; null while the Mat is empty.
        /// </summary>
        internal volatile byte[] Data;

        public bool Empty() => Data == null;

        public Mat Clone()
        {
            byte[] data = Data;
            return new Mat { Data = (byte[])data?.Clone() };
        }

        public void Dispose() => Data = null;
    }
}
