using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OpenCvSharp;
using OpenCvSharp.Extensions;

namespace CameraApp
{
    public class MainForm : Form
    {
        /// <summary>
        /// The service is created in the constructor, so the parameterless constructor leaves it
        /// and the controls null.
        /// </summary>
        private CameraService _cameraService;
        private CancellationTokenSource _cts;

        private PictureBox pictureBox1;
        private Panel panelBottom;
        private ComboBox comboBox1;
        private Button btnCapture;
        private Button btnOk;
        private Button btnCancel;
        /// <summary>
        /// Guards pictureBox1.Image between the preview callback and the OK-button teardown, so the
        /// image is never disposed while it is being replaced.
        /// </summary>
        private readonly object lockObject = new object();

        // 配置参数
        private int _cameraIndex = 0;
        private string _photoPath = "";
        private readonly string _indexSavePath = "cameraIndex.txt";

        // 记录被识别出来的“物理摄像头”所在的逻辑索引 (0, 1, 2, ...)
        private List<int> _validCameraIndices = new List<int>();

        public MainForm()
        {
        }

        public MainForm(int cameraIndex, string photoPath, string indexSavePath)
        {
            _cameraIndex = cameraIndex;
            _photoPath = photoPath;
            _indexSavePath = indexSavePath;

            InitializeComponentLayout();
            _cameraService = new CameraService(_cameraIndex);
            this.Load += MainForm_Load;
        }

        private void InitializeComponentLayout()
        {
            this.Text = "Camera Capture";
            this.Width = 850;
            this.Height = 600;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(240, 240, 240);

            pictureBox1 = new PictureBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Black,
                SizeMode = PictureBoxSizeMode.Zoom
            };

            panelBottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 55,
                BackColor = Color.FromArgb(240, 240, 240)
            };

            comboBox1 = new ComboBox
            {
                Width = 220,
                Location = new Point(15, 14),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Consolas", 10F)
            };

            // 执行极速适配
            DetectAvailableCameras();

            // A saved index that was not detected falls back to the first entry and its device. The
            // handler is attached only after this, so this selection does not restart the camera.
            if (_validCameraIndices.Contains(_cameraIndex))
                comboBox1.SelectedIndex = _validCameraIndices.IndexOf(_cameraIndex);
            else
            {
                comboBox1.SelectedIndex = 0;
                if (_validCameraIndices.Count > 0) _cameraIndex = _validCameraIndices[0];
            }

            comboBox1.SelectedIndexChanged += comboBox1_SelectedIndexChanged;

            btnCapture = new Button
            {
                Text = "Capture Image",
                Width = 130,
                Height = 28,
                Location = new Point(250, 12),
                BackColor = Color.White,
                FlatStyle = FlatStyle.System,
                Font = new Font("Consolas", 9.5F)
            };
            btnCapture.Click += btnCapture_Click;

            // These positions are based on the form width. SizeChanged later re-anchors them to
            // the panel width.
            btnCancel = new Button
            {
                Text = "Cancel",
                Width = 90,
                Height = 28,
                Location = new Point(this.Width - 120, 12),
                BackColor = Color.White,
                FlatStyle = FlatStyle.System,
                Font = new Font("Consolas", 9.5F)
            };
            btnCancel.Click += btnCancel_Click;

            btnOk = new Button
            {
                Text = "OK",
                Width = 90,
                Height = 28,
                Location = new Point(this.Width - 220, 12),
                BackColor = Color.White,
                FlatStyle = FlatStyle.System,
                Font = new Font("Consolas", 9.5F)
            };
            btnOk.Click += btnOk_Click;

            panelBottom.Controls.Add(comboBox1);
            panelBottom.Controls.Add(btnCapture);
            panelBottom.Controls.Add(btnOk);
            panelBottom.Controls.Add(btnCancel);

            this.Controls.Add(pictureBox1);
            this.Controls.Add(panelBottom);

            this.MaximizeBox = false;
            this.SizeChanged += (s, e) =>
            {
                btnCancel.Location = new Point(panelBottom.Width - 115, 12);
                btnOk.Location = new Point(panelBottom.Width - 215, 12);
            };
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            StartCameraStream();
        }

        private void StartCameraStream()
        {
            SimpleFileLogger.Log("Start to open camera...");
            if (!_cameraService.OpenCamera())
            {
                MessageBox.Show("Failed to open the camera, please check the connection or whether it is in use.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SimpleFileLogger.Log("Open camera failed.");
            }
            else
            {
                SimpleFileLogger.Log("Open camera successfully.");
                // Each start gets a new token source. The previous one is cancelled by the caller
                // and is not disposed.
                _cts = new CancellationTokenSource();
                var token = _cts.Token;
                Task.Run(() => PlayLoop(token), token);
            }
        }

        /// <summary>
        /// This runs on a pool thread, about every 30 ms plus the read time. Frames are converted
        /// to a bitmap here, and only the assignment is marshalled to the UI thread.
        /// </summary>
        private void PlayLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                Mat frame = _cameraService.CaptureFrame();
                if (frame != null && !frame.Empty())
                {
                    var bitmap = BitmapConverter.ToBitmap(frame);
                    // Invoke needs a window handle. Without one, the bitmap is dropped here so it
                    // does not leak.
                    if (pictureBox1.IsHandleCreated)
                    {
                        pictureBox1.Invoke((MethodInvoker)(() =>
                        {
                            lock (lockObject)
                            {
                                // 如果用户已经点击了取消并启动了释放流程，就不再去渲染底层画面
                                if (token.IsCancellationRequested)
                                {
                                    bitmap.Dispose();
                                    return;
                                }

                                // The previous preview bitmap is disposed so that only one is held
                                // at a time.
                                if (pictureBox1.Image != null)
                                    pictureBox1.Image.Dispose();
                                pictureBox1.Image = bitmap;
                            }
                        }));
                    }
                    else
                    {
                        bitmap.Dispose();
                    }
                }
                Thread.Sleep(30);
            }
        }

        /// <summary>
        /// Cancelling does not wait for the loop to exit, so the camera may be closed while a read
        /// is still in progress on the loop thread.
        /// </summary>
        private async Task StopCameraAsync()
        {
            await Task.Run(() =>
            {
                if (_cts != null)
                    _cts.Cancel();
                if (_cameraService != null)
                    _cameraService.CloseCamera();
            });
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // 容错：如果没有可用摄像头，直接不处理
            if (comboBox1.SelectedItem?.ToString() == "No Camera Detected") return;
            if (_cameraService == null) return;

            if (_cts != null) _cts.Cancel();

            // 从下拉框的下标取出对应的物理索引
            _cameraIndex = _validCameraIndices[comboBox1.SelectedIndex];

            _cameraService.ChangeCamera(_cameraIndex);
            StartCameraStream();
        }

        private void btnCapture_Click(object sender, EventArgs e)
        {
            // Nothing is shown or logged when the save fails.
            if (_cameraService.SaveSnapshot(_photoPath))
            {
                MessageBox.Show("Screenshot captured. File saved:\n" + _photoPath, "Prompt");
                SimpleFileLogger.Log("Capture video image successfully, path: " + _photoPath);
            }
        }

        private async void btnOk_Click(object sender, EventArgs e)
        {
            try
            {
                var selectedItem = comboBox1.SelectedItem.ToString();
                // The saved value is 1-based, so it round-trips through the "s" mode argument,
                // which subtracts 1.
                File.WriteAllText(_indexSavePath, $"{_cameraIndex + 1} : {selectedItem}"); // 保存为 1 开始的逻辑索引方便容错读取
            }
            catch (Exception ex)
            {
                SimpleFileLogger.Log("Save index config failed: " + ex.Message);
            }

            try
            {
                await StopCameraAsync();
            }
            catch (Exception ex)
            {
                SimpleFileLogger.Log("Stop camera failed：" + ex.Message);
            }

            // The image is released under the same lock the preview uses, after the loop has been
            // cancelled.
            lock (lockObject)
            {
                if (pictureBox1.Image != null)
                {
                    pictureBox1.Image.Dispose();
                }
                pictureBox1.Image = null;
            }
            Application.Exit();
        }

        private async void btnCancel_Click(object sender, EventArgs e)
        {
            try
            {
                await StopCameraAsync();
            }
            catch (Exception ex)
            {
                SimpleFileLogger.Log("Cancel and stop camera failed：" + ex.Message);
            }
            Application.Exit();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_cts != null) _cts.Cancel();
            // This also runs on Application.Exit from the buttons, so CloseCamera can be called a
            // second time. That is harmless because it null-checks each member.
            _cameraService.Dispose();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// 硬件层 WMI 预过滤 + 软件层 0 索引小范围极速探测
        /// </summary>
        private void DetectAvailableCameras()
        {
            SimpleFileLogger.Log("Executing bulletproof Hybrid Scan (OpenCV + WMI)...");
            comboBox1.Items.Clear();

            // 1. [WMI 硬件名获取区] 获取机器里所有的摄像头名字，滤掉打印机、扫描仪
            List<string> cameraNames = new List<string>();
            try
            {
                // The names come back in WMI enumeration order. Nothing ties that order to the
                // DirectShow indices, so the names are paired with indices purely by position.
                using (var searcher = new ManagementObjectSearcher("SELECT Name, Service FROM Win32_PnPEntity WHERE PNPClass = 'Image' OR PNPClass = 'Camera'"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string name = obj["Name"]?.ToString() ?? "";
                        string service = obj["Service"]?.ToString() ?? "";

                        string upperName = name.ToUpper();
                        string upperService = service.ToUpper();

                        // 二次硬件驱动过滤：排除打印机、扫描仪相关名称和驱动
                        bool isPrinterOrScanner = upperName.Contains("PRINTER") || upperName.Contains("SCANNER") ||
                                                  upperName.Contains("PRINT") || upperName.Contains("HP COLOR") ||
                                                  upperName.Contains("DESKJET") || upperName.Contains("LASERJET") ||
                                                  upperService.Contains("HPWIA") || upperService.Contains("DOT4");

                        if (isPrinterOrScanner)
                        {
                            continue;
                        }

                        if (!string.IsNullOrEmpty(name))
                        {
                            cameraNames.Add(name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleFileLogger.Log("WMI Name fetch missing: " + ex.Message);
            }

            // 2. [OpenCV 物理探测区] DSHOW 协议通道通信探测（仅探测 0 到 4 号位，速度极快）
            List<int> validPhysicalIndices = new List<int>();
            // Every index from 0 to 4 is tried, with no early stop. A gap such as 0 and 2 open
            // still adds both.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    var cap = new VideoCapture(i, VideoCaptureAPIs.DSHOW);
                    if (cap.IsOpened())
                    {
                        validPhysicalIndices.Add(i);
                        cap.Release();
                        cap.Dispose();
                        // This short pause after releasing an open device gives the driver time to
                        // free it before the next index is probed.
                        Thread.Sleep(50);
                    }
                    else
                    {
                        cap.Release();
                        cap.Dispose();
                    }
                }
                catch { }
            }

            // 3. [数据融合区] 将硬件名称与探测成功的索引按顺序配对
            _validCameraIndices = validPhysicalIndices;
            if (validPhysicalIndices.Count > 0)
            {
                for (int j = 0; j < validPhysicalIndices.Count; j++)
                {
                    int trueIndex = validPhysicalIndices[j];
                    // When there are more open indices than WMI names, a generic label is used for
                    // the extras.
                    string displayName = (j < cameraNames.Count) ? cameraNames[j] : "Camera Hardware";

                    // 在硬件名称后追加从 1 开始的设备编号
                    comboBox1.Items.Add($"{displayName} (Device {trueIndex+1})");
                }
            }
            else
            {
                comboBox1.Items.Add("No Camera Detected");
            }
        }

        private void DetectAvailableCamerasByWmi()
        {
            comboBox1.Items.Clear();

            // 临时本地列表
            List<LocalCameraInfo> discoveredCameras = new List<LocalCameraInfo>();

            // 第 1 步：一次性获取所有硬件真实名称，不等待摄像头被打开
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE PNPClass = 'Image' OR PNPClass = 'Camera'"))
                {
                    int logicalIndex = 0;
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string name = obj["Name"]?.ToString();
                        if (!string.IsNullOrEmpty(name))
                        {
                            // 使用逻辑递增下标安全绑定，无需销毁 OpenCV 句柄
                            discoveredCameras.Add(new LocalCameraInfo { Index = logicalIndex, Name = name });
                            logicalIndex++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleFileLogger.Log("WMI Camera Scan failed: " + ex.Message);
            }

            // 第 2 步：瞬间渲染人类可读名称
            if (discoveredCameras.Count > 0)
            {
                foreach (var cam in discoveredCameras)
                {
                    // The shown number here is a running count of WMI entries, not a probed device
                    // index.
                    comboBox1.Items.Add($"{cam.Name} (Device {cam.Index+1})");
                }
            }
            else
            {
                comboBox1.Items.Add("No Camera Detected");
            }
        }

        // 私有嵌套辅助类
        private class LocalCameraInfo
        {
            public int Index { get; set; }
            public string Name { get; set; }
        }

        [ComImport]
        [Guid("29840822-5B84-11D0-BD3B-00A0C911CE86")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICreateDevEnum
        {
            [PreserveSig]
            int CreateClassEnumerator([In] ref Guid pclsidCategory, out System.Runtime.InteropServices.ComTypes.IEnumMoniker ppEnumMoniker, [In] int dwFlags);
        }

        [ComImport]
        [Guid("55272A00-42CB-11CE-8135-00AA004BB851")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPropertyBag
        {
            [PreserveSig]
            int Read([In, MarshalAs(UnmanagedType.LPWStr)] string pszPropName, out object pVar, [In] object pErrorLog);

            [PreserveSig]
            int Write([In, MarshalAs(UnmanagedType.LPWStr)] string pszPropName, [In] ref object pVar);
        }

    }
}
