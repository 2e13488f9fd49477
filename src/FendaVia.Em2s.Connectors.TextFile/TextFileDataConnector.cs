namespace FendaVia.Em2s.Connectors.TextFile
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using FendaVia.Em2s.Annotations;
    using FendaVia.Em2s.Configuration;
    using FendaVia.Em2s.Connectors;
    using FendaVia.Em2s.TimeSeries;

    /// <summary>
    /// Represents a connector which retrieves data from text files where data has to be separated by lines.
    /// </summary>
    [DataContract(Namespace = TextFileConstants.XmlNamespace)]
    [LocalizableDisplayName(typeof(TextFileUIResources), "TextFileDataConnector")]
    public class TextFileDataConnector : FileDataConnectorBase
    {
        /// <inheritdoc />
        public TextFileDataConnector()
        {
            // Day-first, 24-hour, minute-precision format, applied by default.
            this.DateTimeFormat = "dd/MM/yyyy HH:mm";
        }

        /// <inheritdoc />
        [Obsolete("Use the parameterless constructor and set the name to the Name property")]
        public TextFileDataConnector(string name)
            : base(name)
        {
            this.DateTimeFormat = "dd/MM/yyyy HH:mm";
        }

        /// <summary>
        /// Gets the start line.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [Range(1, int.MaxValue)]
        [LocalizableDisplayName(typeof(TextFileUIResources), "TextFileDataConnectorStartLine")]
        public int StartLine
        {
            // Both constructors leave this at 0, which is outside the declared Range of 1 and
            // above, so it has to be configured.
            get;
            set;
        }

        /// <summary>
        /// Gets the starting position of the date.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [Range(1, int.MaxValue)]
        [LocalizableDisplayName(typeof(TextFileUIResources), "TextFileDataConnectorDateTimeColumnNumber")]
        public int DateTimeColumnNumber
        {
            // One-based column index. Warnings built by the index also report this value.
            get;
            set;
        }

        /// <summary>
        /// Gets the character to separate data lines.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [Required]
        [LocalizableDisplayName(typeof(TextFileUIResources), "TextFileDataConnectorDataSeparator")]
        public string DataSeparator
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the format string for DateTime.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [Required]
        [LocalizableDisplayName(typeof(TextFileUIResources), "TextFileDataConnectorDateTimeFormat")]
        public string DateTimeFormat
        {
            get;
            set;
        }

        /// <inheritdoc/>
        protected override TraceSource TraceSource
        {
            get { return TextFileDataConnectorTrace.Source; }
        }

        /// <inheritdoc/>
        protected override IFileDataConnectorParser CreateParser()
        {
            // This connector reads files with TextFileLineParser.
            return new TextFileLineParser(this);
        }

        /// <inheritdoc/>
        protected override DataConnectorAcquiredDataSamples CreateAcquiredDataSamples(ITimeSeriesBase timeSeries, IReadOnlyList<DataConnectorAcquiredDataSample> dataSamples)
        {
            // Every time series must be a TimeSeriesBase<double> and every sample a
            // DataConnectorAcquiredDataSample<double>. Any other type throws InvalidCastException.
            return DataConnectorAcquiredDataSamples.Create((TimeSeriesBase<double>)timeSeries, dataSamples.Cast<DataConnectorAcquiredDataSample<double>>().ToArray());
        }

        /// <inheritdoc/>
        protected override bool BackupFile(FileInfo origin, FileInfo destination)
        {
            // The file is moved by the base class rather than copied.
            return base.BackupFile(origin, destination);
        }
    }
}
