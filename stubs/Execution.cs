// A stand-in of the EM2S platform: the acquisition context that the platform hands to a connector.
using FendaVia.Em2s.Connectors;

namespace FendaVia.Em2s.Execution;

/// <summary>
/// The platform's acquisition context: it collects the warnings and progress messages of an acquisition.
/// </summary>
public sealed class DataConnectorAcquisitionContext : IDataConnectorAcquisitionContext, IProgress<string>
{
    public DataConnectorAcquisitionContext(IEnumerable<DataConnectorAcquisitionSource> sources, CancellationToken cancellationToken = default)
    {
        Sources = sources.ToArray();
        CancellationToken = cancellationToken;
    }

    public IReadOnlyList<DataConnectorAcquisitionSource> Sources { get; }

    public CancellationToken CancellationToken { get; }

    public IProgress<string> Progress => this;

    public List<string> Warnings { get; } = new List<string>();

    public List<string> ProgressMessages { get; } = new List<string>();

    public void ReportWarning(string message) => Warnings.Add(message);

    public void ReportWarning(string format, params object[] args) => ReportWarning(StringHelper.FormatCurrentCulture(format, args));

    void IProgress<string>.Report(string value) => ProgressMessages.Add(value);
}
