/*
 * Shows a start-up splash with two animated notes and raises SplashCompleted once, two seconds
 * after construction. The timer is a DispatcherTimer, so the event fires on the UI thread and
 * subscribers may touch windows directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BluOSWindowsTools
{
    public partial class SplashWindow : Window
    {
        private readonly System.Windows.Threading.DispatcherTimer _timer;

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

        /// <summary>
        /// Each note floats up and down, forever, the second out of step with the first.
        /// </summary>
        private void StartAnimations()
        {
            // One easing instance is shared by both animations. With AutoReverse a full cycle
            // lasts 3 s for the first note and 2.4 s for the second, so they line up again only
            // every 12 s. A negative Y offset moves the first note up while the second moves down.
            var easing = new SineEase { EasingMode = EasingMode.EaseInOut };
            FloatingNote1Transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -12, TimeSpan.FromSeconds(1.5))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = easing
            });
            FloatingNote2Transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, 12, TimeSpan.FromSeconds(1.2))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = easing
            });
        }

        private void OnTimerTick(object? sender, EventArgs e)
        {
            // The timer is stopped before the event is raised, so the event fires only once.
            _timer.Stop();
            SplashCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}
