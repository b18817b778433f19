// Stand-in for the Xamarin.FFImageLoading.Forms package, which NuGet does not serve here: only
// what the app calls. CachedImage is a plain Xamarin.Forms Image; its caching properties are
// stored but change nothing.
using System;
using System.Globalization;
using FFImageLoading.Cache;
using Xamarin.Forms;

namespace FFImageLoading.Cache
{
    public enum CacheType { Memory, Disk, All, None }
}

namespace FFImageLoading.Forms
{
    /// <summary>
    /// This stub derives from Xamarin.Forms Image, whereas the library's CachedImage derives from
    /// View and defines its own Source and Aspect properties.
    /// </summary>
    public class CachedImage : Image
    {
        static BindableProperty P<T>(string name) => BindableProperty.Create(name, typeof(T), typeof(CachedImage), default(T));

        public static readonly BindableProperty DownsampleToViewSizeProperty = P<bool>(nameof(DownsampleToViewSize));
        public static readonly BindableProperty LoadingPlaceholderProperty = P<ImageSource>(nameof(LoadingPlaceholder));
        public static readonly BindableProperty ErrorPlaceholderProperty = P<ImageSource>(nameof(ErrorPlaceholder));
        public static readonly BindableProperty BitmapOptimizationsProperty = P<bool?>(nameof(BitmapOptimizations));
        public static readonly BindableProperty CacheDurationProperty = P<TimeSpan?>(nameof(CacheDuration));
        public static readonly BindableProperty CacheTypeProperty = P<CacheType?>(nameof(CacheType));

        public bool DownsampleToViewSize { get => (bool)GetValue(DownsampleToViewSizeProperty); set => SetValue(DownsampleToViewSizeProperty, value); }
        public ImageSource LoadingPlaceholder { get => (ImageSource)GetValue(LoadingPlaceholderProperty); set => SetValue(LoadingPlaceholderProperty, value); }
        public ImageSource ErrorPlaceholder { get => (ImageSource)GetValue(ErrorPlaceholderProperty); set => SetValue(ErrorPlaceholderProperty, value); }
        public bool? BitmapOptimizations { get => (bool?)GetValue(BitmapOptimizationsProperty); set => SetValue(BitmapOptimizationsProperty, value); }
        /// <summary>In XAML a plain number means days: CacheDuration="500" is 500 days.</summary>
        [TypeConverter(typeof(CacheDurationConverter))]
        public TimeSpan? CacheDuration { get => (TimeSpan?)GetValue(CacheDurationProperty); set => SetValue(CacheDurationProperty, value); }
        public CacheType? CacheType { get => (CacheType?)GetValue(CacheTypeProperty); set => SetValue(CacheTypeProperty, value); }
    }

    public class CacheDurationConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value) => TimeSpan.FromDays(double.Parse(value, CultureInfo.InvariantCulture));
    }

    public class ImageSourceConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value) => new Xamarin.Forms.ImageSourceConverter().ConvertFromInvariantString(value);
    }
}
