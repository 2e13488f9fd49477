/*
 * Keeps a time index of the files in the connector's backup directory, so an acquisition reads
 * only the files whose data falls in the requested window. On construction it scans the backup
 * directory for files matching the connector's pattern. Each file added later goes through the
 * same analysis: the parser reports the first and last sample times, these are converted to UTC,
 * and the file is stored under that interval. The index does no locking of its own;
 * FileDataConnectorBase locks on the instance around Add, GetFiles, GetObsoleteFiles and Remove,
 * because the purge runs on a background task.
 */
namespace FendaVia.Em2s.Connectors.TextFile
{
    using System;
    using System.IO;
    using System.Linq;
    using FendaVia.Em2s.Collections;
    using FendaVia.Em2s.Execution;

    internal sealed class FileDirectoryIndex
    {
        /// <summary>
        /// Holds each file under the UTC span from its first to its last data sample.
        /// </summary>
        private readonly IntervalTimeCollection<FileInfo> files;
        private readonly FileDataConnectorBase dataConnector;
        private readonly IFileDataConnectorParser parser;
        private readonly IDataConnectorAcquisitionContext context;

        /// <summary>
        /// The backup directory must already exist, because Initialize reads it at once;
        /// FileDataConnectorBase.GetFiles creates the directory before it builds the index.
        /// </summary>
        public FileDirectoryIndex(IDataConnectorAcquisitionContext context, FileDataConnectorBase dataConnector, IFileDataConnectorParser parser)
        {
            ValidationHelper.IsNotNull(dataConnector, "dataConnector");
            ValidationHelper.IsNotNull(dataConnector.BackupPathInternal, "BackupPathInternal");
            ValidationHelper.IsTrue(dataConnector.BackupPathInternal.Exists, "Exists");
            this.dataConnector = dataConnector;
            this.files = new IntervalTimeCollection<FileInfo>();
            this.parser = parser;
            this.context = context;
            this.Initialize();
        }

        /// <summary>
        /// Both bounds must be UTC, in whole seconds and in order; the interval collection's
        /// GetValues decides which files match the span.
        /// </summary>
        public FileInfo[] GetFiles(DateTime start, DateTime end)
        {
            ValidationHelper.IsUtcDateTime(start, "start");
            ValidationHelper.HasNoMillisecond(start, "start");
            ValidationHelper.IsUtcDateTime(end, "end");
            ValidationHelper.HasNoMillisecond(end, "end");
            ValidationHelper.IsLessOrEqualThan(start, end);
            return this.files.GetValues(start, end).ToArray();
        }

        public FileInfo[] GetObsoleteFiles(DateTime time)
        {
            ValidationHelper.IsUtcDateTime(time, "time");
            ValidationHelper.HasNoMillisecond(time, "time");
            // The query starts at the earliest whole-second UTC value, so every indexed file up to
            // the cutoff is considered. The purge deletes each returned file from disk and then
            // removes it from this index.
            return this.files.GetValues(DateTimeHelper.UtcMinValueInSeconds, time, true).ToArray();
        }

        public void Add(FileInfo file)
        {
            ValidationHelper.IsNotNull(file, "file");
            ValidationHelper.IsTrue(file.Exists, "Exists");
            // A file the parser cannot date is left out of the index rather than rejected here.
            this.AnalyzeFile(file);
        }

        public void Remove(FileInfo file)
        {
            ValidationHelper.IsNotNull(file, "file");
            this.files.Remove(file);
        }

        private void Initialize()
        {
            // Only the top level of the backup directory is scanned, and files are analyzed in
            // name order.
            var indexedfiles = this.dataConnector.BackupPathInternal.GetFiles(this.dataConnector.Pattern, SearchOption.TopDirectoryOnly).OrderBy(f => f.Name);
            foreach (var file in indexedfiles)
            {
                this.AnalyzeFile(file);
            }
        }

        private void AnalyzeFile(FileInfo file)
        {
            FileDataInfo dataInfo = null;
            try
            {
                dataInfo = this.parser.GetDataInfo(file);
            }
            catch (LineDateTimeFormatException e)
            {
                // A file with an unreadable date line is reported both as a warning and as
                // progress, and then skipped.
                this.context.ReportWarning(e.Message);
                this.context.Progress.Report(e.Message);
                return;
            }

            // A null result leaves the file out of the index without any warning.
            if (dataInfo == null)
            {
                return;
            }

            // For connectors of other types textConnector is null, so the warning then carries
            // null for the format and the column.
            var textConnector = this.dataConnector as TextFileDataConnector;
            var startDateTimeUtc = this.ConvertTimeToUtc(dataInfo.FirstDataSampleTime);
            if (!startDateTimeUtc.HasValue)
            {
                this.context.ReportWarning(TextFileResources.InvalidDateTimeInFile, DateTimeHelper.ToStringIso8601Format(dataInfo.FirstDataSampleTime), textConnector?.DateTimeFormat, textConnector?.DateTimeColumnNumber, "?", file.Name);
                return;
            }

            var endDateTimeUtc = this.ConvertTimeToUtc(dataInfo.LastDataSampleTime);
            if (!endDateTimeUtc.HasValue)
            {
                this.context.ReportWarning(TextFileResources.InvalidDateTimeInFile, DateTimeHelper.ToStringIso8601Format(dataInfo.LastDataSampleTime), textConnector?.DateTimeFormat, textConnector?.DateTimeColumnNumber, "?", file.Name);
                return;
            }

            this.files.Add(startDateTimeUtc.Value, endDateTimeUtc.Value, file);
        }

        /// <summary>
        /// The parser's times have Unspecified kind, which FileDataInfo requires. When a
        /// SystemTimeZone is set, the time is converted from that zone. Otherwise it is only
        /// relabelled as UTC, so 08:00 stays 08:00 UTC.
        /// </summary>
        private DateTime? ConvertTimeToUtc(DateTime time)
        {
            DateTime? utc = null;
            if (this.dataConnector.SystemTimeZone != null)
            {
                utc = this.dataConnector.SystemTimeZone.ConvertTimeToUtc(time);
            }
            else
            {
                utc = DateTime.SpecifyKind(time, DateTimeKind.Utc);
            }

            return utc;
        }
    }
}
