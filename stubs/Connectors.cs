// A stand-in of the EM2S platform: the connector's base class and the acquisition contract that the platform hands to it.
using System.Diagnostics;
using System.Runtime.Serialization;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Em2s.Connectors;

/// <summary>
/// A source of data that a connector acquires into a time series.
/// </summary>
public interface IDataConnectorTimeSeriesSource
{
    ITimeSeriesBase TimeSeries { get; }
}

/// <summary>
/// A source to acquire and the window, in UTC, of the samples wanted.
/// </summary>
public sealed class DataConnectorAcquisitionSource
{
    public DataConnectorAcquisitionSource(IDataConnectorTimeSeriesSource source, DateTime startTime, DateTime endTime)
    {
        Source = source;
        StartTime = startTime;
        EndTime = endTime;
    }

    public IDataConnectorTimeSeriesSource Source { get; }

    public DateTime StartTime { get; }

    public DateTime EndTime { get; }
}

/// <summary>
/// What the platform hands to a connector for one acquisition.
/// </summary>
public interface IDataConnectorAcquisitionContext
{
    IReadOnlyList<DataConnectorAcquisitionSource> Sources { get; }

    CancellationToken CancellationToken { get; }

    IProgress<string> Progress { get; }

    void ReportWarning(string message);

    void ReportWarning(string format, params object[] args);
}

/// <summary>
/// A sample acquired at a time, with a value or missing.
/// </summary>
public abstract class DataConnectorAcquiredDataSample
{
    protected DataConnectorAcquiredDataSample(DateTime time, bool isMissing)
    {
        Time = time;
        IsMissing = isMissing;
    }

    public DateTime Time { get; }

    public bool IsMissing { get; }
}

public sealed class DataConnectorAcquiredDataSample<T> : DataConnectorAcquiredDataSample
{
    public DataConnectorAcquiredDataSample(DateTime time, T value)
        : base(time, false)
    {
        Value = value;
    }

    private DataConnectorAcquiredDataSample(DateTime time)
        : base(time, true)
    {
    }

    public T Value { get; }

    public static DataConnectorAcquiredDataSample<T> CreateMissing(DateTime time) => new DataConnectorAcquiredDataSample<T>(time);
}

/// <summary>
/// The samples acquired for one time series.
/// </summary>
public abstract class DataConnectorAcquiredDataSamples : IEnumerable<DataConnectorAcquiredDataSample>
{
    public abstract IDataConnectorTimeSeriesSource Source { get; }

    public static DataConnectorAcquiredDataSamples<T> Create<T>(TimeSeriesBase<T> timeSeries, DataConnectorAcquiredDataSample<T>[] samples) =>
        new DataConnectorAcquiredDataSamples<T>(timeSeries, samples);

    public abstract IEnumerator<DataConnectorAcquiredDataSample> GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class DataConnectorAcquiredDataSamples<T> : DataConnectorAcquiredDataSamples
{
    private readonly TimeSeriesBase<T> timeSeries;
    private readonly DataConnectorAcquiredDataSample<T>[] samples;

    public DataConnectorAcquiredDataSamples(TimeSeriesBase<T> timeSeries, IEnumerable<DataConnectorAcquiredDataSample<T>> samples)
    {
        this.timeSeries = timeSeries;
        this.samples = samples.ToArray();
    }

    public override IDataConnectorTimeSeriesSource Source => timeSeries.Source;

    public override IEnumerator<DataConnectorAcquiredDataSample> GetEnumerator() => ((IEnumerable<DataConnectorAcquiredDataSample>)samples).GetEnumerator();
}

/// <summary>
/// The base of every connector that the platform configures, validates and runs.
/// </summary>
[DataContract(Namespace = "http://schemas.fendavia.com/em2s/1.0.0")]
public abstract class DataConnector
{
    protected DataConnector()
    {
    }

    [Obsolete("Use the parameterless constructor and set the name to the Name property")]
    protected DataConnector(string name)
    {
        Name = name;
    }

    [DataMember]
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the time zone of the times that the connector reads; null when they are in UTC.
    /// </summary>
    public SystemTimeZone SystemTimeZone { get; set; }

    protected abstract TraceSource TraceSource { get; }

    /// <summary>
    /// The platform's acquisition call.
    /// </summary>
    public IReadOnlyList<DataConnectorAcquiredDataSamples> Acquire(IDataConnectorAcquisitionContext context) => OnAcquire(context);

    /// <summary>
    /// The platform's validation call: the data annotations of the properties, then the connector's own rules.
    /// </summary>
    public void Validate(ObjectValidationContext context)
    {
        context.ValidateProperties(this);
        OnValidate((IObjectValidationContext)context);
        OnValidate((IConfigurationVersionObjectValidationContext)context);
    }

    protected virtual void OnValidate(IObjectValidationContext context)
    {
    }

    protected virtual void OnValidate(IConfigurationVersionObjectValidationContext context)
    {
    }

    protected abstract IReadOnlyList<DataConnectorAcquiredDataSamples> OnAcquire(IDataConnectorAcquisitionContext context);
}
