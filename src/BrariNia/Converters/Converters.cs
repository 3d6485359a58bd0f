/*
 * Value converters for WPF bindings. They cover visibility from strings and booleans, boolean
 * inversion and opacity, equality of two bound values compared as strings, status and log brushes,
 * and width and height scaling for progress and audio meters. InverseBooleanConverter is the only
 * one whose ConvertBack works; every other one throws. The avatar converter turns a string into a
 * URI and decodes local files synchronously. For remote URLs it returns a placeholder immediately,
 * downloads on a background task and swaps the image in on the UI thread. Every result is
 * orientation-corrected from EXIF, frozen, and cached in a static dictionary shared by all
 * instances.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrariNia.Converters
{
    public class StringToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Null, non-string and empty values collapse; a whitespace-only string still counts as
        /// visible.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) => !string.IsNullOrEmpty(value as string) ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    public class StringEmptyToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c) => string.IsNullOrEmpty(value as string) ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    public class BoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Only a boxed true shows the element; null or any other type collapses it.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) => value is bool b && b ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Null or non-bool values make the element visible.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    public class InverseBooleanConverter : IValueConverter
    {
        /// <summary>
        /// Any non-bool input, including null, becomes true.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) => !(value is bool b && b);
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => !(v is bool b && b);
    }

    /// <summary>
    /// 为按钮等元素提供统一的可用/禁用透明度反馈。
    /// </summary>
    public class BoolToOpacityConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            // The parameter, parsed with the invariant culture, overrides the disabled opacity;
            // "0.3" turns false into 0.3. A missing or unparsable parameter falls back to 0.45.
            if (p is string disabled && double.TryParse(disabled, NumberStyles.Float, CultureInfo.InvariantCulture, out var opacity))
            {
                return value is bool b && b ? 1.0 : opacity;
            }
            // Keep disabled controls legible instead of making them look hidden.
            return value is bool enabled && enabled ? 1.0 : 0.45;
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>
    /// 两个绑定值一致时显示。
    /// </summary>
    public class EqualsToVisibilityMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, System.Type targetType, object parameter, CultureInfo culture)
        {
            // Values beyond the first two are ignored.
            if (values.Length < 2) return Visibility.Collapsed;
            // Comparing string forms makes an int 5 match the string "5". Two nulls also compare
            // equal.
            return Equals(values[0]?.ToString(), values[1]?.ToString())
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }

    public class EqualsToBooleanMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 2) return false;
            return Equals(values[0]?.ToString(), values[1]?.ToString());
        }
        public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }

    public class BatchStatusToBrushConverter : IValueConverter
    {
        static readonly SolidColorBrush GrayBrush = new(Color.FromRgb(0x94, 0xA3, 0xB8));
        static readonly SolidColorBrush FailedBrush = new(Color.FromRgb(0xF8, 0x71, 0x71));
        /// <summary>
        /// Only the Failed status is red; every other value, including null, is gray.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) => value is ViewModels.BatchStatus.Failed ? FailedBrush : GrayBrush;
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    public class FractionToWidthConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            // The value is a fraction and the parameter a full width: 0.25 with "200" gives 50,
            // 1.5 is capped at 200, and -0.2 becomes 0. A value that is not a double, such as an
            // int, yields 0.
            if (value is double d && p is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parent))
            {
                return Math.Max(0, Math.Min(parent, d * parent));
            }
            return 0.0;
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    public class AudioLevelToHeightConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only double and float are read; any other type counts as silence.
            double level = value switch
            {
                double d => d,
                float f => f,
                _ => 0.0
            };

            // The parameter has the form "rate,low,high". A part that fails to parse sets its
            // variable to 0 rather than keeping the default, because TryParse writes 0 on failure.
            var speakRate = 1.0;
            var low = 8.0;
            var high = 40.0;
            if (parameter is string config)
            {
                var parts = config.Split(',');
                if (parts.Length > 0)
                {
                    double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out speakRate);
                }
                if (parts.Length > 1)
                {
                    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out low);
                }
                if (parts.Length > 2)
                {
                    double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out high);
                }
            }

            var t = Math.Clamp(level, 0, 1);
            speakRate = Math.Clamp(speakRate, 0.35, 1.15);
            // Low is lifted by 18 and then held between 24 and high. With the defaults it becomes
            // 26.
            low = Math.Clamp(low + 18, 24, high);
            // An exponent below 1 lifts quiet levels: 0.25 becomes about 0.47. With the defaults
            // the height is then 26 + 0.47·14 ≈ 32.5.
            var shaped = Math.Pow(t, 0.55);
            // A speak rate above 1 can push the result past high, and this final clamp cuts it
            // back.
            return Math.Clamp(low + shaped * (high - low) * speakRate, low, high);
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }

    public class AudioLevelToMeterConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var level = value switch
            {
                double d => d,
                float f => f,
                _ => 0.0
            };

            // Uses the same 60 dB mapping as the waveform control: 0.5 (≈ -6 dB) gives about 0.9,
            // and non-finite values or values at or below 0.001 give 0.
            if (!double.IsFinite(level) || level <= 0.001)
            {
                return 0.0;
            }

            var decibels = 20.0 * Math.Log10(level);
            return Math.Clamp((decibels + 60.0) / 60.0, 0, 1);
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }

    public class ProgressToWidthConverter : IMultiValueConverter
    {
        public object Convert(object[] values, System.Type targetType, object parameter, CultureInfo culture)
        {
            // values[0] is the total width and values[1] a percentage, so 300 and 40 give 120.
            // Only negative results are floored; 150% gives 450.
            if (values.Length >= 2 && values[0] is double total && values[1] is double progress)
            {
                return Math.Max(0, progress * total / 100.0);
            }
            return 0.0;
        }
        public object[] ConvertBack(object value, System.Type[] t, object p, CultureInfo c) { throw new NotImplementedException(); }
    }

    public class LogKindToBrushConverter : IValueConverter
    {
        // 普通记录统一使用中性灰；只有真实失败记录保留醒目警示色。
        static readonly SolidColorBrush ErrorBrush = new(Color.FromRgb(0xF8, 0x71, 0x71));
        static readonly SolidColorBrush GrayBrush = new(Color.FromRgb(0x94, 0xA3, 0xB8));
        /// <summary>
        /// Only the exact lowercase string "error" gets the warning colour.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) => value as string == "error" ? ErrorBrush : GrayBrush;
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    public class AvatarImageSourceConverter : IValueConverter
    {
        /// <summary>
        /// The cache is shared across all converter instances. Keys are compared
        /// case-insensitively, so paths or URLs that differ only in letter case share one entry.
        /// </summary>
        static readonly ConcurrentDictionary<string, ImageSource> Cache = new(StringComparer.OrdinalIgnoreCase);
        static readonly ImageSource FallbackAvatar = CreateFallbackAvatar();
        // 避免每个头像都新建 HttpClient，防止连接池被释放后回收不及时。
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Empty input returns the fallback directly and never touches the cache.
            if (value is not string key || string.IsNullOrWhiteSpace(key))
            {
                return FallbackAvatar;
            }

            // 相同值可以直接复用已冻结的解码结果，避免滚动和属性通知反复读写图片。
            if (Cache.TryGetValue(key, out var cached) && cached is not null)
            {
                return cached;
            }

            // A remote URL always yields a non-null placeholder, so it is cached on the first call
            // even if the download later fails.
            var source = LoadAvatar(key);
            if (source is not null)
            {
                Cache[key] = source;
            }

            // 加载失败使用稳定本地兜底头像，而不是返回 null 导致列表项丢失。
            // 本地失败值不缓存，下次绑定刷新时可以重新读取可能恢复的文件；远程地址缓存的是占位图。
            return source ?? FallbackAvatar;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();

        /// <summary>
        /// Every exception from URI parsing or decoding is turned into null, so Convert shows the
        /// fallback instead of throwing inside the binding.
        /// </summary>
        static ImageSource? LoadAvatar(string key)
        {
            try
            {
                var uri = CreateUri(key);
                return uri is null ? null : LoadCorrectedImage(uri);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The absolute-URI check runs first, so a rooted Windows path already parses as a file
        /// URI. The File.Exists branch only handles existing relative paths, converting them to
        /// full-path file URIs.
        /// </summary>
        static Uri? CreateUri(string value)
        {
            // 直播平台返回的头像 CDN URL 使用 https；本地上传头像则保存为缓存目录下的完整文件路径。
            if (Uri.TryCreate(value, UriKind.Absolute, out var web))
            {
                return web;
            }
            if (File.Exists(value))
            {
                return new Uri(Path.GetFullPath(value), UriKind.Absolute);
            }
            return Uri.TryCreate(value, UriKind.RelativeOrAbsolute, out var relative) ? relative : null;
        }

        static ImageSource LoadCorrectedImage(Uri uri)
        {
            // 远程头像先下载到内存再解码。
            // 手机摄像头经常写入 EXIF 方向，直接交给 BitmapImage 会让侧头拍摄的
            // 头像发生旋转。此处先读取 EXIF 方向，再套用对应的变换，
            // 这样显示出来的都是已经摆正的图。
            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            {
                return LoadCorrectedRemoteImage(uri);
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit and releases it. IgnoreImageCache
            // bypasses WPF's URI image cache, so a replaced file at the same path is read again.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.UriSource = uri;
            bitmap.EndInit();

            // Freezing makes the decoded image read-only and shareable by every binding that gets
            // it from the cache.
            var source = ApplyOrientation(bitmap);
            if (source.CanFreeze)
            {
                source.Freeze();
            }
            return source;
        }

        static ImageSource LoadCorrectedRemoteImage(Uri uri)
        {
            // 界面线程不等网络：先返回显示兜底头像的占位图（随缓存复用，失败也不重复下载），
            // 后台下载解码完成后再回到界面线程换成摆正的头像。
            var placeholder = new DrawingImage(((DrawingImage)FallbackAvatar).Drawing);
            // The download blocks a thread-pool thread, not the UI thread, for at most the
            // client's 8-second timeout.
            Task.Run<ImageSource?>(() =>
            {
                try
                {
                    // 远程头像下载到内存后，复用与本地路径相同的解码、方向校正和冻结流程。
                    using var stream = new MemoryStream(Http.GetByteArrayAsync(uri).GetAwaiter().GetResult());
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    // Decodes at 96 pixels wide, keeping the aspect ratio.
                    bitmap.DecodePixelWidth = 96;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();

                    var source = ApplyOrientation(bitmap);
                    if (source.CanFreeze)
                    {
                        // The image is built on a pool thread, so it must be frozen before the
                        // UI-thread continuation can use it.
                        source.Freeze();
                    }
                    return source;
                }
                catch
                {
                    return null;
                }
            }).ContinueWith(task =>
            {
                // The body catches every exception, so the task does not fault here. A null result
                // just leaves the fallback drawing in place.
                if (task.Result is ImageSource source)
                {
                    // Replacing the drawing updates every element bound to this cached placeholder
                    // at once.
                    placeholder.Drawing = new ImageDrawing(source, new Rect(0, 0, source.Width, source.Height));
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
            return placeholder;
        }

        /// <summary>
        /// Reads EXIF orientation tag 274 from the APP1 IFD. A missing tag or a value of 1 means
        /// the image is already upright.
        /// </summary>
        static BitmapSource ApplyOrientation(BitmapSource source)
        {
            if (source.Metadata is not BitmapMetadata metadata)
            {
                return source;
            }

            var raw = SafeGetQuery(metadata, "/app1/ifd/{ushort=274}");
            // The tag may come back as ushort, short or int; negative values or other types become
            // 0 and leave the image unchanged.
            var orientation = raw switch
            {
                ushort value => value,
                short value when value >= 0 => (ushort)value,
                int value when value >= 0 => (ushort)value,
                _ => ushort.MinValue
            };
            if (orientation <= 1)
            {
                return source;
            }

            // 2 and 4 mirror horizontally and vertically, 3, 6 and 8 rotate by 180, 90 and 270
            // degrees, and 5 and 7 mirror and then rotate. Values above 8 map to null and are left
            // unchanged.
            Transform? transform = orientation switch
            {
                2 => new ScaleTransform(-1, 1),
                3 => new RotateTransform(180),
                4 => new ScaleTransform(1, -1),
                5 => CreateTransformGroup(new ScaleTransform(-1, 1), new RotateTransform(270)),
                6 => new RotateTransform(90),
                7 => CreateTransformGroup(new ScaleTransform(-1, 1), new RotateTransform(90)),
                8 => new RotateTransform(270),
                _ => null
            };

            return transform is null ? source : new TransformedBitmap(source, transform);
        }

        /// <summary>
        /// Children apply in the order they are added, so the mirror runs before the rotation.
        /// </summary>
        static TransformGroup CreateTransformGroup(params Transform[] transforms)
        {
            var group = new TransformGroup();
            foreach (var t in transforms)
            {
                group.Children.Add(t);
            }
            return group;
        }

        /// <summary>
        /// A 32×32-unit silhouette: a light disc, a gray head circle and a rounded gray body,
        /// frozen so every binding can share it.
        /// </summary>
        static ImageSource CreateFallbackAvatar()
        {
            // 用与圆形裁切相同的人物剪影作为兜底头像，避免破图或方形图标。
            var group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC)), null,
                new EllipseGeometry(new Point(16, 16), 16, 16)));
            group.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)), null,
                new EllipseGeometry(new Point(16, 12), 4.5, 4.5)));
            group.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)), null,
                new RectangleGeometry(new Rect(8.5, 18, 15, 8.5), 4, 4)));

            var image = new DrawingImage(group);
            image.Freeze();
            return image;
        }
        /// <summary>
        /// Any exception thrown by the metadata query becomes null, which ApplyOrientation treats
        /// as upright.
        /// </summary>
        static object SafeGetQuery(BitmapMetadata metadata, string query)
        {
            try { return metadata.GetQuery(query); }
            catch { return null; }
        }
    }
}
