/*
 * Exercises the text file connectors end to end: each test writes CSV lines into a fresh temporary
 * input folder, builds a connector and its sources with the helpers at the bottom, then runs the
 * platform's Acquire or Validate call and checks the samples, warnings and errors that come back.
 * Acquire flattens the acquired samples into "time value" strings in invariant culture so
 * expectations read as plain text. Every source is linked to a ScalarTimeSeries before use,
 * because acquisition and validation reach the series through the source. The backup folder shares
 * the test's temporary folder, so nothing outlives the test.
 */
using System.Globalization;
using System.Runtime.Serialization;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.IO;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Em2s.Connectors.TextFile.Tests;

/// <summary>
/// Runs the connectors as the platform does, on files that each test writes to its own folder.
/// </summary>
public sealed class TextFileDataConnectorTests : IDisposable
{
    /// <summary>
    /// Default acquisition window, wide enough to cover every line the tests write unless a test
    /// passes its own bounds.
    /// </summary>
    private static readonly DateTime From = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime To = new DateTime(2024, 12, 31, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Each test instance gets its own folder, so tests can run side by side without seeing each
    /// other's files.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("em2s-textfile-").FullName;

    public TextFileDataConnectorTests()
    {
        // Only the input folder is created here; the backup folder is left for the connector,
        // which the validation test relies on.
        Directory.CreateDirectory(InputPath);
    }

    private string InputPath => Path.Combine(folder, "input");

    private string BackupPath => Path.Combine(folder, "backup");

    /// <summary>
    /// Deletes recursively, taking the input files and any backups with it.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void AcquiresByColumnNumber()
    {
        WriteInput("plant.csv", "01/03/2024 10:00;1.5;20", "01/03/2024 10:10;2.5;21");
        var connector = NewConnector<TextFileDataConnector>();

        // Column 3 is the third field after splitting on ";", so the values 20 and 21 are read and
        // 1.5 and 2.5 ignored.
        var samples = Acquire(connector, NewSource(connector, s => s.ColumnNumber = 3), out var context);

        Assert.Equal(new[] { "2024-03-01T10:00:00 20", "2024-03-01T10:10:00 21" }, samples);
        Assert.Empty(context.Warnings);
    }

    [Fact]
    public void AcquiresByColumnHeader()
    {
        WriteInput("plant.csv", "Time;Flow;Level", "01/03/2024 10:00;1.5;20");
        var connector = NewConnector<TextFileDataConnector>();

        // The header is matched ignoring case ("level" finds "Level"), and the header line itself
        // yields no sample.
        var samples = Acquire(connector, NewSource(connector, s => s.ColumnHeader = "level"), out var context);

        Assert.Equal(new[] { "2024-03-01T10:00:00 20" }, samples);
        Assert.Empty(context.Warnings);
    }

    [Fact]
    public void AcquiresByMnemonicLeavingOutOtherMnemonicsAndBadLines()
    {
        // Expected outcome per line: 1 kept; 2 dropped silently as another mnemonic; 3 warned for
        // its date; 4 kept since "flow" matches ignoring case; 5 warned because it has no third
        // column to hold the mnemonic or value.
        WriteInput("plant.csv", "01/03/2024 10:00;1.5;FLOW", "01/03/2024 10:00;20;LEVEL", "bad;9;FLOW", "01/03/2024 10:10;2.5;flow", "01/03/2024 10:20;3");
        var connector = NewMnemonicConnector();
        (connector.MnemonicColumnNumber, connector.ValueColumnNumber) = (3, 2);

        var samples = Acquire(connector, NewMnemonicSource(connector, "FLOW"), out var context);

        Assert.Equal(new[] { "2024-03-01T10:00:00 1.5", "2024-03-01T10:10:00 2.5" }, samples);
        // Warnings count lines from 1, matching the positions in the WriteInput call above.
        Assert.Collection(
            context.Warnings,
            w => Assert.Contains("Invalid date time 'bad' on line number 3", w),
            w => Assert.StartsWith("Missing value for time series 'FLOW' on line number 5", w));
    }

    [Fact]
    public void BacksUpNewFilesAndFindsThemAgainByTimeWindow()
    {
        WriteInput("march.csv", "01/03/2024 10:00;1");
        WriteInput("june.csv", "01/06/2024 10:00;2");

        // Its backup name would be too long to move it: it stays, and the files moved before or after it are still acquired.
        var unmovable = new string('x', 240) + ".csv";
        // With the 23-character timestamp and its dot added, the backup name reaches 268
        // characters, past the usual 255-character limit of a file name.
        WriteInput(unmovable, "01/09/2024 10:00;3");
        var connector = NewConnector<TextFileDataConnector>();
        // Only march.csv and june.csv yield samples; the unmovable file adds the single warning
        // checked next.
        Assert.Equal(2, Acquire(connector, NewSource(connector, s => s.ColumnNumber = 2), out var context).Length);

        Assert.Single(context.Warnings);
        Assert.Equal(unmovable, Path.GetFileName(Assert.Single(Directory.GetFiles(InputPath))));
        // Backups keep the original name with a timestamp inserted before the extension, which the
        // patterns below check.
        var backups = Directory.GetFiles(BackupPath).Select(Path.GetFileName).Order().ToArray();
        Assert.Collection(
            backups,
            name => Assert.Matches(@"^june\..+\.csv$", name),
            name => Assert.Matches(@"^march\..+\.csv$", name));

        var later = NewConnector<TextFileDataConnector>();
        // A new connector with an empty input folder still returns the March sample, so it reads
        // the backups whose times fall in the narrower window and leaves out the June one.
        var march = Acquire(later, NewSource(later, s => s.ColumnNumber = 2), out _, From, new DateTime(2024, 3, 31, 0, 0, 0, DateTimeKind.Utc));

        Assert.Equal(new[] { "2024-03-01T10:00:00 1" }, march);
    }

    [Fact]
    public void PurgesBackupsOlderThanRetentionRange()
    {
        WriteInput("old.csv", "01/03/2024 10:00;1");
        // The recent file's line carries the current time so it stays within the one-day retention
        // range, while old.csv lies far outside it.
        WriteInput("recent.csv", DateTime.UtcNow.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) + ";2");
        var connector = NewConnector<TextFileDataConnector>();
        connector.BackupRetentionRange = TimeSpan.FromDays(1);

        Acquire(connector, NewSource(connector, s => s.ColumnNumber = 2), out _);

        // Polls for up to ten seconds instead of asserting at once, so the test does not rely on
        // the purge having finished when Acquire returns.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (Directory.GetFiles(BackupPath, "old.*").Length > 0 && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(20);
        }

        Assert.Empty(Directory.GetFiles(BackupPath, "old.*"));
        Assert.Single(Directory.GetFiles(BackupPath, "recent.*"));
    }

    [Fact]
    public void ConvertsTimesFromTheSystemTimeZone()
    {
        WriteInput("plant.csv", "01/03/2024 10:00;FLOW;1", "01/03/2024 11:00;FLOW;2");
        // In March Madrid is UTC+1, so the 10:00 and 11:00 lines become 09:00 and 10:00 UTC; the
        // 09:30–10:00 window keeps only the second, printed as 10:00 UTC with value 2.
        var (from, to) = (new DateTime(2024, 3, 1, 9, 30, 0, DateTimeKind.Utc), new DateTime(2024, 3, 1, 10, 0, 0, DateTimeKind.Utc));
        var connector = NewConnector<TextFileDataConnector>();
        connector.SystemTimeZone = new SystemTimeZone(TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid"));
        var mnemonic = NewMnemonicConnector();
        // Both connector kinds are given the same zone so the column and mnemonic paths are
        // checked against one expectation.
        mnemonic.SystemTimeZone = connector.SystemTimeZone;

        Assert.Equal(new[] { "2024-03-01T10:00:00 2" }, Acquire(connector, NewSource(connector, s => s.ColumnNumber = 3), out _, from, to));
        Assert.Equal(new[] { "2024-03-01T10:00:00 2" }, Acquire(mnemonic, NewMnemonicSource(mnemonic, "FLOW"), out _, from, to));
    }

    [Fact]
    public void ValidatesTheConfiguration()
    {
        var connector = NewConnector<TextFileDataConnector>();
        // The first source sets neither column header nor column number and the second sets both;
        // each breaks the same rule, hence two matching errors.
        var context = Validate(connector, NewSource(connector, s => { }), NewSource(connector, s => (s.ColumnNumber, s.ColumnHeader) = (2, "Level")));

        // The single warning names the backup folder, which this test never creates.
        Assert.Contains(BackupPath, Assert.Single(context.Warnings));
        Assert.Equal(2, context.Errors.Count(e => e.Message.Contains("Either the Column header or the Column number has to be specified")));

        // NewConnector rather than NewMnemonicConnector leaves the mnemonic and value column
        // numbers unset, which the expected errors reject as not above zero and not different.
        var mnemonic = NewConnector<TextFileDataConnectorWithMnemonic>();
        var errors = Validate(mnemonic, NewSource(mnemonic, s => s.ColumnNumber = 2)).Errors.Select(e => e.Message).ToArray();

        Assert.Contains(errors, e => e.Contains("reads mnemonics, so its sources have to be mnemonic sources"));
        Assert.Contains("The Mnemonic column number of the Text file data connector has to be greater than zero.", errors);
        Assert.Contains("The Value column number of the Text file data connector has to be greater than zero.", errors);
        Assert.Contains(errors, e => e.Contains("have to be different"));

        var mixed = NewMnemonicConnector();
        // Mixing a plain source and a mnemonic source on one connector yields exactly one error,
        // naming the connector by its Name.
        var error = Assert.Single(Validate(mixed, NewSource(mixed, s => s.ColumnNumber = 2), NewMnemonicSource(mixed, "FLOW")).Errors);
        Assert.Equal("The connector 'Plant' has sources both with and without a mnemonic.", error.Message);
    }

    [Fact]
    public void GivesSourcesAndSettingsTheirDisplayNames()
    {
        var connector = NewMnemonicConnector();

        // Display names join the connector name with the column number, header or mnemonic,
        // whichever identifies the source.
        Assert.Equal("Plant - column 3", NewSource(connector, s => s.ColumnNumber = 3).DisplayName.ToString());
        Assert.Equal("Plant - Level", NewSource(connector, s => s.ColumnHeader = "Level").DisplayName.ToString());
        Assert.Equal("Plant - FLOW", NewMnemonicSource(connector, "FLOW").DisplayName.ToString());
        Assert.Equal("Backup retention range", AttributeHelper.GetDisplayName<TextFileDataConnector>(c => c.BackupRetentionRange));
    }

    [Fact]
    public void PersistsConnectorSettingsThroughTheirDataContract()
    {
        var connector = NewMnemonicConnector();
        connector.BackupRetentionRange = TimeSpan.FromDays(2);
        connector.DateTimeFormat = "yyyy-MM-dd HH:mm";
        var serializer = new DataContractSerializer(typeof(TextFileDataConnectorWithMnemonic));
        using var stream = new MemoryStream();

        serializer.WriteObject(stream, connector);
        stream.Position = 0;
        // The copy is read back from the same bytes, so any setting without a data member would
        // come back with its default and fail the comparison.
        var copy = (TextFileDataConnectorWithMnemonic)serializer.ReadObject(stream);

        // Settings returns a value tuple, whose Equals compares member by member, so one
        // Assert.Equal checks every persisted setting.
        Assert.Equal(Settings(connector), Settings(copy));
    }

    [Fact]
    public void ReportsBadLinesAndStillReturnsTheOthers()
    {
        WriteInput("plant.csv", "01/03/2024 10:00;NaN", "01/03/2024 10:10;abc", "32/03/2024 10:20;3", "01/03/2024 10:30", "01/03/2024 10:40;4");
        var connector = NewConnector<TextFileDataConnector>();

        var samples = Acquire(connector, NewSource(connector, s => s.ColumnNumber = 2), out var context);

        Assert.Equal(new[] { "2024-03-01T10:00:00 missing", "2024-03-01T10:40:00 4" }, samples);
        Assert.Collection(
            context.Warnings,
            w => Assert.StartsWith("Invalid value on line 2 for the time series 'Series' in column number 2 of file 'plant.", w),
            w => Assert.Matches(@"^Invalid date time '32/03/2024 10:20' on line number 3 .* of file 'plant\.", w),
            w => Assert.StartsWith("Missing value for time series 'Series' on line number 4 in column number 2", w));
    }

    [Fact]
    public void ReportsColumnHeadersThatAreNotFound()
    {
        WriteInput("a.csv", "Time;Flow", "01/03/2024 10:00;1");
        // An empty first line stands where the header should be.
        WriteInput("b.csv", string.Empty, "01/03/2024 10:10;2");
        WriteInput("c.csv", "Time;Level", "01/03/2024 10:20;x");
        var connector = NewConnector<TextFileDataConnector>();

        // No file yields a sample: a.csv lacks the header, b.csv has none, and c.csv finds it but
        // its value "x" is invalid.
        var samples = Acquire(connector, NewSource(connector, s => s.ColumnHeader = "Level"), out var context);

        Assert.Empty(samples);
        Assert.Contains(context.Warnings, w => w.StartsWith("The column header 'Level' couldn't be found in header on file 'a."));
        Assert.Contains(context.Warnings, w => w.StartsWith("No header found on line 1 in file 'b."));
        Assert.Contains(context.Warnings, w => w.StartsWith("Invalid value on line 2 for the time series 'Series' in column number 2 of file 'c."));
    }

    [Fact]
    public void KeepsASourceToFilesOfItsFileName()
    {
        WriteInput("a.csv", "01/03/2024 10:00;1");
        WriteInput("b.csv", "01/03/2024 10:10;2");
        var connector = NewConnector<TextFileDataConnector>();

        // The file name "A.csv" still selects a.csv, so it is matched ignoring case, and b.csv is
        // left out.
        var samples = Acquire(connector, NewSource(connector, s => (s.ColumnNumber, s.FileName) = (2, "A.csv")), out _);

        Assert.Equal(new[] { "2024-03-01T10:00:00 1" }, samples);
    }

    [Fact]
    public void ReportsAndLeavesOutFilesWithoutAValidTime()
    {
        WriteInput("nodate.csv", "soon;1");
        // 02:30 on that day falls in Madrid's spring-forward gap, so it does not exist locally;
        // the whole file is reported and its valid 03:30 line is left out too.
        WriteInput("gap.csv", "31/03/2024 02:30;2", "31/03/2024 03:30;3");
        WriteInput("good.csv", "31/03/2024 04:00;4");
        var connector = NewConnector<TextFileDataConnector>();
        connector.SystemTimeZone = new SystemTimeZone(TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid"));

        var samples = Acquire(connector, NewSource(connector, s => s.ColumnNumber = 2), out var context);

        // 04:00 in Madrid after the change is UTC+2, which gives 02:00 UTC.
        Assert.Equal(new[] { "2024-03-31T02:00:00 4" }, samples);
        Assert.Contains(context.Warnings, w => w.StartsWith("No date time in the format 'dd/MM/yyyy HH:mm' was found in column number 1 of file 'nodate."));
        Assert.Contains(context.Warnings, w => w.StartsWith("Invalid time value found '2024-03-31T02:30:00'") && w.Contains("of file 'gap."));
    }

    [Fact]
    public void RefusesToAcquireOnceDisposed()
    {
        var connector = NewConnector<TextFileDataConnector>();
        var source = NewSource(connector, s => s.ColumnNumber = 2);
        // The source is built before disposal, so the exception can only come from Acquire.
        connector.Dispose();

        Assert.Throws<ObjectDisposedException>(() => Acquire(connector, source, out _));
    }

    private static object Settings(TextFileDataConnectorWithMnemonic c) =>
        (c.Name, c.Provider.FolderPath, c.BackupPath, c.Pattern, c.BackupRetentionRange, c.StartLine, c.DateTimeColumnNumber, c.DataSeparator,
            c.DateTimeFormat, c.MnemonicColumnNumber, c.ValueColumnNumber);

    /// <summary>
    /// StartLine 1 and DateTimeColumnNumber 1 make the first line data and the first field its
    /// time; the connector's own date time format is kept.
    /// </summary>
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

    private TextFileDataConnectorWithMnemonic NewMnemonicConnector()
    {
        var connector = NewConnector<TextFileDataConnectorWithMnemonic>();
        (connector.MnemonicColumnNumber, connector.ValueColumnNumber) = (2, 3);
        return connector;
    }

    private static TextFileDataConnectorSource NewSource(TextFileDataConnector connector, Action<TextFileDataConnectorSource> configure)
    {
        // A "." decimal separator lets values such as 1.5 parse the same under any current
        // culture.
        var source = new TextFileDataConnectorSource { DataConnector = connector, DecimalSeparator = "." };
        configure(source);
        // The series is discarded because its Source setter links it back into source.TimeSeries,
        // which the acquisition and validation helpers read.
        _ = new ScalarTimeSeries { Name = "Series", Source = source };
        return source;
    }

    private static TextFileDataConnectorSourceWithMnemonic NewMnemonicSource(TextFileDataConnectorWithMnemonic connector, string mnemonic)
    {
        var source = new TextFileDataConnectorSourceWithMnemonic { DataConnector = connector, DecimalSeparator = ".", Mnemonic = mnemonic };
        _ = new ScalarTimeSeries { Name = mnemonic, Source = source };
        return source;
    }

    private void WriteInput(string name, params string[] lines) => File.WriteAllLines(Path.Combine(InputPath, name), lines);

    private static string[] Acquire(
        DataConnector connector, TextFileDataConnectorSourceBase source, out DataConnectorAcquisitionContext context, DateTime? from = null, DateTime? to = null)
    {
        // One acquisition source per call, so the flattened result holds only that source's
        // samples.
        context = new DataConnectorAcquisitionContext(new[] { new DataConnectorAcquisitionSource(source, from ?? From, to ?? To) });
        // Cast to double samples works because ScalarTimeSeries is a series of double.
        return connector.Acquire(context)
            .SelectMany(samples => samples.Cast<DataConnectorAcquiredDataSample<double>>())
            .Select(s => DateTimeHelper.ToStringIso8601Format(s.Time) + " " + (s.IsMissing ? "missing" : s.Value.ToString(CultureInfo.InvariantCulture)))
            .ToArray();
    }

    private static ObjectValidationContext Validate(DataConnector connector, params TextFileDataConnectorSourceBase[] sources)
    {
        var entities = new EntityStore();
        foreach (var source in sources)
        {
            // Each series goes into the entity store so the connector's configuration-version
            // validation can see every source configured on it.
            entities.Add(source.TimeSeries);
        }

        var context = new ObjectValidationContext(entities);
        // Validation runs the connector before its sources, all collecting into one context, so
        // tests count errors across both.
        connector.Validate(context);
        foreach (var source in sources)
        {
            source.Validate(context);
        }

        return context;
    }
}
