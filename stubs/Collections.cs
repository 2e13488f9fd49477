// A stand-in of the EM2S platform: a collection of values over time intervals.
namespace FendaVia.Em2s.Collections;

public sealed class IntervalTimeCollection<T>
{
    private readonly List<(DateTime Start, DateTime End, T Value)> items = new List<(DateTime Start, DateTime End, T Value)>();

    public void Add(DateTime start, DateTime end, T value)
    {
        lock (items)
        {
            items.Add((start, end, value));
        }
    }

    /// <summary>
    /// Gets the values whose interval overlaps the range.
    /// </summary>
    public IEnumerable<T> GetValues(DateTime start, DateTime end) => GetValues(start, end, false);

    /// <summary>
    /// Gets the values whose interval overlaps the range or, when inside is true, lies wholly inside it.
    /// </summary>
    public IEnumerable<T> GetValues(DateTime start, DateTime end, bool inside)
    {
        lock (items)
        {
            return items
                .Where(item => inside ? start <= item.Start && item.End <= end : item.Start <= end && start <= item.End)
                .Select(item => item.Value)
                .ToArray();
        }
    }

    public void Remove(T value)
    {
        lock (items)
        {
            items.RemoveAll(item => EqualityComparer<T>.Default.Equals(item.Value, value));
        }
    }
}
