/*
 * Turns delimited text lines, each carrying a timestamp, a mnemonic and a value, into per-source
 * lists of double samples. GetDataInfo scans a file once after the configured start line to find
 * the earliest and latest parseable timestamps. Parse first builds one MnemonicColumn for each
 * acquisition source whose file-name pattern matches the file. It then splits each non-blank line,
 * parses its time and asks every column for a value, keeping samples that fall inside each
 * source's time window. A column yields null when the line's mnemonic is not its own, so a line
 * only feeds sources that share its mnemonic.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.IO;
using System.LanguageFeatures;
using System.Linq;
using FendaVia.Em2s.IO;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Em2s.Connectors.TextFile {
    internal sealed class TextFileWithMnemonicLineParser : IFileDataConnectorParser {
        private readonly TextFileDataConnectorWithMnemonic connector;
        private readonly string[] fieldSeparator;


        // INITIALIZATION

        public TextFileWithMnemonicLineParser(TextFileDataConnectorWithMnemonic connector) {
            ValidationHelper.IsNotNull(connector, nameof(connector));

            this.connector = connector;
            // Split takes an array of separators, so the single configured separator is wrapped
            // once here instead of on every line.
            fieldSeparator = new[] {this.connector.DataSeparator};
        }


        // IFileDataConnectorParser

        public FileDataInfo GetDataInfo(FileInfo file) {
            ValidationHelper.IsNotNull(file, nameof(file));
            ValidationHelper.IsTrue<ArgumentException>(file.Exists, "Exists");

            using (var fileStream = file.OpenRead()) {
                using (var sr = new StreamReader(fileStream)) {
                    int skipLines = connector.StartLine - 1;

                    // A file with fewer lines than must be skipped has no data, so null is
                    // returned instead of a time range.
                    if (sr.ReadLines(skipLines).Length < skipLines) {
                        return null;
                    }

                    string line = sr.ReadLine();
                    DateTime? minTime = null;
                    // Lines whose time column is absent or malformed are passed over until the
                    // first parseable time, which seeds both bounds.
                    while (line != null) {
                        minTime = GetTime(line);
                        if (minTime != null) {
                            break;
                        }

                        line = sr.ReadLine();
                    }

                    // Reaching the end without any parseable time means the configured format or
                    // column does not fit this file, so an exception is thrown rather than
                    // returning null.
                    if (minTime == null) {
                        throw new LineDateTimeFormatException(
                            StringHelper.FormatInvariantCulture(TextFileUIResources.TextFileDataConnectorDateTimeFormatError,
                                connector.DateTimeFormat, connector.DateTimeColumnNumber, file.Name));
                    }

                    DateTime fileDateTimeMin = minTime.Value;
                    DateTime fileDateTimeMax = minTime.Value;

                    // The remaining lines only widen the range, so timestamps need not be in
                    // order; unparseable lines are ignored here without the warnings Parse
                    // reports.
                    line = sr.ReadLine();

                    while (line != null) {
                        var dt = GetTime(line);
                        if (dt != null) {
                            fileDateTimeMin = ComparisonHelper.Min(fileDateTimeMin, dt.Value);
                            fileDateTimeMax = ComparisonHelper.Max(fileDateTimeMax, dt.Value);
                        }

                        line = sr.ReadLine();
                    }

                    return new FileDataInfo(fileDateTimeMin, fileDateTimeMax);
                }
            }
        }

        public IReadOnlyList<DataConnectorAcquiredDataSamples> Parse(TextReader stream, IDataConnectorAcquisitionContext context, string fileName) {
            ValidationHelper.IsNotNull<TextReader>(stream, "stream");
            ValidationHelper.IsNotNull(context, nameof(context));
            ValidationHelper.IsNotNullOrWhiteSpace(fileName, "fileName");

            // Uses the same 1-based skip as GetDataInfo, and lineNumber starts at StartLine so
            // warnings cite the file's real line numbers.
            stream.SkipLines(connector.StartLine - 1);

            int lineNumber = connector.StartLine;
            string line = stream.ReadLine();

            var columns = new List<Column>();

            // Creates one empty sample list per source; ToDictionary throws if two acquisition
            // entries name the same source.
            var timeSeriesDictionary = context.Sources.Select(e => e.Source).ToDictionary(source => source, source => new List<DataConnectorAcquiredDataSample<double>>());

            // The timestamp is stripped so each source's FileName pattern is matched against the
            // base name; a source with an empty FileName matches any file.
            string fileNameWoTimestamp = PathHelper.StripTimestampFromFileName(fileName);

            foreach (var source in timeSeriesDictionary.Keys) {
                // The cast requires every acquisition source to be a
                // TextFileDataConnectorSourceWithMnemonic, otherwise an InvalidCastException is
                // thrown.
                var s = (TextFileDataConnectorSourceWithMnemonic) source;

                if (string.IsNullOrEmpty(s.FileName) || PathHelper.IsMatch(fileNameWoTimestamp, s.FileName)) {
                    columns.Add(new MnemonicColumn(connector, s, context, fileName));
                }
            }

            var result = new List<DataConnectorAcquiredDataSamples<double>>();

            // When no source applies to this file, an empty list is returned after reading only
            // the first data line.
            if (!columns.Any()) {
                return result;
            }

            while (line != null) {
                // Blank lines are skipped silently, yet lineNumber still advances for them below.
                if (!string.IsNullOrWhiteSpace(line)) {
                    var values = Parse(line, context, lineNumber, fileName, columns);

                    // Null means the time could not be parsed; the warning has already been
                    // reported and the whole line is dropped.
                    if (values != null) {
                        // This loops over every acquisition source, not only the columns; a source
                        // without a column gets null from GetValue and receives nothing.
                        foreach (var tss in context.Sources) {
                            DateTime time;

                            // With a system time zone, the parsed time is converted to UTC. A null
                            // result reports a warning and skips only this source for this line,
                            // so the same warning can repeat once per source.
                            if (connector.SystemTimeZone != null) {
                                var systemTime = connector.SystemTimeZone.ConvertTimeToUtc(values.Time);
                                if (systemTime == null) {
                                    context.ReportWarning(
                                        StringHelper.FormatCurrentCulture(TextFileResources.InvalidDateTimeInTimeZone, lineNumber,
                                            values.Time.ToString(connector.DateTimeFormat, DateTimeFormatInfo.InvariantInfo), connector.DateTimeColumnNumber - 1,
                                            fileName));
                                    continue;
                                }

                                time = systemTime.Value;
                            } else {
                                time = values.Time;
                            }

                            // Only samples inside the source's requested StartTime–EndTime window
                            // are kept.
                            if (time.IsBetween(tss.StartTime, tss.EndTime)) {
                                double? value = values.GetValue((TextFileDataConnectorSourceBase) tss.Source);
                                if (value != null) {
                                    DataConnectorAcquiredDataSample<double> s;

                                    // NaN is the marker ParseValue uses for the configured
                                    // missing-value token, so it becomes a missing sample rather
                                    // than a number.
                                    if (double.IsNaN(value.Value)) {
                                        s = DataConnectorAcquiredDataSample<double>.CreateMissing(time);
                                    } else {
                                        s = new DataConnectorAcquiredDataSample<double>(time, value.Value);
                                    }

                                    timeSeriesDictionary[tss.Source].Add(s);
                                }
                            }
                        }
                    }
                }

                line = stream.ReadLine();
                lineNumber++;
            }

            // Sources that collected no samples are left out, so the result can hold fewer entries
            // than there are sources.
            foreach (var ts in timeSeriesDictionary) {
                if (ts.Value.Count > 0) {
                    result.Add(new DataConnectorAcquiredDataSamples<double>((TimeSeriesBase<double>) ts.Key.TimeSeries, ts.Value));
                }
            }

            return result;
        }


        // PRIVATE METHODS

        private TimeSourceValues Parse(string line, IDataConnectorAcquisitionContext context, int lineNumber, string fileName, IReadOnlyCollection<Column> columns) {
            // StringSplitOptions.None keeps empty fields so column positions stay aligned: with
            // separator ";", "a;;b" gives three fields.
            string[] fields = line.Split(fieldSeparator, StringSplitOptions.None);

            // On failure the warning shows the raw time field (null if the line is too short) and
            // the zero-based column index.
            DateTime? time = ParseTime(fields);
            if (time == null) {
                context.ReportWarning(
                    StringHelper.FormatCurrentCulture(TextFileResources.InvalidTimeValue, lineNumber, fields.ElementAtOrDefault(connector.DateTimeColumnNumber - 1),
                        connector.DateTimeFormat, connector.DateTimeColumnNumber - 1,
                        fileName));
                return null;
            }

            // Each column adds one entry, possibly null; the keys are distinct because each column
            // was built from a distinct dictionary key.
            var values = new Dictionary<TextFileDataConnectorSourceBase, double?>(columns.Count());

            foreach (var column in columns) {
                values.Add(column.Source, column.ParseValue(fields, lineNumber));
            }

            return new TimeSourceValues(time.Value, values);
        }


        /// <summary>
        /// Used by GetDataInfo, where lines with bad times are skipped without any warning.
        /// </summary>
        private DateTime? GetTime(string line) {
            string[] fields = line.Split(fieldSeparator, StringSplitOptions.None);

            return ParseTime(fields);
        }

        private DateTime? ParseTime(string[] fields) {
            // DateTimeColumnNumber is 1-based, so column 2 requires at least two fields.
            if (fields.Length < connector.DateTimeColumnNumber) {
                return null;
            }

            // Parses with the invariant culture. AdjustToUniversal converts a time carrying an
            // offset to UTC, so "10:00 +02:00" read with an offset format gives 08:00.
            if (!DateTime.TryParseExact(fields[connector.DateTimeColumnNumber - 1], connector.DateTimeFormat, DateTimeFormatInfo.InvariantInfo,
                DateTimeStyles.AdjustToUniversal, out var d)) {
                return null;
            }

            // Dropping sub-second parts and clearing Kind meet the TimeSourceValues constructor
            // checks, which otherwise throw.
            d = d.RoundToSeconds();
            d = DateTime.SpecifyKind(d, DateTimeKind.Unspecified);

            return d;
        }

        /// <summary>
        /// Holds one line's time and the parsed value per source. GetValue returns null both for a
        /// source with no entry and for an entry whose parse failed.
        /// </summary>
        private class TimeSourceValues {
            private readonly DateTime time;
            private readonly IDictionary<TextFileDataConnectorSourceBase, double?> values;

            public TimeSourceValues(DateTime time, IDictionary<TextFileDataConnectorSourceBase, double?> values) {
                ContractReboot.Requires<ArgumentException>(time.Kind == DateTimeKind.Unspecified);
                ValidationHelper.HasNoMillisecond(time, "time");
                ValidationHelper.IsNotNull(values, nameof(values));

                this.time = time;
                this.values = values;
            }

            public DateTime Time {
                get { return time; }
            }

            public double? GetValue(TextFileDataConnectorSourceBase source) {
                ValidationHelper.IsNotNull<TextFileDataConnectorSourceBase>(source, "source");

                if (values.TryGetValue(source, out var value)) {
                    return value;
                }

                return null;
            }
        }

        /// <summary>
        /// Base for reading one source's value from a split line. Subclasses choose which field to
        /// read and how to parse it, while ParseValue handles the missing-value token and warnings.
        /// </summary>
        private abstract class Column {
            private readonly TextFileDataConnectorSourceBase source;
            private readonly NumberFormatInfo numberFormatInfo;
            private readonly IDataConnectorAcquisitionContext context;
            private readonly string fileName;

            protected Column(TextFileDataConnectorSourceBase source, IDataConnectorAcquisitionContext context, string fileName) {
                ValidationHelper.IsNotNull<TextFileDataConnectorSourceBase>(source, "source");
                ValidationHelper.IsNotNull(context, nameof(context));
                ValidationHelper.IsNotNullOrWhiteSpace(fileName, "fileName");

                this.source = source;
                this.context = context;
                this.fileName = fileName;

                // Each source has its own decimal separator, so "3,5" can parse as 3.5 for one
                // source and fail for another.
                numberFormatInfo = new NumberFormatInfo {
                    NumberDecimalSeparator = source.DecimalSeparator,
                    NumberGroupSeparator = string.Empty
                };
            }

            public TextFileDataConnectorSourceBase Source {
                get { return source; }
            }

            protected NumberFormatInfo NumberFormatInfo {
                get { return numberFormatInfo; }
            }

            protected IDataConnectorAcquisitionContext Context {
                get { return context; }
            }

            protected string FileName {
                get { return fileName; }
            }

            /// <summary>
            /// Three outcomes: null means skip, either because the line is not for this source or
            /// because the value was bad and a warning was reported. NaN means the missing token.
            /// Any other value is a real number.
            /// </summary>
            public virtual double? ParseValue(string[] fields, int lineNumber) {
                ValidationHelper.AllItemsAreNotNull<string>(fields, "fields");
                ValidationHelper.IsGreaterThan(lineNumber, 0);

                int index = 0;
                string field = GetFieldValue(fields, lineNumber, out index);
                if (field == null) {
                    return null;
                }

                double value;

                // The missing token is matched case-insensitively, so a configured "N/A" also
                // matches "n/a".
                if (field.Equals(source.MissingValue, StringComparison.OrdinalIgnoreCase)) {
                    value = double.NaN;
                } else if (!TryParse(field, out value) || double.IsNaN(value)) {
                    // The reported index is the 1-based ValueColumnNumber set by GetFieldValue.
                    context.ReportWarning(
                        StringHelper.FormatCurrentCulture(TextFileResources.InvalidSourceValue, lineNumber, source.TimeSeries.Name, index, fileName));
                    return null;
                }

                return value;
            }

            protected abstract string GetFieldValue(string[] fields, int lineNumber, out int index);
            protected abstract bool TryParse(string field, out double value);
        }

        private sealed class MnemonicColumn : Column {
            private readonly TextFileDataConnectorWithMnemonic connector;
            private readonly TextFileDataConnectorSourceWithMnemonic source;

            public MnemonicColumn(TextFileDataConnectorWithMnemonic connector, TextFileDataConnectorSourceWithMnemonic source, IDataConnectorAcquisitionContext context,
                                  string fileName)
                : base(source, context, fileName) {
                ValidationHelper.IsNotNull<TextFileDataConnectorWithMnemonic>(connector, "connector");
                ValidationHelper.IsNotNull<TextFileDataConnectorSourceWithMnemonic>(source, "source");
                ValidationHelper.IsNotNull(context, nameof(context));
                ValidationHelper.IsNotNullOrWhiteSpace(fileName, "fileName");

                this.connector = connector;
                this.source = source;
            }

            protected override string GetFieldValue(string[] fields, int lineNumber, out int index) {
                ValidationHelper.AllItemsAreNotNull<string>(fields, "fields");
                ValidationHelper.IsGreaterThan(lineNumber, 0);

                // Both column numbers are 1-based, and the line must reach the larger one:
                // mnemonic 2 and value 4 need at least four fields.
                int mnemonicIndex = connector.MnemonicColumnNumber;
                index = connector.ValueColumnNumber;
                if (fields.Length < Math.Max(index, mnemonicIndex)) {
                    Context.ReportWarning(
                        StringHelper.FormatCurrentCulture(TextFileResources.NoColumnSource, lineNumber, source.TimeSeries.Name, mnemonicIndex, FileName));
                    return null;
                }

                var mnemonicField = fields[mnemonicIndex - 1];

                // An empty mnemonic field is reported as invalid, unlike a different mnemonic,
                // which is silently ignored.
                if (string.IsNullOrWhiteSpace(mnemonicField)) {
                    Context.ReportWarning(
                        StringHelper.FormatCurrentCulture(TextFileResources.InvalidSourceValue, lineNumber, source.TimeSeries.Name, mnemonicIndex, FileName));
                    return null;
                }

                // A case-insensitive compare; a different mnemonic means the line belongs to
                // another source, so null is returned without a warning.
                if (string.Compare(mnemonicField, source.Mnemonic, true) != 0) {
                    return null;
                }

                // Returns the raw value text; ParseValue then checks it for the missing token and
                // parses the number.
                return fields[index - 1];
            }

            protected override bool TryParse(string field, out double value) {
                ValidationHelper.IsNotNull<string>(field, "field");

                // NumberStyles.Number allows surrounding whitespace, a leading or trailing sign, a
                // decimal point and thousands separators, but not exponents.
                return double.TryParse(field, NumberStyles.Number, NumberFormatInfo, out value);
            }
        }
    }
}
