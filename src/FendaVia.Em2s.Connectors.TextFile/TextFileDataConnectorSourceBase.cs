namespace FendaVia.Em2s.Connectors.TextFile
{
    using System.ComponentModel.DataAnnotations;
    using System.Runtime.Serialization;
    using FendaVia.Em2s.Annotations;
    using FendaVia.Em2s.Configuration;
    using FendaVia.Em2s.TimeSeries;

    /// <summary>
    /// Describes the source of data for TextFileDataConnectors.
    /// </summary>
    [DataContract(Namespace = TextFileConstants.XmlNamespace)]
    [LocalizableDisplayName(typeof(TextFileUIResources), "TextFileDataConnectorSourceBase")]
    public abstract class TextFileDataConnectorSourceBase : TimeSeriesDataConnectorSource<double>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TextFileDataConnectorSourceBase"/> class.
        /// </summary>
        protected TextFileDataConnectorSourceBase()
        {
            // By default the text NaN marks a missing value. The parser compares it without regard
            // to case, so a matching field gives a missing sample and not a warning.
            this.MissingValue = "NaN";
        }

        /// <summary>
        /// Gets the the file name in the file connection to be used as the data source.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(TextFileUIResources), "TextFileDataConnectorSourceBaseFileName")]
        public string FileName
        {
            // A null or empty FileName matches every file. Otherwise it is matched against the
            // file name with the backup timestamp removed.
            get;
            set;
        }

        /// <summary>
        /// Gets the character to use as decimal separator.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [Required(ErrorMessageResourceType = typeof(TextFileUIResources), ErrorMessageResourceName = "DecimalSeparatorIsMissing")]
        [LocalizableDisplayName(typeof(TextFileUIResources), "TextFileDataConnectorSourceBaseDecimalSeparator")]
        public string DecimalSeparator
        {
            // Used as the decimal separator when values are parsed. The group separator is cleared
            // at the same time.
            get;
            set;
        }

        /// <summary>
        /// Gets the string value for the missing value.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(TextFileUIResources), "TextFileDataConnectorSourceBaseMissingValue")]
        public string MissingValue
        {
            get;
            set;
        }
    }
}
