/*
 * Builds a text-file connector and its sources from command-line options, links each source to a
 * scalar time series, and registers those series in an entity store for validation. If validation
 * reports no errors, it acquires samples for every source between a start time and an end time and
 * prints one tab-separated line per sample. Ctrl+C cancels a shared token, which stops a repeating
 * run between passes.
 */
using System.Globalization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Connectors;
using FendaVia.Em2s.Connectors.TextFile;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.IO;
using FendaVia.Em2s.TimeSeries;

namespace TextFileAcquisition;

/// <summary>
/// Does the EM2S platform's part for the text-file connector: configures a connector from options, validates it the
/// platform's way, then acquires and prints the samples, once or every --every seconds.
/// </summary>
internal static class Program
{
    private const string Usage =
        "usage: TextFileAcquisition --input DIR --backup DIR --pattern GLOB --separator TEXT (--column NUMBER|HEADER | --mnemonic NAME)... [more options: see README]";

    private static int Main(string[] args)
    {
        // Arguments are read in pairs, so "--column 3 --column Temp" puts two values under
        // "--column", and an odd trailing argument is dropped; Option returns the last value, so a
        // repeated single-valued option keeps its last occurrence.
        var options = Enumerable.Range(0, args.Length / 2).ToLookup(i => args[2 * i], i => args[(2 * i) + 1]);
        string Option(string name) => options[name].LastOrDefault();
        int Number(string name, int fallback) => Option(name) is { } value ? int.Parse(value, CultureInfo.InvariantCulture) : fallback;
        // A time without a zone is taken as UTC, and the result is always converted to UTC.
        DateTime? Time(string name) => Option(name) is { } value
            ? DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal)
            : null;

        var columns = options["--column"].ToArray();
        var mnemonics = options["--mnemonic"].ToArray();
        // Exit code 2 means no column or mnemonic was given.
        if (columns.Length + mnemonics.Length == 0)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        // Any mnemonic, or either of the two column options, selects the mnemonic connector; its
        // column numbers default to 0 when those options are absent.
        var connector = mnemonics.Length > 0 || options.Contains("--mnemonic-column") || options.Contains("--value-column")
            ? new TextFileDataConnectorWithMnemonic { MnemonicColumnNumber = Number("--mnemonic-column", 0), ValueColumnNumber = Number("--value-column", 0) }
            : new TextFileDataConnector();
        connector.Name = Option("--name") ?? "TextFile";
        connector.Provider = Option("--input") is { } input ? new FileProvider { FolderPath = input } : null;
        connector.BackupPath = Option("--backup");
        connector.Pattern = Option("--pattern");
        connector.BackupRetentionRange = Option("--retention") is { } retention ? TimeSpan.Parse(retention, CultureInfo.InvariantCulture) : null;
        connector.StartLine = Number("--start-line", 1);
        connector.DateTimeColumnNumber = Number("--date-column", 1);
        connector.DataSeparator = Option("--separator");
        connector.DateTimeFormat = Option("--date-format") ?? connector.DateTimeFormat;
        connector.SystemTimeZone = Option("--time-zone") is { } zone ? new SystemTimeZone(TimeZoneInfo.FindSystemTimeZoneById(zone)) : null;

        var sources = new List<TextFileDataConnectorSourceBase>();
        foreach (var column in columns)
        {
            var source = new TextFileDataConnectorSource { DataConnector = connector };
            // NumberStyles.None accepts digits only, so "3" selects column 3, while "-3", " 3" or
            // "Temp" are matched as header text.
            if (int.TryParse(column, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            {
                source.ColumnNumber = number;
            }
            else
            {
                source.ColumnHeader = column;
            }

            sources.Add(source);
            // The series is not stored here; the loop below reaches it through source.TimeSeries.
            _ = new ScalarTimeSeries { Name = column, Source = source };
        }

        foreach (var mnemonic in mnemonics)
        {
            // Any mnemonic forces the mnemonic connector above, so this cast always succeeds here.
            var source = new TextFileDataConnectorSourceWithMnemonic { DataConnector = connector as TextFileDataConnectorWithMnemonic, Mnemonic = mnemonic };
            sources.Add(source);
            _ = new ScalarTimeSeries { Name = mnemonic, Source = source };
        }

        var entities = new EntityStore();
        foreach (var source in sources)
        {
            source.FileName = Option("--file-name");
            // Every source shares the same file name and separators; the decimal separator
            // defaults to "." and the missing-value marker keeps the source's own default.
            source.DecimalSeparator = Option("--decimal-separator") ?? ".";
            source.MissingValue = Option("--missing-value") ?? source.MissingValue;
            entities.Add(source.TimeSeries);
        }

        // The connector and every source report into one context, so all errors and warnings are
        // printed together before exit code 1 is returned.
        var validation = new ObjectValidationContext(entities);
        connector.Validate(validation);
        sources.ForEach(source => source.Validate(validation));
        validation.Errors.ForEach(error => Console.WriteLine("error: " + error.Message));
        validation.Warnings.ForEach(warning => Console.WriteLine("warning: " + warning));
        if (validation.Errors.Count > 0)
        {
            return 1;
        }

        // Seconds may be fractional: "2.5" repeats every 2.5 s, and without the option only one
        // pass runs.
        var every = Option("--every") is { } seconds ? TimeSpan.FromSeconds(double.Parse(seconds, CultureInfo.InvariantCulture)) : (TimeSpan?)null;
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel keeps the process alive, so the loop ends through the token and the
            // connector is still disposed.
            e.Cancel = true;
            stop.Cancel();
        };

        // The start stays fixed across passes, while the end is taken again each pass unless --to
        // is given.
        var from = Time("--from") ?? DateTimeHelper.UtcMinValueInSeconds;
        using (connector)
        {
            // WaitOne returns true once the token is cancelled, which ends the loop; otherwise it
            // waits the full interval before the next pass.
            do
            {
                var to = Time("--to") ?? DateTimeHelper.UtcNowInSeconds;
                var context = new DataConnectorAcquisitionContext(sources.Select(source => new DataConnectorAcquisitionSource(source, from, to)), stop.Token);
                foreach (var samples in connector.Acquire(context))
                {
                    // Samples are read as doubles, and a missing sample is printed as "missing".
                    foreach (var sample in samples.Cast<DataConnectorAcquiredDataSample<double>>())
                    {
                        Console.WriteLine(string.Join(
                            '\t',
                            ((TextFileDataConnectorSourceBase)samples.Source).DisplayName,
                            DateTimeHelper.ToStringIso8601Format(sample.Time),
                            sample.IsMissing ? "missing" : sample.Value.ToString(CultureInfo.InvariantCulture)));
                    }
                }

                context.Warnings.ForEach(warning => Console.WriteLine("warning: " + warning));
            }
            while (every.HasValue && !stop.Token.WaitHandle.WaitOne(every.Value));
        }

        // Exit code 0 is returned after a single pass or after a cancelled repeating run.
        return 0;
    }
}
