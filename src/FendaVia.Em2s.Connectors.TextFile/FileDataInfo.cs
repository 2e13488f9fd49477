namespace FendaVia.Em2s.Connectors.TextFile
{
    using System;
    using System.LanguageFeatures;

    /// <summary>
    /// The information contained in a file.
    /// </summary>
    public sealed class FileDataInfo
    {
        private readonly DateTime firstDataSampleTime;
        private readonly DateTime lastDataSampleTime;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileDataInfo"/> class.
        /// </summary>
        /// <param name="firstDataSampleTime">First data sample time.</param>
        /// <param name="lastDataSampleTime">Last data sample time.</param>
        public FileDataInfo(DateTime firstDataSampleTime, DateTime lastDataSampleTime)
        {
            // Times are local file times of kind Unspecified. FileDirectoryIndex converts them to
            // UTC with the connector's time zone.
            ContractReboot.Requires<ArgumentException>(firstDataSampleTime.Kind == DateTimeKind.Unspecified);
            ContractReboot.Requires<ArgumentException>(lastDataSampleTime.Kind == DateTimeKind.Unspecified);
            // Whole seconds only, which matches the second-precision windows used for file
            // selection.
            ValidationHelper.HasNoMillisecond(firstDataSampleTime, "firstDataSampleTime");
            ValidationHelper.HasNoMillisecond(lastDataSampleTime, "lastDataSampleTime");
            // Equal times are allowed, as for a file that holds a single timed line.
            ContractReboot.Requires<ArgumentOutOfRangeException>(firstDataSampleTime <= lastDataSampleTime);

            this.firstDataSampleTime = firstDataSampleTime;
            this.lastDataSampleTime = lastDataSampleTime;
        }

        /// <summary>
        /// Gets the first data sample time.
        /// </summary>
        public DateTime FirstDataSampleTime
        {
            get { return this.firstDataSampleTime; }
        }

        /// <summary>
        /// Gets the last data sample time.
        /// </summary>
        public DateTime LastDataSampleTime
        {
            get { return this.lastDataSampleTime; }
        }
    }
}
