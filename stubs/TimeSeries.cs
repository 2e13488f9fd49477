// A stand-in of the EM2S platform: time series and the connector sources that fill them.
using System.Runtime.Serialization;
using FendaVia.Em2s.Annotations;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Connectors;

namespace FendaVia.Em2s.TimeSeries;

public interface ITimeSeriesBase
{
}

/// <summary>
/// A time series, filled by its source.
/// </summary>
public abstract class TimeSeriesBase<T> : ITimeSeriesBase
{
    private TimeSeriesDataConnectorSource<T> source;

    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the source of the time series, which is given this time series in turn.
    /// </summary>
    public TimeSeriesDataConnectorSource<T> Source
    {
        get => source;
        set
        {
            source = value;
            source.TimeSeries = this;
        }
    }
}

public sealed class ScalarTimeSeries : TimeSeriesBase<double>
{
}

/// <summary>
/// The source of a time series in a connector.
/// </summary>
[DataContract(Namespace = "http://schemas.fendavia.com/em2s/1.0.0")]
public abstract class TimeSeriesDataConnectorSource<T> : IDataConnectorTimeSeriesSource
{
    public TimeSeriesBase<T> TimeSeries { get; set; }

    ITimeSeriesBase IDataConnectorTimeSeriesSource.TimeSeries => TimeSeries;

    public virtual LocalizableString DisplayName => LocalizableString.FromString(AttributeHelper.GetDisplayName(GetType()));

    protected abstract DataConnector DataConnectorCore { get; }

    /// <summary>
    /// The platform's validation call: the data annotations of the properties.
    /// </summary>
    public virtual void Validate(IObjectValidationContext context) => context.ValidateProperties(this);
}
