using System.Windows;
using System.Windows.Controls;

namespace BluOSWindowsTools
{
    public partial class SplashWindow : Window
    {
        private readonly System.Windows.Threading.DispatcherTimer _timer;

        /// <summary>
        /// The timer is a DispatcherTimer, so Tick and SplashCompleted fire on the UI thread after
        /// two seconds.
        /// </summary>
        public SplashWindow()
        {
            InitializeComponent();
            StartAnimations();

            _timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            _timer.Tick += OnTimerTick;
            _timer.Start();
        }

        public event EventHandler? SplashCompleted;

        private void StartAnimations()
        {
        }

        private void OnTimerTick(object? sender, EventArgs e)
        {
            // Stopped first so SplashCompleted is raised exactly once.
            _timer.Stop();
            SplashCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}
