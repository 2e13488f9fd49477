/*
 * Describes one series read from a TextFileDataConnectorWithMnemonic, where the source is
 * identified by a mnemonic instead of a column. The connector is held through a serialized
 * EntityReference, and both the typed DataConnector property and DataConnectorCore work on that
 * reference's instance. The display name combines the connector's name with the mnemonic.
 */
namespace FendaVia.Em2s.Connectors.TextFile
{
    using System.ComponentModel.DataAnnotations;
    using System.Globalization;
    using System.Runtime.Serialization;
    using FendaVia.Em2s.Annotations;
    using FendaVia.Em2s.Configuration;

    /// <summary>
    /// Describes the source of data connector for TextFile.
    /// </summary>
    [DataContract(Namespace = "http://schemas.fendavia.com/em2s/1.0.0")]
    [LocalizableDisplayName(typeof(TextFileUIResources), "TextFileDataConnectorSourceWithMnemonic")]
    public class TextFileDataConnectorSourceWithMnemonic : TextFileDataConnectorSourceBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TextFileDataConnectorSourceWithMnemonic"/> class.
        /// </summary>
        public TextFileDataConnectorSourceWithMnemonic()
        {
            // The reference is created empty so that the DataConnector accessors work before any
            // connector is assigned.
            this.DataConnectorReference = new EntityReference<TextFileDataConnectorWithMnemonic>();
        }

        /// <inheritdoc />
        public override LocalizableString DisplayName
        {
            get
            {
                // Without a connector there is no name to build from, so an empty label is
                // returned.
                if (this.DataConnector == null)
                {
                    return LocalizableString.Empty;
                }

                var parentName = LocalizableString.FromString(this.DataConnector.Name);
                // A plain format rather than a resource: connector Meter with mnemonic T1 gives
                // "Meter - T1", and an empty mnemonic leaves just "Meter".
                var format = "{0} - {1}";
                if (!string.IsNullOrEmpty(this.Mnemonic))
                {
                    parentName = LocalizableString.FromFormat(CultureInfo.CurrentCulture, format, parentName, this.Mnemonic);
                }

                return parentName;
            }
        }

        /// <summary>
        /// Gets the source mnemonic column to be used as data.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [Required(ErrorMessageResourceType = typeof(TextFileResources), ErrorMessageResourceName = "MnemonicOfSourceIsMissing")]
        [LocalizableDisplayName(typeof(TextFileUIResources), "TextFileDataConnectorSourceWithMnemonicMnemonic")]
        public string Mnemonic
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the data connector reference.
        /// </summary>
        [Required]
        public TextFileDataConnectorWithMnemonic DataConnector
        {
            get
            {
                return this.DataConnectorReference.Instance;
            }
            set
            {
                this.DataConnectorReference.Instance = value;
            }
        }

        /// <inheritdoc/>
        protected override DataConnector DataConnectorCore
        {
            get { return this.DataConnector; }
        }

        /// <summary>
        /// Serialized under the name DataConnector, which matches the public property.
        /// </summary>
        [DataMember(Name = "DataConnector")]
        [ConfigurationPersistable]
        [EntityReferenceRequired]
        [LocalizableDisplayName(typeof(TextFileUIResources), "TextFileDataConnectorSourceBaseDataConnectorReference")]
        private EntityReference<TextFileDataConnectorWithMnemonic> DataConnectorReference
        {
            get;
            set;
        }
    }
}
