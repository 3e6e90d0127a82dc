using System.Windows;
using System.Windows.Threading;

namespace BluOSWindowsTools
{
    public partial class VolumeOverlayWindow : Window
    {
        private readonly DispatcherTimer _hideTimer;

        public VolumeOverlayWindow()
        {
            InitializeComponent();

            _hideTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            _hideTimer.Tick += OnHideTimerTick;
        }

        /// <summary>
        /// Shows the level without taking focus; the timer restarts at each call, so the overlay
        /// hides two seconds after the last one.
        /// </summary>
        public void ShowVolume(int percentage, double decibel)
        {
            VolumeTextBlock.Text = $"{percentage}% ({decibel} db)";
            VolumeProgressBar.Value = percentage;
            Show();

            _hideTimer.Stop();
            _hideTimer.Start();
        }

        private void OnHideTimerTick(object? sender, EventArgs e)
        {
            _hideTimer.Stop();
            Hide();
        }
    }
}
