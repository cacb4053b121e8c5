/*
 * Plays a Telegram TGS sticker inside a WinForms control. LoadTgs gunzips the file into Lottie
 * JSON, builds a Skottie animation and starts a 16 ms timer. Each tick folds the stopwatch's
 * elapsed time into the animation duration for looping and renders that frame into a reusable
 * SKBitmap sized to the control. It then copies the pixels into a new GDI+ Bitmap and swaps it
 * into the PictureBox. _isLoaded, _animation and _duration together gate rendering, and
 * ReleaseAnimation resets all three.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using SkiaSharp;
using SkiaSharp.Skottie;
using Timer = System.Windows.Forms.Timer;

namespace TelegramClient.Controls
{
    /// <summary>
    /// Telegram TGS 动态贴纸播放控件。
    ///
    /// 处理流程：
    /// 1. 读取 .tgs 文件（Gzip 压缩的 Lottie JSON）
    /// 2. 使用 Skottie 解析动画
    /// 3. 使用定时器驱动渲染帧
    /// 4. 将 SKBitmap 转换为 System.Drawing.Bitmap 显示
    /// </summary>
    public sealed class TgsAnimationControl : UserControl
    {
        private readonly PictureBox _pictureBox;
        private readonly Timer _timer;
        private readonly Stopwatch _stopwatch;

        /// <summary>
        /// Null whenever nothing is loaded; ReleaseAnimation disposes and clears it.
        /// </summary>
        private Animation? _animation;
        /// <summary>
        /// Render target reused across frames as long as the control size stays the same.
        /// </summary>
        private SKBitmap? _skBitmap;
        private TimeSpan _duration;
        private bool _disposed;
        /// <summary>
        /// True only after a successful load with a positive duration; checked before every
        /// timer-driven render.
        /// </summary>
        private bool _isLoaded;

        public TgsAnimationControl()
        {
            DoubleBuffered = true;
            BackColor = Color.Transparent;

            _pictureBox = new PictureBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                SizeMode = PictureBoxSizeMode.Zoom
            };

            Controls.Add(_pictureBox);

            _stopwatch = new Stopwatch();

            // 约 60 FPS 检查
            _timer = new Timer
            {
                Interval = 16
            };

            _timer.Tick += Timer_Tick;
        }

        /// <summary>
        /// 加载并播放 TGS 文件。
        /// </summary>
        public bool LoadTgs(string filePath)
        {
            // The previous animation is stopped and released first, so a failed load leaves the
            // control empty instead of showing the old sticker.
            StopAnimation();
            ReleaseAnimation();

            if (string.IsNullOrWhiteSpace(filePath))
                return false;

            if (!File.Exists(filePath))
                return false;

            try
            {
                string json = ReadTgsJson(filePath);

                if (string.IsNullOrWhiteSpace(json))
                    return false;

                // The Skottie builder reads from a stream, so the decompressed JSON is encoded
                // back to UTF-8 bytes.
                using var memoryStream = new MemoryStream(
                    Encoding.UTF8.GetBytes(json));

                using var builder = Animation.CreateBuilder();

                _animation = builder.Build(memoryStream);

                if (_animation == null)
                    return false;

                _duration = _animation.Duration;

                // A zero duration would make the modulo in Timer_Tick produce NaN, so such
                // animations are released and rejected.
                if (_duration <= TimeSpan.Zero)
                {
                    ReleaseAnimation();
                    return false;
                }

                _isLoaded = true;

                // Draws frame zero at once so an image shows before the first timer tick.
                RenderFrame(TimeSpan.Zero);
                StartAnimation();

                return true;
            }
            catch (Exception)
            {
                ReleaseAnimation();
                return false;
            }
        }

        public void StartAnimation()
        {
            if (!_isLoaded || _animation == null || _duration <= TimeSpan.Zero)
                return;

            // Restart resets elapsed time, so each start plays from the beginning.
            _stopwatch.Restart();
            _timer.Start();
        }

        public void StopAnimation()
        {
            _timer.Stop();
            _stopwatch.Stop();
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            if (_disposed)
                return;

            if (!_isLoaded || _animation == null || _duration <= TimeSpan.Zero)
                return;

            try
            {
                double totalSeconds = _duration.TotalSeconds;

                if (totalSeconds <= 0)
                    return;

                // Elapsed time keeps growing; the modulo folds it into the range from zero up to
                // the duration, e.g. 7.5 s in a 3 s animation becomes 1.5 s.
                double elapsedSeconds = _stopwatch.Elapsed.TotalSeconds;

                // 循环播放
                elapsedSeconds %= totalSeconds;

                TimeSpan time = TimeSpan.FromSeconds(elapsedSeconds);

                RenderFrame(time);
            }
            catch (Exception)
            {
                // 动画失败不应导致整个消息项被释放
                StopAnimation();
            }
        }

        private void RenderFrame(TimeSpan time)
        {
            if (_animation == null)
                return;

            // Clamped to at least 1 pixel because both bitmap types need positive sizes; a
            // zero-sized control still renders a 1x1 frame.
            int width = Math.Max(1, ClientSize.Width);
            int height = Math.Max(1, ClientSize.Height);

            EnsureBitmap(width, height);

            if (_skBitmap == null)
                return;

            // Seek before drawing so Render outputs the frame at the requested time.
            _animation.SeekFrameTime(time);

            using (var canvas = new SKCanvas(_skBitmap))
            {
                canvas.Clear(SKColors.Transparent);

                SKRect destRect = CalculateDestinationRect(
                    width,
                    height,
                    _animation.Size);

                _animation.Render(canvas, destRect);

                canvas.Flush();
            }

            // A new Bitmap is made for each frame; the old image is disposed only after the new
            // one is assigned, so the PictureBox never holds a disposed image.
            Bitmap frame = ConvertToBitmap(_skBitmap);

            Image? oldImage = _pictureBox.Image;

            _pictureBox.Image = frame;

            oldImage?.Dispose();
        }

        private void EnsureBitmap(int width, int height)
        {
            // Reallocates only when the control size changed; otherwise the same buffer is
            // overwritten each frame.
            if (_skBitmap != null &&
                _skBitmap.Width == width &&
                _skBitmap.Height == height)
            {
                return;
            }

            _skBitmap?.Dispose();

            // BGRA premultiplied matches the byte layout of GDI+ Format32bppPArgb, which lets
            // ConvertToBitmap copy rows without converting pixels.
            _skBitmap = new SKBitmap(
                width,
                height,
                SKColorType.Bgra8888,
                SKAlphaType.Premul);
        }

        private static SKRect CalculateDestinationRect(
            int controlWidth,
            int controlHeight,
            SKSize animationSize)
        {
            float animationWidth = animationSize.Width;
            float animationHeight = animationSize.Height;

            // Without a usable intrinsic size the animation is stretched over the whole control.
            if (animationWidth <= 0 || animationHeight <= 0)
            {
                return new SKRect(
                    0,
                    0,
                    controlWidth,
                    controlHeight);
            }

            // Uniform fit that keeps the aspect ratio, then centred; e.g. a 512x512 animation in a
            // 200x100 control scales by 100/512 and draws 100x100 at left 50, top 0.
            float scale = Math.Min(
                controlWidth / animationWidth,
                controlHeight / animationHeight);

            float drawWidth = animationWidth * scale;
            float drawHeight = animationHeight * scale;

            float left = (controlWidth - drawWidth) / 2f;
            float top = (controlHeight - drawHeight) / 2f;

            return new SKRect(
                left,
                top,
                left + drawWidth,
                top + drawHeight);
        }

        /// <summary>
        /// 读取 Telegram TGS 文件。
        ///
        /// TGS = Gzip 压缩的 Lottie JSON。
        /// </summary>
        private static string ReadTgsJson(string filePath)
        {
            using var fileStream = File.OpenRead(filePath);

            using var gzipStream = new System.IO.Compression.GZipStream(
                fileStream,
                System.IO.Compression.CompressionMode.Decompress);

            using var reader = new StreamReader(
                gzipStream,
                Encoding.UTF8);

            return reader.ReadToEnd();
        }

        private static Bitmap ConvertToBitmap(SKBitmap source)
        {
            var bitmap = new Bitmap(
                source.Width,
                source.Height,
                PixelFormat.Format32bppPArgb);

            Rectangle rect = new Rectangle(
                0,
                0,
                bitmap.Width,
                bitmap.Height);

            BitmapData data = bitmap.LockBits(
                rect,
                ImageLockMode.WriteOnly,
                PixelFormat.Format32bppPArgb);

            try
            {
                // Rows are copied one by one because the source row pitch and the GDI+ stride can
                // differ; only the smaller byte count per row is copied.
                int sourceRowBytes = source.RowBytes;
                int targetStride = data.Stride;

                int bytesPerRow = Math.Min(
                    sourceRowBytes,
                    Math.Abs(targetStride));

                IntPtr sourcePixels = source.GetPixels();

                byte[] rowBuffer = new byte[bytesPerRow];

                for (int y = 0; y < source.Height; y++)
                {
                    IntPtr sourceRow = IntPtr.Add(
                        sourcePixels,
                        y * sourceRowBytes);

                    IntPtr targetRow = IntPtr.Add(
                        data.Scan0,
                        y * targetStride);

                    // Each row passes through a managed buffer because Marshal.Copy copies only
                    // between managed arrays and unmanaged memory.
                    Marshal.Copy(
                        sourceRow,
                        rowBuffer,
                        0,
                        bytesPerRow);

                    Marshal.Copy(
                        rowBuffer,
                        0,
                        targetRow,
                        bytesPerRow);
                }
            }
            finally
            {
                // In finally so the bits are unlocked even if a copy throws.
                bitmap.UnlockBits(data);
            }

            return bitmap;
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            // After a resize, frame zero is redrawn at the new size; a running timer replaces it
            // on its next tick, and render errors here are ignored.
            if (_isLoaded &&
                _animation != null &&
                Width > 0 &&
                Height > 0)
            {
                try
                {
                    RenderFrame(TimeSpan.Zero);
                }
                catch
                {
                }
            }
        }

        private void ReleaseAnimation()
        {
            _isLoaded = false;

            _animation?.Dispose();
            _animation = null;

            _skBitmap?.Dispose();
            _skBitmap = null;

            // Detached before disposal so the PictureBox never paints a disposed image.
            var oldImage = _pictureBox.Image;
            _pictureBox.Image = null;
            oldImage?.Dispose();

            _duration = TimeSpan.Zero;
        }

        protected override void Dispose(bool disposing)
        {
            // A second Dispose only forwards to the base class, so resources are released once.
            if (_disposed)
            {
                base.Dispose(disposing);
                return;
            }

            _disposed = true;

            if (disposing)
            {
                // The timer is stopped and unhooked before the animation it drives is released.
                _timer.Stop();
                _timer.Tick -= Timer_Tick;
                _timer.Dispose();

                _stopwatch.Stop();

                ReleaseAnimation();

                _pictureBox.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
