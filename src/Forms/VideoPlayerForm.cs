/*
 * Plays video in its own window through LibVLC, either from a local file or from a Telegram file
 * read through TelegramVideoStream. The form keeps one LibVLC instance and one MediaPlayer for its
 * whole life. Each play call stops the player and disposes the previous Media, media input and
 * stream before building new ones. A 250 ms timer polls the player to drive the time label, seek
 * bar and play/pause glyph, and dragging the seek bar suspends those bar updates. Buffering events
 * from the stream are marshalled to the UI thread to toggle a loading overlay. A user close only
 * hides the form, while Dispose tears everything down.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using Timer = System.Windows.Forms.Timer;
using TelegramClient.Telegram;

namespace TelegramClient.Forms
{
    public sealed class VideoPlayerForm : Form
    {
        private readonly LibVLC _libVLC;
        private readonly MediaPlayer _mediaPlayer;
        private readonly VideoView _videoView;

        private readonly Panel _bottomPanel;
        private readonly Button _playPauseButton;
        private readonly TrackBar _progressBar;
        private readonly Label _timeLabel;

        private readonly Panel _loadingPanel;
        private readonly ProgressBar _loadingProgressBar;
        private readonly Label _loadingLabel;

        private readonly Timer _timer;
        /// <summary>
        /// True between mouse down and mouse up on the seek bar, so Timer_Tick leaves the bar's
        /// value to the user during a drag.
        /// </summary>
        private bool _userDragging;
        /// <summary>
        /// Set during Dispose once the current media is released. Public entry points and UI
        /// helpers return early when it is true.
        /// </summary>
        private bool _disposed;

        private Media? _currentMedia;
        private StreamMediaInput? _currentMediaInput;
        /// <summary>
        /// For Telegram playback, _currentStream and _currentTelegramStream point to the same
        /// object. The typed field lets DisposeCurrentMedia detach the buffering handlers, and the
        /// Stream field is the one that gets disposed. Local file playback leaves both of them, and
        /// _currentMediaInput, null.
        /// </summary>
        private Stream? _currentStream;
        private TelegramVideoStream? _currentTelegramStream;

        public VideoPlayerForm()
        {
            Text = "视频播放";
            StartPosition = FormStartPosition.CenterParent;
            Width = 960;
            Height = 640;
            MinimumSize = new Size(640, 420);
            BackColor = Color.Black;

            // Core.Initialize loads LibVLC's native libraries and has to run before the LibVLC
            // object is created.
            Core.Initialize();

            _libVLC = new LibVLC(
                "--quiet");

            _mediaPlayer = new MediaPlayer(
                _libVLC);

            // Assigning MediaPlayer makes the player render its video into this docked view.
            _videoView = new VideoView
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Black,
                MediaPlayer = _mediaPlayer
            };

            // The overlay starts hidden. It is centred by UpdateLoadingPosition whenever it is
            // shown or the form is laid out again.
            _loadingPanel = new Panel
            {
                Width = 200,
                Height = 82,
                BackColor =
                    Color.FromArgb(210, 25, 25, 25),
                Visible = false
            };

            _loadingProgressBar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 25,
                Width = 170,
                Height = 10,
                Left = 15,
                Top = 18
            };

            _loadingLabel = new Label
            {
                Text = "正在加载...",
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                AutoSize = false,
                TextAlign =
                    ContentAlignment.MiddleCenter,
                Width = 170,
                Height = 28,
                Left = 15,
                Top = 40
            };

            _loadingPanel.Controls.Add(
                _loadingProgressBar);

            _loadingPanel.Controls.Add(
                _loadingLabel);

            _bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 58,
                BackColor =
                    Color.FromArgb(32, 32, 32)
            };

            _playPauseButton = new Button
            {
                Text = "▶",
                Width = 48,
                Height = 34,
                Left = 10,
                Top = 12
            };

            _playPauseButton.Click +=
                PlayPauseButton_Click;

            _timeLabel = new Label
            {
                Text = "00:00 / 00:00",
                ForeColor = Color.White,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Width = 120,
                Height = 34,
                Top = 12,
                Anchor = AnchorStyles.Right | AnchorStyles.Top
            };

            // The bar's 0–1000 range is a per-mille scale of the media position. Timer_Tick maps
            // playback time onto it, and ProgressBar_MouseUp maps it back to the 0.0–1.0 Position.
            _progressBar = new TrackBar
            {
                Minimum = 0,
                Maximum = 1000,
                TickStyle = TickStyle.None,
                Height = 34,
                Top = 12,
                Anchor =
                    AnchorStyles.Left |
                    AnchorStyles.Right |
                    AnchorStyles.Top
            };

            // Seeking happens on mouse up rather than on every value change, so one drag issues a
            // single seek.
            _progressBar.MouseDown += ProgressBar_MouseDown;
            _progressBar.MouseUp += ProgressBar_MouseUp;

            _bottomPanel.Controls.Add(_playPauseButton);
            _bottomPanel.Controls.Add(_progressBar);
            _bottomPanel.Controls.Add(_timeLabel);

            Controls.Add(_videoView);
            Controls.Add(_loadingPanel);
            Controls.Add(_bottomPanel);

            // Both overlay panels are brought in front of the video view, and the bottom bar goes
            // last so it stays above the loading panel.
            _loadingPanel.BringToFront();
            _bottomPanel.BringToFront();

            // The timer runs from construction until Dispose, including while nothing is playing.
            _timer = new Timer
            {
                Interval = 250
            };
            _timer.Tick += Timer_Tick;
            _timer.Start();

            Resize += VideoPlayerForm_Resize;
            FormClosing += VideoPlayerForm_FormClosing;
            // Shown runs the first layout pass, because control positions depend on the final
            // ClientSize.
            Shown += VideoPlayerForm_Shown;
        }

        /// <summary>
        /// Every argument is validated first, and an invalid call returns silently with current
        /// playback untouched. For example, fileId 0, totalSize 0 or a path that is not on disk all
        /// do nothing.
        /// </summary>
        public void PlayTelegramVideo(
            TelegramAccountSession session,
            int fileId,
            string filePath,
            long totalSize)
        {
            if (_disposed)
            {
                return;
            }

            if (session == null)
            {
                return;
            }

            if (fileId <= 0)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(
                filePath))
            {
                return;
            }

            if (totalSize <= 0)
            {
                return;
            }

            if (!File.Exists(filePath))
            {
                return;
            }

            try
            {
                // The old playback is stopped before its media and stream are disposed, so the
                // player no longer reads from objects that are being released.
                HideLoading();

                _mediaPlayer.Stop();

                DisposeCurrentMedia();

                var telegramStream =
                    new TelegramVideoStream(
                        session,
                        fileId,
                        filePath,
                        totalSize);

                // The handlers are attached before playback starts so the first buffering event is
                // not missed. DisposeCurrentMedia detaches them again.
                telegramStream.BufferingStarted +=
                    TelegramStream_BufferingStarted;

                telegramStream.BufferingCompleted +=
                    TelegramStream_BufferingCompleted;

                _currentTelegramStream =
                    telegramStream;

                _currentStream =
                    telegramStream;

                // Wrapping the stream in a StreamMediaInput makes LibVLC read the video through
                // the stream instead of opening the file by path.
                _currentMediaInput =
                    new StreamMediaInput(
                        _currentStream);

                _currentMedia =
                    new Media(
                        _libVLC,
                        _currentMediaInput);

                bool playResult =
                    _mediaPlayer.Play(
                        _currentMedia);

                // The glyph follows the result of Play, so a start that Play rejects leaves the
                // play icon showing.
                _playPauseButton.Text =
                    playResult ? "⏸" : "▶";
            }
            catch (Exception)
            {
                // On failure, everything built so far is released and the overlay is hidden,
                // leaving the player stopped with no current media.
                HideLoading();
                DisposeCurrentMedia();
            }
        }

        /// <summary>
        /// The stream may raise this from a worker thread. In that case the method re-posts itself
        /// through BeginInvoke so ShowLoading runs on the UI thread. Calls after disposal return at
        /// once, and an invoke error during teardown is swallowed.
        /// </summary>
        private void TelegramStream_BufferingStarted()
        {
            if (_disposed ||
                IsDisposed ||
                Disposing)
            {
                return;
            }

            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(
                        new Action(
                            TelegramStream_BufferingStarted));
                    return;
                }

                ShowLoading();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the same marshalling pattern as TelegramStream_BufferingStarted, but hides the
        /// overlay once the UI thread is reached.
        /// </summary>
        private void TelegramStream_BufferingCompleted()
        {
            if (_disposed ||
                IsDisposed ||
                Disposing)
            {
                return;
            }

            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(
                        new Action(
                            TelegramStream_BufferingCompleted));
                    return;
                }

                HideLoading();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unlike ShowLoadingState, this always resets the label to the default text and does not
        /// marshal, so callers must already be on the UI thread.
        /// </summary>
        private void ShowLoading()
        {
            if (_disposed)
            {
                return;
            }

            _loadingLabel.Text = "正在加载...";
            _loadingPanel.Visible = true;
            UpdateLoadingPosition();
            _loadingPanel.BringToFront();
            _bottomPanel.BringToFront();
        }

        private void HideLoading()
        {
            if (_disposed)
            {
                return;
            }

            _loadingPanel.Visible = false;
        }

        /// <summary>
        /// Centres the overlay in the area above the bottom bar, clamped at 0 on small windows. For
        /// example, with a 944×601 client area the available height is 601−58=543,
        /// Left=(944−200)/2=372 and Top=(543−82)/2=230.
        /// </summary>
        private void UpdateLoadingPosition()
        {
            int availableHeight =
                ClientSize.Height -
                _bottomPanel.Height;

            _loadingPanel.Left =
                Math.Max(
                    0,
                    (ClientSize.Width -
                     _loadingPanel.Width) / 2);

            _loadingPanel.Top =
                Math.Max(
                    0,
                    (availableHeight -
                     _loadingPanel.Height) / 2);
        }

        /// <summary>
        /// Releases the current playback objects in dependency order. Event handlers go first so a
        /// late buffering callback no longer reaches this form, then the Media, then its input,
        /// then the stream beneath it. Each step swallows its own exception so one failure does not
        /// skip the rest, and each field ends null. With nothing loaded, the call only hides the
        /// overlay.
        /// </summary>
        private void DisposeCurrentMedia()
        {
            if (_currentTelegramStream != null)
            {
                try
                {
                    _currentTelegramStream
                        .BufferingStarted -=
                        TelegramStream_BufferingStarted;

                    _currentTelegramStream
                        .BufferingCompleted -=
                        TelegramStream_BufferingCompleted;
                }
                catch
                {
                }

                _currentTelegramStream = null;
            }

            try
            {
                _currentMedia?.Dispose();
            }
            catch
            {
            }

            _currentMedia = null;

            try
            {
                _currentMediaInput?.Dispose();
            }
            catch
            {
            }

            _currentMediaInput = null;

            try
            {
                _currentStream?.Dispose();
            }
            catch
            {
            }

            _currentStream = null;

            HideLoading();
        }
        private void VideoPlayerForm_Shown(
            object? sender,
            EventArgs e)
        {
            UpdateLayout();
        }

        private void VideoPlayerForm_Resize(
            object? sender,
            EventArgs e)
        {
            UpdateLayout();
        }

        /// <summary>
        /// Pins the time label to the right edge and stretches the seek bar between the play button
        /// and the label. For example, at ClientSize.Width 944 the label's Left is 944−125−10=809
        /// and the bar width is (944−125−20)−68=731, so the bar ends at 799, 10 px before the
        /// label. The bar is never narrower than 50 px.
        /// </summary>
        private void UpdateLayout()
        {
            const int timeLabelWidth = 125;

            _timeLabel.Left =
                ClientSize.Width - timeLabelWidth - 10;

            _timeLabel.Width = timeLabelWidth;

            const int progressLeft = 68;

            int progressWidth =
                ClientSize.Width - timeLabelWidth - 20;

            _progressBar.Left = progressLeft;
            _progressBar.Width =
                Math.Max(50, progressWidth - progressLeft);
            UpdateLoadingPosition();
        }

        /// <summary>
        /// Plays a local file by path. Like PlayTelegramVideo, it returns silently when the path is
        /// blank or missing and otherwise replaces whatever was playing.
        /// </summary>
        public void Play(string filePath)
        {
            if (_disposed)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            if (!File.Exists(filePath))
            {
                return;
            }

            try
            {
                HideLoading();

                _mediaPlayer.Stop();

                DisposeCurrentMedia();

                _currentMedia = new Media(
                    _libVLC,
                    filePath,
                    FromType.FromPath);

                _mediaPlayer.Play(_currentMedia);

                _playPauseButton.Text = "⏸";
            }
            catch (Exception)
            {
                HideLoading();
            }
        }

        /// <summary>
        /// Chooses the action from the player's IsPlaying state rather than from the button text.
        /// Timer_Tick then realigns the glyph on its next tick if the two ever differ.
        /// </summary>
        private void PlayPauseButton_Click(
            object? sender,
            EventArgs e)
        {
            try
            {
                if (_mediaPlayer.IsPlaying)
                {
                    _mediaPlayer.Pause();
                    _playPauseButton.Text = "▶";
                }
                else
                {
                    // libvlc ignores Play after the end until the player is stopped.
                    if (_mediaPlayer.State == VLCState.Ended)
                    {
                        _mediaPlayer.Stop();
                    }
                    _mediaPlayer.Play();
                    _playPauseButton.Text = "⏸";
                }
            }
            catch (Exception)
            {
            }
        }

        private void ProgressBar_MouseDown(
            object? sender,
            MouseEventArgs e)
        {
            _userDragging = true;
        }

        private void ProgressBar_MouseUp(
            object? sender,
            MouseEventArgs e)
        {
            try
            {
                // Seeks only when the media length is known. For example, a bar value of 250
                // becomes Position 0.25, a quarter of the way in.
                if (_mediaPlayer.Length > 0)
                {
                    float position =
                        _progressBar.Value / 1000f;

                    _mediaPlayer.Position = position;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The drag flag is cleared in finally, so even a failed seek lets the timer resume
                // updating the bar.
                _userDragging = false;
            }
        }

        private void Timer_Tick(
            object? sender,
            EventArgs e)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                // Negative time or length values from the player are clamped to 0, so with nothing
                // loaded the label reads "00:00 / 00:00".
                long currentTime =
                    Math.Max(0, _mediaPlayer.Time);

                long totalTime =
                    Math.Max(0, _mediaPlayer.Length);

                _timeLabel.Text =
                    FormatTime(currentTime)
                    + " / "
                    + FormatTime(totalTime);

                if (!_userDragging &&
                    totalTime > 0)
                {
                    // Computes per-mille progress; for example, 30,000 ms of 120,000 ms gives 250.
                    // The clamp keeps a time beyond the reported length inside the bar's 0–1000
                    // range.
                    int progress =
                        (int)(
                            (double)currentTime /
                            totalTime * 1000);

                    progress = Math.Max(
                        0,
                        Math.Min(1000, progress));

                    _progressBar.Value =
                        progress;
                }

                // The glyph is refreshed on every tick so it follows state changes the button did
                // not cause, such as the video reaching its end.
                _playPauseButton.Text =
                    _mediaPlayer.IsPlaying
                        ? "⏸"
                        : "▶";
            }
            catch
            {
            }
        }

        /// <summary>
        /// Formats milliseconds as mm:ss, or as hh:mm:ss from one hour up, with hours counted past
        /// 24. For example, 65,000 gives "01:05" and 3,725,000 gives "01:02:05".
        /// </summary>
        private static string FormatTime(
            long milliseconds)
        {
            if (milliseconds < 0)
            {
                milliseconds = 0;
            }

            var time =
                TimeSpan.FromMilliseconds(
                    milliseconds);

            if (time.TotalHours >= 1)
            {
                return
                    $"{(int)time.TotalHours:00}:" +
                    $"{time.Minutes:00}:" +
                    $"{time.Seconds:00}";
            }

            return
                $"{time.Minutes:00}:" +
                $"{time.Seconds:00}";
        }

        private void VideoPlayerForm_FormClosing(
     object? sender,
     FormClosingEventArgs e)
        {
            if (_disposed)
            {
                return;
            }

            // A user close is cancelled and turned into stop, release and hide, which keeps the
            // form and its player for the next video. Closes for any other reason go ahead
            // normally.
            if (e.CloseReason ==
                CloseReason.UserClosing)
            {
                e.Cancel = true;

                try
                {
                    _mediaPlayer.Stop();
                }
                catch
                {
                }

                DisposeCurrentMedia();
                Hide();
            }
        }

        /// <summary>
        /// After the first call, repeated calls only reach the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                base.Dispose(disposing);
                return;
            }

            if (disposing)
            {
                try
                {
                    _timer.Stop();
                    _timer.Dispose();
                }
                catch
                {
                }

                try
                {
                    _mediaPlayer.Stop();
                }
                catch
                {
                }

                // DisposeCurrentMedia runs before _disposed is set because its final HideLoading
                // returns early once the flag is true. The player is then disposed before the
                // LibVLC instance it was created from.
                DisposeCurrentMedia();

                _disposed = true;

                try
                {
                    _mediaPlayer.Dispose();
                }
                catch
                {
                }

                try
                {
                    _libVLC.Dispose();
                }
                catch
                {
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Can be called from any thread: off the UI thread it re-posts itself with the same text
        /// through BeginInvoke. Unlike ShowLoading, it shows text supplied by the caller.
        /// </summary>
        public void ShowLoadingState(
            string text = "正在加载...")
        {
            if (_disposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(
                    new Action<string>(
                        ShowLoadingState),
                    text);

                return;
            }

            _loadingLabel.Text = text;
            _loadingPanel.Visible = true;
            UpdateLoadingPosition();
            _loadingPanel.BringToFront();
            _bottomPanel.BringToFront();
        }

        /// <summary>
        /// Hides the overlay from any thread, marshalling to the UI thread the same way
        /// ShowLoadingState does.
        /// </summary>
        public void HideLoadingState()
        {
            if (_disposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(
                    new Action(HideLoadingState));
                return;
            }

            HideLoading();
        }
    }
}
