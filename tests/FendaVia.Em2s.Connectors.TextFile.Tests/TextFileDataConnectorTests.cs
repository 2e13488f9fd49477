using System.Globalization;
using FendaVia.Em2s.Connectors;
using FendaVia.Em2s.Connectors.TextFile;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.IO;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Em2s.Connectors.TextFile.Tests;

public sealed class TextFileDataConnectorTests : IDisposable
{
    private static readonly DateTime From = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime To = new DateTime(2024, 12, 31, 0, 0, 0, DateTimeKind.Utc);

    private readonly string folder = Directory.CreateTempSubdirectory("em2s-textfile-").FullName;

    public TextFileDataConnectorTests()
    {
        Directory.CreateDirectory(InputPath);
    }

    private string InputPath => Path.Combine(folder, "input");

    private string BackupPath => Path.Combine(folder, "backup");

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void AcquiresByColumnNumber()
    {
        WriteInput("plant.csv", "01/03/2024 10:00;1.5;20", "01/03/2024 10:10;2.5;21");
        var connector = NewConnector<TextFileDataConnector>();
        var source = NewSource(connector, s => s.ColumnNumber = 3);

        var samples = Acquire(connector, out var context, source);

        Assert.Equal(new[] { "2024-03-01T10:00:00 20", "2024-03-01T10:10:00 21" }, Texts(samples, source));
        Assert.Empty(context.Warnings);
    }

    private T NewConnector<T>()
        where T : TextFileDataConnector, new() => new T
        {
            Name = "Plant",
            Provider = new FileProvider { FolderPath = InputPath },
            BackupPath = BackupPath,
            Pattern = "*.csv",
            StartLine = 1,
            DateTimeColumnNumber = 1,
            DataSeparator = ";",
        };

    private static TextFileDataConnectorSource NewSource(TextFileDataConnector connector, Action<TextFileDataConnectorSource> configure)
    {
        var source = new TextFileDataConnectorSource { DataConnector = connector, DecimalSeparator = "." };
        configure(source);
        _ = new ScalarTimeSeries { Name = "Series", Source = source };
        return source;
    }

    private void WriteInput(string name, params string[] lines) => File.WriteAllLines(Path.Combine(InputPath, name), lines);

    private static IReadOnlyList<DataConnectorAcquiredDataSamples> Acquire(
        DataConnector connector, out DataConnectorAcquisitionContext context, params IDataConnectorTimeSeriesSource[] sources)
    {
        context = new DataConnectorAcquisitionContext(sources.Select(s => new DataConnectorAcquisitionSource(s, From, To)));
        return connector.Acquire(context);
    }

    private static string[] Texts(IReadOnlyList<DataConnectorAcquiredDataSamples> samples, IDataConnectorTimeSeriesSource source) =>
        samples.Where(s => s.Source == source)
            .SelectMany(s => s.Cast<DataConnectorAcquiredDataSample<double>>())
            .Select(s => DateTimeHelper.ToStringIso8601Format(s.Time) + " " + (s.IsMissing ? "missing" : s.Value.ToString(CultureInfo.InvariantCulture)))
            .ToArray();
}
