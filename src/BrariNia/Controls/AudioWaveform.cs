/*
 * Draws a centred row of rounded vertical bars. Each bar's height mixes a fixed base shape, a
 * rolling history of the Level property and a slow cosine "breathing" motion. A render-priority
 * DispatcherTimer at about 30 ticks per second shifts that history one slot left, writes the
 * newest level on a 60 dB log scale into the last slot, and invalidates the visual. OnRender then
 * reads the history together with a Stopwatch that drives the breathing phase. The timer and
 * stopwatch run only while the control is both loaded and visible, and stopping them together
 * freezes the phase so it resumes where it paused.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace BrariNia.Controls
{
    /// <summary>
    /// 渲染一条不表达真实音高、仅随音频能量刷新的圆角柱形波纹。
    /// </summary>
    public sealed class AudioWaveform : FrameworkElement
    {
        /// <summary>
        /// Base heights, cycled by bar index modulo 18 and clamped into the current
        /// minimum..maximum range at render time. These are the heights silent bars sit at; with
        /// the default 4..40 range, 42 draws as 40.
        /// </summary>
        private static readonly double[] PersonalityHeights =
        {
            16, 29, 22, 37, 25, 33, 18, 42, 28,
            22, 35, 19, 31, 24, 39, 20, 27, 17
        };

        /// <summary>
        /// Expected in 0..1. Setting it only redraws; the bars move to the new value on the next
        /// timer tick, which samples Level into the history.
        /// </summary>
        public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(
            nameof(Level), typeof(double), typeof(AudioWaveform),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty BarBrushProperty = DependencyProperty.Register(
            nameof(BarBrush), typeof(Brush), typeof(AudioWaveform),
            new FrameworkPropertyMetadata(Brushes.DeepSkyBlue, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty BarCountProperty = DependencyProperty.Register(
            nameof(BarCount), typeof(int), typeof(AudioWaveform),
            new FrameworkPropertyMetadata(18, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty BarWidthProperty = DependencyProperty.Register(
            nameof(BarWidth), typeof(double), typeof(AudioWaveform),
            new FrameworkPropertyMetadata(4.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty BarGapProperty = DependencyProperty.Register(
            nameof(BarGap), typeof(double), typeof(AudioWaveform),
            new FrameworkPropertyMetadata(5.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty MinimumBarHeightProperty = DependencyProperty.Register(
            nameof(MinimumBarHeight), typeof(double), typeof(AudioWaveform),
            new FrameworkPropertyMetadata(4.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty MaximumBarHeightProperty = DependencyProperty.Register(
            nameof(MaximumBarHeight), typeof(double), typeof(AudioWaveform),
            new FrameworkPropertyMetadata(40.0, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Added inside the cosine for every bar, so it shifts the whole breathing wave without
        /// changing its 1.28 s period.
        /// </summary>
        public static readonly DependencyProperty PhaseOffsetProperty = DependencyProperty.Register(
            nameof(PhaseOffset), typeof(double), typeof(AudioWaveform),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        private readonly DispatcherTimer _phaseTimer;
        private readonly Stopwatch _phaseClock = new();
        /// <summary>
        /// One entry per bar in 0..1, with the oldest value at index 0. It stays empty until the
        /// first tick.
        /// </summary>
        private double[] _levelHistory = Array.Empty<double>();

        public AudioWaveform()
        {
            // Pixel snapping plus layout rounding keep the narrow bars from blurring across device
            // pixels.
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;
            _phaseTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(1000.0 / 30.0)
            };
            _phaseTimer.Tick += AnimatePhase;
            // All three events call the same check, so the timer stops whenever the control leaves
            // the tree or becomes hidden.
            Loaded += (_, _) => RefreshAnimationActivity();
            Unloaded += (_, _) => RefreshAnimationActivity();
            IsVisibleChanged += (_, _) => RefreshAnimationActivity();
        }

        public double Level
        {
            get => (double)GetValue(LevelProperty);
            set => SetValue(LevelProperty, value);
        }

        public Brush BarBrush
        {
            get => (Brush)GetValue(BarBrushProperty);
            set => SetValue(BarBrushProperty, value);
        }

        public int BarCount
        {
            get => (int)GetValue(BarCountProperty);
            set => SetValue(BarCountProperty, value);
        }

        public double BarWidth
        {
            get => (double)GetValue(BarWidthProperty);
            set => SetValue(BarWidthProperty, value);
        }

        public double BarGap
        {
            get => (double)GetValue(BarGapProperty);
            set => SetValue(BarGapProperty, value);
        }

        public double MinimumBarHeight
        {
            get => (double)GetValue(MinimumBarHeightProperty);
            set => SetValue(MinimumBarHeightProperty, value);
        }

        public double MaximumBarHeight
        {
            get => (double)GetValue(MaximumBarHeightProperty);
            set => SetValue(MaximumBarHeightProperty, value);
        }

        /// <summary>波纹呼吸动画的正弦相位偏移（弧度）。</summary>
        public double PhaseOffset
        {
            get => (double)GetValue(PhaseOffsetProperty);
            set => SetValue(PhaseOffsetProperty, value);
        }

        private void RefreshAnimationActivity()
        {
            // Both conditions are required; a loaded but collapsed control does not tick.
            var shouldRun = IsLoaded && IsVisible;
            if (shouldRun)
            {
                // 恢复时保持冻结的相位，避免从最低音柱向上突跳。
                _phaseClock.Start();
                _phaseTimer.Start();
            }
            else
            {
                StopAnimation();
            }
        }

        private void StopAnimation()
        {
            _phaseTimer.Stop();
            _phaseClock.Stop();
        }

        /// <summary>
        /// 每帧将历史音量左移一格，并把最新音量换算为分贝刻度写入最右侧的柱。
        /// </summary>
        private void AnimatePhase(object? sender, EventArgs e)
        {
            // A BarCount below 1 is treated as one bar here and in OnRender, so the two agree on
            // the array length.
            var barCount = Math.Max(1, BarCount);
            if (_levelHistory.Length != barCount)
            {
                // A resize allocates a zeroed array, so after a BarCount change every bar falls
                // back to its base height until new levels scroll in.
                _levelHistory = new double[barCount];
            }

            // Moves every entry one slot left and drops index 0. With a single bar this copies
            // nothing and the slot is simply overwritten.
            Array.Copy(_levelHistory, 1, _levelHistory, 0, barCount - 1);
            // NaN or infinite input counts as silence.
            var rawLevel = double.IsFinite(Level) ? Math.Clamp(Level, 0, 1) : 0;
            // Maps amplitude to a 60 dB window: 1 gives 1, 0.1 (-20 dB) gives 40/60 ≈ 0.67, and
            // 0.01 gives ≈ 0.33. Anything under 0.001 is forced to 0 so Log10 never sees 0.
            _levelHistory[^1] = rawLevel < 0.001
                ? 0
                : Math.Clamp((20.0 * Math.Log10(rawLevel) + 60.0) / 60.0, 0, 1);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            var barCount = Math.Max(1, BarCount);
            var barWidth = Math.Max(1, BarWidth);
            var barGap = Math.Max(0, BarGap);
            // With the defaults this is 18·4 + 17·5 = 157 units.
            var contentWidth = barCount * barWidth + (barCount - 1) * barGap;
            // Centres the row; if the row is wider than the control it starts at 0 and overflows
            // on the right.
            var startX = Math.Max(0, (ActualWidth - contentWidth) / 2);
            // The maximum is raised to at least MinimumBarHeight but capped at ActualHeight − 2
            // (no less than 1). A 30-unit-tall control therefore tops out at 28.
            var maximumHeight = Math.Min(Math.Max(MinimumBarHeight, MaximumBarHeight), Math.Max(1, ActualHeight - 2));
            // The minimum is at least 2 and never above the maximum, so the clamps below always
            // receive an ordered range.
            var minimumHeight = Math.Min(Math.Max(2, MinimumBarHeight), maximumHeight);
            var elapsedSeconds = _phaseClock.Elapsed.TotalSeconds;

            for (var index = 0; index < barCount; index++)
            {
                // Bars without history yet (before the first tick) use level 0.
                var audioLevel = index < _levelHistory.Length ? _levelHistory[index] : 0;
                var personalityHeight = Math.Clamp(PersonalityHeights[index % PersonalityHeights.Length], minimumHeight, maximumHeight);
                // 缓慢轻微起伏的呼吸波纹，有声时叠加实时音量幅度。
                var motion = SystemParameters.ClientAreaAnimation
                    ? (1 - Math.Cos(2 * Math.PI * (elapsedSeconds + (index % 7) * 0.13) / 1.28 + PhaseOffset)) / 2
                    : 1;
                // Blends from the base height toward the maximum by level, then scales by
                // 0.86..1.0 with motion. For example, base 22, maximum 40 and level 0.5 give 31,
                // which breathes between 26.7 and 31. Motion cycles 0..1 every 1.28 s, each bar
                // offset by (index % 7)·0.13 s. When client-area animation is off, motion is fixed
                // at 1, giving full height and full opacity.
                var height = (personalityHeight + (maximumHeight - personalityHeight) * audioLevel)
                    * (0.86 + 0.14 * motion);
                var x = startX + index * (barWidth + barGap);
                // Bars are centred vertically, so they grow up and down equally.
                var y = (ActualHeight - height) / 2;

                // Opacity breathes between 0.68 and 1.0 in step with height. The Pop below must
                // stay paired with this push.
                drawingContext.PushOpacity(0.68 + 0.32 * motion);
                // A corner radius of half the width rounds both ends into pill shapes.
                drawingContext.DrawRoundedRectangle(
                    BarBrush,
                    null,
                    new Rect(x, y, barWidth, height),
                    barWidth / 2,
                    barWidth / 2);
                drawingContext.Pop();
            }
        }
    }
}
