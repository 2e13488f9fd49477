namespace FendaVia.Em2s.Connectors.TextFile
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.LanguageFeatures;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Threading.Tasks;
    using FendaVia.Em2s.Annotations;
    using FendaVia.Em2s.Configuration;
    using FendaVia.Em2s.Connectors;
    using FendaVia.Em2s.Execution;
    using FendaVia.Em2s.IO;
    using FendaVia.Em2s.TimeSeries;

    /// <summary>
    /// Represents a base class for connectors which retrieves data from text files.
    /// </summary>
    [DataContract(Name = "FileDataConnectorBase", Namespace = TextFileConstants.XmlNamespace)]
    [LocalizableDisplayName(typeof(TextFileResources), "FileDataConnectorBase")]
    public abstract class FileDataConnectorBase : DataConnector, IDisposable
    {
        /// <summary>
        /// Sentinel returned only by the base implementation of the obsolete GetFiles overload. It
        /// is compared by reference, so any other array, even an empty one, counts as an override's
        /// own result.
        /// </summary>
        private static readonly FileInfo[] ObsoleteGetFilesOverridden = new FileInfo[0];
        /// <summary>
        /// Built on the first acquisition and then reused. Both the acquisition and the background
        /// purge change it, so each locks on this instance.
        /// </summary>
        private FileDirectoryIndex directoryIndex;
        private bool isDisposed;

        /// <summary>
        /// Creates instances of the AcquiredDataSamples.
        /// </summary>
        /// <param name="timeSeries">The time serie.</param>
        /// <param name="dataSamples">The data samples.</param>
        /// <returns>The acquired data samples.</returns>
        protected abstract DataConnectorAcquiredDataSamples CreateAcquiredDataSamples(ITimeSeriesBase timeSeries, IReadOnlyList<DataConnectorAcquiredDataSample> dataSamples);

        /// <summary>
        /// Initializes a new instance of the <see cref="FileDataConnectorBase"/> class.
        /// </summary>
        protected FileDataConnectorBase()
        {
        }

        /// <inheritdoc />
        [Obsolete("Use the parameterless constructor and set the name to the Name property")]
        protected FileDataConnectorBase(string name)
            : base(name)
        {
        }

        /// <inheritdoc />
        ~FileDataConnectorBase()
        {
            // Runs only when Dispose() was not called, because Dispose() suppresses finalization.
            this.Dispose(false);
        }

        /// <summary>
        /// Gets the provider of files.
        /// </summary>
        [DataMember]
        [ExecutionPersistable]
        [ConfigurationPersistable]
        [Required]
        [LocalizableDisplayName(typeof(TextFileUIResources), "FileDataConnectorBaseProvider")]
        public FileProvider Provider
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the path where file already acquired will be backup.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [Required]
        [LocalizableDisplayName(typeof(TextFileUIResources), "FileDataConnectorBaseBackupPath")]
        public string BackupPath
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the string patter use to find files to acquire data from.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [Required]
        [LocalizableDisplayName(typeof(TextFileUIResources), "FileDataConnectorBasePattern")]
        public string Pattern
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the backup retention range indicating how many time back data has to be considered when purging.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(TextFileUIResources), "FileDataConnectorBaseBackupRetentionRange")]
        public TimeSpan? BackupRetentionRange
        {
            get;
            set;
        }

        internal DirectoryInfo BackupPathInternal
        {
            // A new DirectoryInfo is built on every read, so each caller sees whether the
            // directory exists now and not a state cached earlier.
            get { return new DirectoryInfo(this.BackupPath); }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Creates an instance of the file parser.
        /// </summary>
        /// <returns>The parser.</returns>
        protected virtual IFileDataConnectorParser CreateParser()
        {
            throw new NotImplementedException(TextFileResources.MethodNotImplemented);
        }

        /// <summary>
        /// Gets the files to be processed from the provider.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="parser">The parser.</param>
        /// <returns>The files to be processed.</returns>
        protected virtual FileInfo[] GetFiles(IDataConnectorAcquisitionContext context, IFileDataConnectorParser parser)
        {
            ValidationHelper.IsNotNull(context, "context");
            ValidationHelper.IsNotNull(parser, "parser");
            this.CheckObjectState();
            // Min and Max throw InvalidOperationException when Sources is empty. The window runs
            // from the earliest source start to the latest source end.
            var start = context.Sources.Min(e => e.StartTime);
            var end = context.Sources.Max(s => s.EndTime);
            // The obsolete overload is still called so that a subclass which overrides it keeps
            // control of file selection.
            var files = this.GetFiles(start, end, parser);
            if (files != ObsoleteGetFilesOverridden)
            {
                return files;
            }

            // The backup directory must exist before the index is built, because the
            // FileDirectoryIndex constructor checks it.
            if (!this.BackupPathInternal.Exists)
            {
                this.BackupPathInternal.Create();
            }

            // Initialize data index
            if (this.directoryIndex == null)
            {
                // The context and parser of this first acquisition are kept by the index and used
                // by every later Add.
                this.directoryIndex = new FileDirectoryIndex(context, this, parser);
            }

            // Search for all new files and move them to the backup directory
            var newFiles = this.Provider.GetFiles(new FileCriteria(this.Pattern));
            // Only files that were really moved are returned, and under their backup path, so the
            // index only refers to backup files.
            newFiles = this.BackupFiles(newFiles, context);

            // Add all new files to the index, which the purge of the previous acquisition may still be changing
            lock (this.directoryIndex)
            {
                foreach (var file in newFiles)
                {
                    this.directoryIndex.Add(file);
                }

                // The ordering is by last write time. OnAcquire relies on the same order to let
                // newer files overwrite older samples.
                return this.directoryIndex.GetFiles(start, end).OrderBy(f => f.LastWriteTimeUtc).ToArray();
            }
        }

        /// <summary>
        /// Gets the files to be processed from the provider.
        /// </summary>
        /// <param name="start">The start.</param>
        /// <param name="end">The end.</param>
        /// <param name="parser">The file parser</param>
        /// <returns>The files to be processed or null if it is cancelled.</returns>
        [Obsolete("Use the GetFiles(IDataConnectorAcquisitionContext, IFileDataConnectorParser) method instead.")]
        protected virtual FileInfo[] GetFiles(DateTime start, DateTime end, IFileDataConnectorParser parser)
        {
            ValidationHelper.IsUtcDateTime(start, "start");
            ValidationHelper.IsUtcDateTime(end, "end");
            ValidationHelper.HasNoMillisecond(start, "start");
            ValidationHelper.HasNoMillisecond(end, "end");
            ContractReboot.Requires<ArgumentOutOfRangeException>(start <= end);
            ValidationHelper.IsNotNull(parser, "parser");
            return ObsoleteGetFilesOverridden;
        }

        /// <inheritdoc/>
        protected override void OnValidate(IObjectValidationContext context)
        {
            base.OnValidate(context);

            if (!string.IsNullOrEmpty(this.BackupPath)
                && !Directory.Exists(this.BackupPath))
            {
                context.AddPropertyWarning(() => this.BackupPath, TextFileUIResources.FileDataConnectorBaseBackupPathNotFound, this.BackupPath);
            }
        }

        /// <inheritdoc/>
        protected override IReadOnlyList<DataConnectorAcquiredDataSamples> OnAcquire(IDataConnectorAcquisitionContext context)
        {
            // The base CreateParser throws NotImplementedException, so a concrete connector must
            // override it.
            IFileDataConnectorParser connectorParser = this.CreateParser();
            var files = this.GetFiles(context, connectorParser);

            // Initializes the dictionary of data points acquired
            var dataSamples = context.Sources.ToDictionary(source => source.Source, source => new Dictionary<DateTime, DataConnectorAcquiredDataSample>());
            // Files are read from the oldest write to the newest. A sample at the same time for
            // the same source is replaced, so the newest file wins.
            foreach (var file in files.OrderBy(f => f.LastWriteTimeUtc))
            {
                // Cancellation is checked only between files. Samples already read are still
                // returned, and the purge is still started.
                if (context.CancellationToken.IsCancellationRequested)
                {
                    break;
                }

                using (var reader = new StreamReader(file.FullName))
                {
                    // The parser may only return sources that are in context.Sources. The
                    // dictionary lookup below throws KeyNotFoundException for any other source.
                    foreach (var acquiredDataSamples in connectorParser.Parse(reader, context, file.Name))
                    {
                        foreach (var dataSample in acquiredDataSamples)
                        {
                            // Check whether it is a new data sample or an update of one
                            // already exist in the result.
                            if (dataSamples[acquiredDataSamples.Source].ContainsKey(dataSample.Time))
                            {
                                dataSamples[acquiredDataSamples.Source][dataSample.Time] = dataSample;
                            }
                            else
                            {
                                dataSamples[acquiredDataSamples.Source].Add(dataSample.Time, dataSample);
                            }
                        }
                    }
                }
            }

            var result = new List<DataConnectorAcquiredDataSamples>();
            foreach (var source in dataSamples)
            {
                var dataPoints = dataSamples[source.Key].Values.OrderBy(dataSample => dataSample.Time);
                // Sources with no samples are left out of the result rather than returned empty.
                if (dataPoints.Any())
                {
                    result.Add(this.CreateAcquiredDataSamples(source.Key.TimeSeries, dataPoints.ToArray()));
                }
            }

            // The purge runs on a task that is not awaited. It takes the same lock as the index
            // update, so it cannot interleave with the next acquisition's changes to the index.
            Task.Factory.StartNew(this.PurgeBackupFiles);
            return result;
        }

        /// <summary>
        /// Cleans old files from the backup directory.
        /// </summary>
        protected void PurgeBackupFiles()
        {
            this.CheckObjectState();
            // With no retention range set, backups are never purged.
            if (!this.BackupRetentionRange.HasValue)
            {
                return;
            }

            // With no index, nothing has been acquired yet, so there is nothing to purge.
            if (this.directoryIndex == null)
            {
                return;
            }

            lock (this.directoryIndex)
            {
                // The cutoff is the current UTC time in whole seconds minus the retention. For
                // example, a retention of 2 hours at 10:00:00 gives a cutoff of 08:00:00.
                var dateTime = DateTimeHelper.UtcNowInSeconds - this.BackupRetentionRange.Value;
                var files = this.directoryIndex.GetObsoleteFiles(dateTime);
                foreach (var file in files)
                {
                    // The file is deleted before it is removed from the index. If Delete throws,
                    // the file stays indexed and the remaining files are left for a later purge.
                    file.Delete();
                    this.directoryIndex.Remove(file);
                }
            }
        }

        /// <summary>
        /// When overridden on a derived class provides an implementation of backup file.
        /// </summary>
        /// <param name="origin">The origin file.</param>
        /// <param name="destination">The destination file.</param>
        /// <returns><c>True</c> if the file was correctly backup otherwise <c>false</c></returns>
        protected virtual bool BackupFile(FileInfo origin, FileInfo destination)
        {
            ValidationHelper.IsNotNull(origin, "origin");
            ValidationHelper.IsNotNull(destination, "destination");
            // The origin must still exist when it is backed up. If it does not, validation fails.
            ValidationHelper.IsTrue(origin.Exists, "Exists");
            this.CheckObjectState();

            // Move the file to the BackupPath.
            File.Move(origin.FullName, destination.FullName);
            // The base always returns true. An override that returns false makes BackupFiles skip
            // the file without a warning.
            return true;
        }

        /// <summary>
        /// Releases the unmanaged resources used by this instance and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing"><b>True</b> to release both managed and unmanaged resources; otherwise, <b>false</b> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // This guard makes repeated calls do nothing, so the Provider is disposed at most
            // once.
            if (!this.isDisposed)
            {
                var disposable = this.Provider as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }

                this.isDisposed = true;
            }
        }

        private FileInfo[] BackupFiles(FileInfo[] newFiles, IDataConnectorAcquisitionContext context)
        {
            IList<FileInfo> backupFiles = new List<FileInfo>(newFiles.Length);
            for (var i = 0; i < newFiles.Length; i++)
            {
                // The backup name is the original name with the current UTC timestamp added.
                // Parsers strip the timestamp again to match each source's FileName.
                var destinationFileName = PathHelper.GetTimestampFileName(newFiles[i].Name, DateTime.UtcNow);
                var destinationFile = new FileInfo(Path.Combine(this.BackupPathInternal.FullName, destinationFileName));
                try
                {
                    // A false return skips the file silently. It is then neither indexed nor read
                    // in this acquisition.
                    if (!this.BackupFile(newFiles[i], destinationFile))
                    {
                        continue;
                    }
                }
                catch (IOException e)
                {
                    // The file stays with the provider for a later acquisition, and the files already moved are still indexed.
                    context.ReportWarning(e.Message);
                    continue;
                }

                backupFiles.Add(destinationFile);
            }

            return backupFiles.ToArray();
        }

        /// <summary>
        /// This check is called at the start of the file and backup paths, so using a disposed
        /// connector throws ObjectDisposedException.
        /// </summary>
        private void CheckObjectState()
        {
            if (this.isDisposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }
        }
    }
}
