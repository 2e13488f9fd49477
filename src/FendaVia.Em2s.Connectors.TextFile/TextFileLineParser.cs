/*
 * Reads delimited text files for time series. One pass finds a file's earliest and latest
 * timestamps, and another turns each row into per-source samples. Parse skips the configured
 * leading lines and may consume a header row. It builds one Column per source whose file name
 * pattern matches, then splits each line on the connector separator, parses the time field and
 * asks every Column for its value. Bad lines and fields raise warnings on the acquisition context
 * and are skipped, so the rest of the file is still read, and only sources that received samples
 * are returned.
 */
using System.LanguageFeatures;
using System.Globalization;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.IO;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Em2s.Connectors.TextFile;

/// <summary>
/// Extracts data from a standard text file.
/// </summary>
internal sealed class TextFileLineParser : IFileDataConnectorParser
{
    /// <summary>
    /// Description of a column of a line for a source, with the NumberFormatInfo needed to parse its values.
    /// </summary>
    private abstract class Column
    {
        private readonly TextFileDataConnectorSourceBase source;
        private readonly NumberFormatInfo numberFormatInfo;
        private readonly IDataConnectorAcquisitionContext context;
        private readonly string fileName;

        protected Column(TextFileDataConnectorSourceBase source, IDataConnectorAcquisitionContext context, string fileName)
        {
            ValidationHelper.IsNotNull(source, nameof(source));
            ValidationHelper.IsNotNull(context, nameof(context));
            ValidationHelper.IsNotNullOrWhiteSpace(fileName, nameof(fileName));

            this.source = source;
            this.context = context;
            this.fileName = fileName;
            // The number format is built per source, so each column parses with that source's
            // decimal separator; for example, with separator "," the field "3,5" parses as 3.5.
            numberFormatInfo = new NumberFormatInfo
            {
                NumberDecimalSeparator = source.DecimalSeparator,
                NumberGroupSeparator = string.Empty
            };
        }

        public TextFileDataConnectorSourceBase Source => source;

        protected NumberFormatInfo NumberFormatInfo => numberFormatInfo;

        protected IDataConnectorAcquisitionContext Context => context;

        protected string FileName => fileName;

        /// <summary>
        /// Returns null when the line has no usable value for this source: no column, too few
        /// fields, a blank field or text that will not parse. Returns NaN when the field equals the
        /// source's MissingValue, ignoring case, and the parsed number otherwise. Null means no
        /// sample; NaN later becomes a missing-value sample.
        /// </summary>
        public virtual double? ParseValue(string[] fields, int lineNumber)
        {
            ValidationHelper.AllItemsAreNotNull(fields, nameof(fields));
            ValidationHelper.IsGreaterThan(lineNumber, 0, null);

            int index;
            string field = GetFieldValue(fields, lineNumber, out index);

            if (field == null)
            {
                return null;
            }

            double value;

            if (field.Equals(source.MissingValue, StringComparison.OrdinalIgnoreCase))
            {
                value = double.NaN;
            }
            else if (!TryParse(field, out value) || double.IsNaN(value))
            {
                Context.ReportWarning(
                    StringHelper.FormatCurrentCulture(
                        TextFileResources.InvalidSourceValue,
                        lineNumber,
                        Source.TimeSeries.Name,
                        index,
                        FileName));

                return null;
            }

            return value;
        }

        /// <summary>
        /// Sets index to the 1-based column that was used, so warnings can name it even when null
        /// is returned.
        /// </summary>
        protected abstract string GetFieldValue(string[] fields, int lineNumber, out int index);

        protected abstract bool TryParse(string field, out double value);
    }

    /// <summary>
    /// Description of a column that values are inside of a line, with the format in which it is defined and the
    /// NumberFormatInfo used to parse it.
    /// </summary>
    private sealed class IndexColumn : Column
    {
        // 0 when the column is not configured or not found
        private readonly int index;

        public IndexColumn(TextFileDataConnectorSource source, string[] headers, IDataConnectorAcquisitionContext context, string fileName)
            : base(source, context, fileName)
        {
            ValidationHelper.IsNotNull(source, nameof(source));
            ValidationHelper.IsNotNull(context, nameof(context));
            ValidationHelper.IsNotNullOrWhiteSpace(fileName, nameof(fileName));

            // An empty header name means the fixed 1-based ColumnNumber is used directly, with no
            // lookup.
            if (string.IsNullOrWhiteSpace(source.ColumnHeader))
            {
                index = source.ColumnNumber;
                return;
            }

            // If a header name is set but there is no header row, index stays 0 and this column
            // yields nothing on every line.
            if (headers != null)
            {
                // Headers are matched ignoring case. For example, headers "Time" and "Temp" with
                // ColumnHeader "temp" give position 1 and so index 2. An unknown header gives -1,
                // so index becomes 0 once the warning is raised.
                int headerIndex = Array.FindIndex(
                    headers,
                    t => t.Equals(source.ColumnHeader, StringComparison.InvariantCultureIgnoreCase));

                if (headerIndex == -1)
                {
                    context.ReportWarning(
                        StringHelper.FormatInvariantCulture(TextFileResources.ColumnHeaderNotFound, source.ColumnHeader, fileName));
                }

                index = headerIndex + 1;
            }
        }

        protected override string GetFieldValue(string[] fields, int lineNumber, out int index)
        {
            ValidationHelper.AllItemsAreNotNull(fields, nameof(fields));
            ValidationHelper.IsGreaterThan(lineNumber, 0, null);

            index = this.index;

            if (this.index == 0)
            {
                return null;
            }

            // Index is 1-based, so a line with fewer fields than index lacks this column; for
            // example, index 3 on a two-field line gives a warning and null.
            if (fields.Length < this.index)
            {
                Context.ReportWarning(
                    StringHelper.FormatCurrentCulture(
                        TextFileResources.NoColumnSource,
                        lineNumber,
                        Source.TimeSeries.Name,
                        this.index,
                        FileName));

                return null;
            }

            // A blank field yields null without a warning, so the row simply adds no sample for
            // this source.
            if (string.IsNullOrWhiteSpace(fields[this.index - 1]))
            {
                return null;
            }

            return fields[this.index - 1];
        }

        protected override bool TryParse(string field, out double value)
        {
            ValidationHelper.IsNotNull(field, nameof(field));

            // NumberStyles.Float accepts surrounding white space, a leading sign, a decimal point
            // and an exponent.
            return double.TryParse(field, NumberStyles.Float, NumberFormatInfo, out value);
        }
    }

    private readonly TextFileDataConnector connector;
    private readonly string[] fieldSeparator;

    public TextFileLineParser(TextFileDataConnector connector)
    {
        ValidationHelper.IsNotNull(connector, nameof(connector));

        this.connector = connector;
        // The separator is wrapped in an array for the string-based Split overload, so a
        // multi-character separator is matched as a whole string.
        this.fieldSeparator = new[] { this.connector.DataSeparator };
    }

    /// <inheritdoc/>
    public FileDataInfo GetDataInfo(FileInfo file)
    {
        // Reads the whole file to find its earliest and latest timestamps. Lines whose time field
        // does not parse, header lines included, are ignored. The min/max scan does not depend on
        // the file being sorted.
        ValidationHelper.IsNotNull(file, nameof(file));
        ValidationHelper.IsTrue<ArgumentException>(file.Exists, nameof(file.Exists));

        DateTime firstDateTime;
        DateTime lastDateTime;

        using (Stream stream = file.OpenRead())
        using (StreamReader textReader = new StreamReader(stream))
        {
            // Exclude the lines to skip
            int skipLines = connector.StartLine - 1;
            // A file shorter than the lines to skip holds no data, so null is returned instead of
            // a range.
            if (textReader.ReadLines(skipLines).Length < skipLines)
            {
                return null;
            }

            DateTime? time = null;
            string line = textReader.ReadLine();

            while (line != null)
            {
                time = GetTime(line);

                if (time != null)
                {
                    break;
                }

                line = textReader.ReadLine();
            }

            // Throws when no line after the skipped ones has a parsable time, for example when
            // DateTimeFormat does not match the file.
            if (time == null)
            {
                throw new LineDateTimeFormatException(
                    StringHelper.FormatInvariantCulture(
                        TextFileUIResources.TextFileDataConnectorDateTimeFormatError,
                        connector.DateTimeFormat,
                        connector.DateTimeColumnNumber,
                        file.Name));
            }

            firstDateTime = time.Value;
            lastDateTime = time.Value;

            line = textReader.ReadLine();

            while (line != null)
            {
                time = GetTime(line);

                if (time != null)
                {
                    firstDateTime = ComparisonHelper.Min(firstDateTime, time.Value);
                    lastDateTime = ComparisonHelper.Max(lastDateTime, time.Value);
                }

                line = textReader.ReadLine();
            }
        }

        return new FileDataInfo(firstDateTime, lastDateTime);
    }

    /// <inheritdoc/>
    public IReadOnlyList<DataConnectorAcquiredDataSamples> Parse(
        TextReader stream,
        IDataConnectorAcquisitionContext context,
        string fileName)
    {
        ValidationHelper.IsNotNull(stream, nameof(stream));
        ValidationHelper.IsNotNull(context, nameof(context));
        ValidationHelper.IsNotNullOrWhiteSpace(fileName, nameof(fileName));

        // The lineNumber below is the file's physical line. It starts at StartLine and goes up
        // with every ReadLine, so warnings cite the right row.
        stream.SkipLines(connector.StartLine - 1);

        int lineNumber = connector.StartLine;
        string line = stream.ReadLine();

        TimeSourceValues timeSourceValues;
        List<Column> columns = new List<Column>();

        // Every requested source gets a list, even one with no column in this file; lists left
        // empty are dropped at the end.
        IDictionary<IDataConnectorTimeSeriesSource, List<DataConnectorAcquiredDataSample<double>>> samples =
            context.Sources.Select(e => e.Source)
                .ToDictionary(source => source, source => new List<DataConnectorAcquiredDataSample<double>>());

        // Only plain text file sources get columns in this parser; other kinds of source receive
        // no values.
        IReadOnlyList<TextFileDataConnectorSource> sources = context.Sources
            .Select(e => e.Source)
            .OfType<TextFileDataConnectorSource>()
            .ToArray();

        // Source file name patterns are matched against the file name with its timestamp removed.
        string filenameWithoutTimestamp = PathHelper.StripTimestampFromFileName(fileName);

        if (sources.Count > 0)
        {
            string[] headers = null;

            // The first data line is consumed as a header row only when some source picks its
            // column by header name; otherwise it is parsed as data.
            if (sources.Any(s => !string.IsNullOrWhiteSpace(s.ColumnHeader)))
            {
                // A blank first line leaves headers null, so header-based columns resolve to index
                // 0 and produce nothing.
                if (string.IsNullOrWhiteSpace(line))
                {
                    context.ReportWarning(StringHelper.FormatCurrentCulture(TextFileResources.TextFileNoHeaders, lineNumber, fileName));
                }
                else
                {
                    headers = line.Split(fieldSeparator, StringSplitOptions.None);
                    line = stream.ReadLine();
                    lineNumber++;
                }
            }

            foreach (var source in sources)
            {
                // A source with no file name pattern reads every file.
                if (string.IsNullOrEmpty(source.FileName)
                    || PathHelper.IsMatch(filenameWithoutTimestamp, source.FileName))
                {
                    columns.Add(new IndexColumn(source, headers, context, fileName));
                }
            }
        }

        List<DataConnectorAcquiredDataSamples<double>> result = new List<DataConnectorAcquiredDataSamples<double>>();

        // With no matching source there is nothing to read, so the empty list is returned without
        // scanning any lines.
        if (columns.Count == 0)
        {
            return result;
        }

        while (line != null)
        {
            // Skip empty lines
            if (string.IsNullOrWhiteSpace(line))
            {
                line = stream.ReadLine();
                lineNumber++;
                continue;
            }

            // This is null when the time field is missing or does not parse; the warning has
            // already been raised.
            timeSourceValues = Parse(line, context, lineNumber, fileName, columns);

            // If there is no valid information in the line, it is ignored
            if (timeSourceValues == null)
            {
                line = stream.ReadLine();
                lineNumber++;
                continue;
            }

            // Loops over all requested sources, not only those with columns; a source with no
            // parsed value gets null and adds no sample.
            foreach (var channel in context.Sources)
            {
                DateTime time;

                // With a configured time zone, file times are converted from that zone to UTC. A
                // time the zone cannot convert skips this source for this line.
                if (connector.SystemTimeZone != null)
                {
                    DateTime? timeInUtc = connector.SystemTimeZone.ConvertTimeToUtc(timeSourceValues.Time);

                    if (timeInUtc == null)
                    {
                        context.ReportWarning(
                            StringHelper.FormatCurrentCulture(
                                TextFileResources.InvalidDateTimeInTimeZone,
                                lineNumber,
                                timeSourceValues.Time.ToString(
                                    connector.DateTimeFormat,
                                    DateTimeFormatInfo.InvariantInfo),
                                connector.DateTimeColumnNumber - 1,
                                fileName));

                        continue;
                    }

                    time = timeInUtc.Value;
                }
                else
                {
                    time = timeSourceValues.Time;
                }

                // Samples outside the source's requested time window are dropped.
                if (!time.IsBetween(channel.StartTime, channel.EndTime))
                {
                    continue;
                }

                double? value = timeSourceValues.GetValue((TextFileDataConnectorSourceBase)channel.Source);

                if (value == null)
                {
                    continue;
                }

                // NaN comes only from the source's MissingValue text and is stored as an explicit
                // missing sample rather than as a number.
                DataConnectorAcquiredDataSample<double> sample = double.IsNaN(value.Value)
                                                                     ? DataConnectorAcquiredDataSample<double>.CreateMissing(time)
                                                                     : new DataConnectorAcquiredDataSample<double>(time, value.Value);

                samples[channel.Source].Add(sample);
            }

            line = stream.ReadLine();
            lineNumber++;
        }

        // Only sources with at least one sample are returned, in dictionary order.
        foreach (KeyValuePair<IDataConnectorTimeSeriesSource, List<DataConnectorAcquiredDataSample<double>>> source in samples)
        {
            if (source.Value.Count > 0)
            {
                result.Add(new DataConnectorAcquiredDataSamples<double>((TimeSeriesBase<double>)source.Key.TimeSeries, source.Value));
            }
        }

        return result;
    }

    private TimeSourceValues Parse(string line, IDataConnectorAcquisitionContext context, int lineNumber, string fileName, IReadOnlyCollection<Column> columns)
    {
        // Split keeps empty fields, so column positions stay aligned; for example, "a;;3" split on
        // ";" gives three fields.
        string[] fields = line.Split(fieldSeparator, StringSplitOptions.None);

        DateTime? time = ParseTime(fields);

        if (time == null)
        {
            context.ReportWarning(
                StringHelper.FormatCurrentCulture(
                    TextFileResources.InvalidTimeValue,
                    lineNumber,
                    fields.ElementAtOrDefault(connector.DateTimeColumnNumber - 1),
                    connector.DateTimeFormat,
                    connector.DateTimeColumnNumber - 1,
                    fileName));

            return null;
        }

        IDictionary<TextFileDataConnectorSourceBase, double?> values = new Dictionary<TextFileDataConnectorSourceBase, double?>(columns.Count());

        foreach (Column column in columns)
        {
            values.Add(column.Source, column.ParseValue(fields, lineNumber));
        }

        return new TimeSourceValues(time.Value, values);
    }

    private DateTime? GetTime(string line)
    {
        string[] fields = line.Split(fieldSeparator, StringSplitOptions.None);

        return ParseTime(fields);
    }

    /// <summary>
    /// DateTimeColumnNumber is 1-based; a line with fewer fields than that has no time.
    /// </summary>
    private DateTime? ParseTime(string[] fields)
    {
        if (fields.Length < connector.DateTimeColumnNumber)
        {
            return null;
        }

        // The time must match the exact format under the invariant culture; AdjustToUniversal
        // converts a time that carries an offset to UTC.
        if (!DateTime.TryParseExact(
                fields[connector.DateTimeColumnNumber - 1],
                connector.DateTimeFormat,
                DateTimeFormatInfo.InvariantInfo,
                DateTimeStyles.AdjustToUniversal,
                out DateTime time))
        {
            return null;
        }

        // Rounding and forcing the Unspecified kind meet the TimeSourceValues constructor's
        // preconditions, which reject milliseconds and any other kind.
        time = time.RoundToSeconds();
        time = DateTime.SpecifyKind(time, DateTimeKind.Unspecified);

        return time;
    }

    /// <summary>
    /// Holds one line's time and the value parsed for each column's source.
    /// </summary>
    private class TimeSourceValues
    {
        private readonly DateTime time;
        private readonly IDictionary<TextFileDataConnectorSourceBase, double?> values;

        public TimeSourceValues(DateTime time, IDictionary<TextFileDataConnectorSourceBase, double?> values)
        {
            ContractReboot.Requires<ArgumentException>(time.Kind == DateTimeKind.Unspecified);
            ValidationHelper.HasNoMillisecond(time, nameof(time));
            ValidationHelper.IsNotNull(values, nameof(values));

            this.time = time;
            this.values = values;
        }

        public DateTime Time => time;

        public double? GetValue(TextFileDataConnectorSourceBase source)
        {
            ValidationHelper.IsNotNull(source, nameof(source));

            double? result;

            // A source with no column on this line gets null, which the caller treats as no
            // sample.
            if (values.TryGetValue(source, out result))
            {
                return result;
            }

            return null;
        }
    }
}
