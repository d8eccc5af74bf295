// Stand-in for the host's common helpers that the calendar parts use: time and day-start shifting, colours,
// translations, help topics, timeline saving.
using System.Globalization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;

namespace Finkit.ManicTime.Common
{
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string genericTypeName);
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>The host's translations; the stand-in has none, so a key translates to itself.</summary>
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>The host's persistence service that the Exchange loaders receive.</summary>
    public interface IPE
    {
    }

    public sealed class DataType
    {
        public static readonly DataType DateTime = new();

        /// <summary>The value converted to the data type (a date time is kept in UTC).</summary>
        public static object Convert(object value, DataType dataType) => value switch
        {
            DateTimeOffset offset => offset.UtcDateTime,
            System.DateTime time => time.ToUniversalTime(),
            string text when text.Length > 0 => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture).UtcDateTime,
            _ => null,
        };
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class Constants
    {
        public const int OutlookCalendarHistoryInDays = 7;
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    public class TimeRange
    {
        public DateTime From { get; private init; }
        public DateTime To { get; private init; }

        public static TimeRange Until(DateTime from, DateTime to) => new() { From = from, To = to };
    }

    public class TimeProviders
    {
        public static TimeProviders Live { get; } = new();

        public DateTime Now => DateTime.Now;
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;

        public static DateTime ToClockLocalTime(this DateTime time) => time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public static class DayNumberExtensions
    {
        /// <summary>The date of a host day number (days since 0001-01-01).</summary>
        public static DateTime ConvertToDateTime(this int date, CultureInfo culture) => DateTime.MinValue.AddDays(date);
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class DayStartShiftAppSettingsExtensions
    {
        public const string DayStartShiftSetting = "DayStartShift";

        public static TimeSpan GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<TimeSpan?>(DayStartShiftSetting) ?? TimeSpan.Zero;

        /// <summary>The host day number of the day that holds the time.</summary>
        public static int AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date.FromUnshiftedDateTime();

        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }

    public static class DateTimeHelper
    {
        /// <summary>The host day number of the time's date.</summary>
        public static int FromUnshiftedDateTime(this DateTime time) => (int)(time.Date - DateTime.MinValue).TotalDays;
    }

    public static class WindowsDayStartShiftHelper
    {
        /// <summary>The first instant of the host day.</summary>
        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) => DateTime.MinValue.AddDays(date) + dayStartShift;

        /// <summary>The last instant of the host day.</summary>
        public static DateTime AsEndDateTime(this int date, TimeSpan dayStartShift) => date.AsStartDateTime(dayStartShift).AddDays(1).AddTicks(-1);
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string details) =>
            string.IsNullOrEmpty(details) || details == displayName ? displayName : displayName + Environment.NewLine + details;

        public static string GetPluginTooltipDescription(this string displayName, string details) => GetPluginDetailsDescription(displayName, details);
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();
    }

    /// <summary>Colours packed as ints (0xAARRGGBB).</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte red, byte green, byte blue) => unchecked((int)0xFF000000) | red << 16 | green << 8 | blue;

        /// <summary>The colour of a "#RRGGBB" or "#AARRGGBB" text.</summary>
        public static int ToArgb(string color)
        {
            var value = uint.Parse(color.TrimStart('#'), NumberStyles.HexNumber);
            return unchecked((int)(color.TrimStart('#').Length <= 6 ? value | 0xFF000000 : value));
        }

        public static int ToRgb(this string color) => ToArgb(color);
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked from the key, the same for the same key.</summary>
        public static int GetRandomColor(string key)
        {
            var hash = key.Aggregate(17, (h, c) => unchecked(h * 31 + char.ToLowerInvariant(c)));
            return ColorHelper.RgbValuesToColor((byte)(hash >> 16), (byte)(hash >> 8), (byte)hash);
        }
    }

    /// <summary>The host's hidden constants: the stand-in returns the key itself (no table of the real values).</summary>
    public static class ConstantLookup
    {
        public static int GetInt(int key) => key;
    }

    /// <summary>The host's hidden strings: the stand-in returns its argument unchanged (no decoder).</summary>
    public static class Base64Helper
    {
        public static string FromBase64(string text) => text;
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Windows.Media.Color FromArgb(int argb) =>
            System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines to the host; saving stamps a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        private long lastTimestamp;

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = Interlocked.Increment(ref lastTimestamp);
            return Task.FromResult(timeline);
        }
    }
}
