// A stand-in of the EM2S platform: the general helpers that connectors use.
using System.Diagnostics;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s;

/// <summary>
/// Argument checks, each throwing an argument exception when its condition fails.
/// </summary>
public static class ValidationHelper
{
    public static void IsNotNull<T>(T value, string name)
    {
        if (value == null)
        {
            throw new ArgumentNullException(name);
        }
    }

    public static void IsNotNullOrWhiteSpace(string value, string name) => IsTrue(!string.IsNullOrWhiteSpace(value), name);

    public static void IsTrue(bool condition, string name) => IsTrue<ArgumentException>(condition, name);

    public static void IsTrue<TException>(bool condition, string name)
        where TException : Exception
    {
        if (!condition)
        {
            throw (TException)Activator.CreateInstance(typeof(TException), name);
        }
    }

    public static void IsUtcDateTime(DateTime value, string name) => IsTrue(value.Kind == DateTimeKind.Utc, name);

    public static void HasNoMillisecond(DateTime value, string name) => IsTrue(value.Ticks % TimeSpan.TicksPerSecond == 0, name);

    public static void IsLessOrEqualThan<T>(T value, T other, string name = null)
        where T : IComparable<T> => IsTrue<ArgumentOutOfRangeException>(value.CompareTo(other) <= 0, name);

    public static void IsGreaterThan<T>(T value, T other, string name = null)
        where T : IComparable<T> => IsTrue<ArgumentOutOfRangeException>(value.CompareTo(other) > 0, name);

    public static void AllItemsAreNotNull<T>(IEnumerable<T> items, string name)
    {
        IsNotNull(items, name);
        IsTrue(items.All(item => item != null), name);
    }
}

public static class StringHelper
{
    public static string FormatCurrentCulture(string format, params object[] args) => string.Format(CultureInfo.CurrentCulture, format, args);

    public static string FormatInvariantCulture(string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);
}

public static class ComparisonHelper
{
    public static T Min<T>(T first, T second)
        where T : IComparable<T> => first.CompareTo(second) <= 0 ? first : second;

    public static T Max<T>(T first, T second)
        where T : IComparable<T> => first.CompareTo(second) >= 0 ? first : second;
}

public static class DateTimeHelper
{
    public static DateTime UtcNowInSeconds => DateTime.UtcNow.RoundToSeconds();

    public static DateTime UtcMinValueInSeconds => DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

    public static string ToStringIso8601Format(DateTime time) => time.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Drops the fraction of a second.
    /// </summary>
    public static DateTime RoundToSeconds(this DateTime time) => new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, time.Kind);

    public static bool IsBetween(this DateTime time, DateTime start, DateTime end) => start <= time && time <= end;
}

public static class AttributeHelper
{
    /// <summary>
    /// Gets the display name of a class or a property, its name when it has none.
    /// </summary>
    public static string GetDisplayName(MemberInfo member) => member.GetCustomAttribute<LocalizableDisplayNameAttribute>()?.DisplayName ?? member.Name;

    public static string GetDisplayName<T>(Expression<Func<T, object>> property) => GetDisplayName(GetMember(property));

    internal static MemberInfo GetMember(LambdaExpression property) =>
        ((MemberExpression)(property.Body is UnaryExpression conversion ? conversion.Operand : property.Body)).Member;
}

public static class TraceSourceExtensions
{
    public static TraceSource Create<T>() => new TraceSource(typeof(T).FullName);
}

/// <summary>
/// The time zone of the times that a connector reads.
/// </summary>
public sealed class SystemTimeZone
{
    private readonly TimeZoneInfo timeZone;

    public SystemTimeZone(TimeZoneInfo timeZone)
    {
        this.timeZone = timeZone;
    }

    /// <summary>
    /// Converts a local time of this zone to UTC; null for a time that does not exist in the zone.
    /// </summary>
    public DateTime? ConvertTimeToUtc(DateTime local) =>
        timeZone.IsInvalidTime(local) ? null : TimeZoneInfo.ConvertTimeToUtc(local, timeZone);
}
