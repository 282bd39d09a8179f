using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Intel.DS.CameraCalibrator.Controls
{
    public partial class Scroller : ContentControl
    {
        // Constant variables
        private const int SCROLLBAR_TIMEOUT_MS = 2000;

        // needed for ControlTemplate programming
        private ScrollViewer m_scrollViewer = null;
        private Rectangle m_scrollbarCover = null;
        private FrameworkElement m_scrollContent = null;
        /// <summary>
        /// Gates startTimer. It changes only through ContentLoaded and ContentUnloaded.
        /// </summary>
        private Boolean m_isContentLoaded;

        private DispatcherTimer m_scrollbarTimer = null;
        private int m_scrollbarTimeout;

        public Scroller()
        {
            InitializeComponent();

            m_isContentLoaded = false;

            // Register routed handlers to set up the timer and lookup control template parts
            this.Loaded += Scroller_Loaded;
            this.LayoutUpdated += Scroller_LayoutUpdated;
        }

        public FrameworkElement GetContent()
        {
            return m_scrollContent;
        }

        public void ContentLoaded()
        {
            // Queued at Background priority, so the flag changes only after higher-priority work
            // already queued, such as layout of the new content, has run. Scroll changes raised
            // before then do not start the timer.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                m_isContentLoaded = true;
            }));
        }

        public void ContentUnloaded()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                m_isContentLoaded = false;
            }));
        }

        /*
         * Event handlers
         */
        private void Scroller_Loaded(object sender, RoutedEventArgs e)
        {
            // A deadline of now sends ticks down the fade-in branch until startTimer moves it
            // forward.
            m_scrollbarTimeout = System.Environment.TickCount;

            // The timer ticks every 15 ms at Render priority. It exists only after the first
            // Loaded, so a startTimer call before then only records the deadline; a later Loaded
            // keeps the same timer.
            if (m_scrollbarTimer == null)
            {
                m_scrollbarTimer = new DispatcherTimer(DispatcherPriority.Render);
                m_scrollbarTimer.Tick += ScrollbarTimer_Tick;
                m_scrollbarTimer.Interval = new TimeSpan(0, 0, 0, 0, 15);
            }
        }

        private void Scroller_LayoutUpdated(object sender, EventArgs e)
        {
            if (m_scrollViewer == null)
            {
                m_scrollViewer = this.Template.FindName("scrollViewer", this) as ScrollViewer;
                m_scrollbarCover = this.Template.FindName("scrollbarCover", this) as Rectangle;
                m_scrollContent = this.Template.FindName("scrollContent", this) as FrameworkElement;
            }
        }

        private void ScrollbarTimer_Tick(object sender, EventArgs e)
        {
            // Before the deadline the cover fades out to reveal the scrollbar beneath it. After
            // the deadline it fades back in.
            if (System.Environment.TickCount < m_scrollbarTimeout)
            {
                // Fade out the scrollbar cover
                if (m_scrollbarCover.Opacity > 0)
                {
                    // Opacity drops by a quarter each tick (1, 0.75, 0.5625, ...) and falls below
                    // 0.01 after 17 ticks, about 255 ms. Tag holds 1 - Opacity so the fade-in can
                    // mirror the same curve.
                    m_scrollbarCover.Opacity *= 0.75;
                    m_scrollbarCover.Tag = 1.0 - m_scrollbarCover.Opacity;

                    // Close enough to zero, so hide the cover
                    if (m_scrollbarCover.Opacity < 0.01)
                    {
                        m_scrollbarCover.Opacity = 0;
                        // A Hidden cover keeps its layout space but takes no mouse input, so the
                        // scrollbar beneath it can be used. The timer keeps ticking until the
                        // fade-in finishes.
                        m_scrollbarCover.Visibility = Visibility.Hidden;
                    }
                }
            }
            else
            {
                // Make the scrollbar cover visible if necessary
                if (!m_scrollbarCover.IsVisible)
                {
                    m_scrollbarCover.Visibility = Visibility.Visible;
                }

                // Fade in the scrollbar cover
                if (m_scrollbarCover.Opacity < 1)
                {
                    // Tag is always a double here, because Opacity falls below 1 only in the
                    // fade-out branch, which sets Tag.
                    m_scrollbarCover.Tag = (double)m_scrollbarCover.Tag * 0.75;
                    m_scrollbarCover.Opacity = 1 - (double)m_scrollbarCover.Tag;

                    // Closy enough to one, so disable the timer
                    if (m_scrollbarCover.Opacity > .99)
                    {
                        m_scrollbarCover.Opacity = 1;
                        m_scrollbarTimer.Stop();
                    }
                }
            }
        }

        private void ScrollViewer_MouseMove(object sender, MouseEventArgs e)
        {
            // Force the scroll bar to show if the user moves a pointer over it
            if (sender == m_scrollViewer || (sender == m_scrollbarCover && m_scrollbarCover.Opacity > 0.5))
            {
                startTimer();
            }
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Force the scroll bar to show if the user moves the scrollbar
            if (sender == m_scrollViewer)
            {
                startTimer();
            }
        }

        private void ScrollbarCover_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Force the scroll bar to show if the user moves the scrollbar
            if (sender == m_scrollbarCover)
            {
                startTimer();
            }
        }

        /**
         * Start the show/hide timer
         */
        private void startTimer()
        {
            // Each interaction moves the deadline 2000 ms past now, even when the timer is already
            // running or cannot start yet.
            m_scrollbarTimeout = System.Environment.TickCount + SCROLLBAR_TIMEOUT_MS;

            if (m_isContentLoaded && m_scrollbarTimer != null && !m_scrollbarTimer.IsEnabled)
            {
                m_scrollbarTimer.Start();
            }
        }

    }
}
