/*
 * Describes one series read from a TextFileDataConnector, whose value comes from a column chosen
 * either by number or by header text. The connector is held through a serialized EntityReference,
 * and both the typed DataConnector property and DataConnectorCore work on that reference's
 * instance. DisplayName builds the source's label from the connector name and whichever column
 * selector is set, while Validate requires that exactly one selector is given.
 */
namespace FendaVia.Em2s.Connectors.TextFile
{
    using System.ComponentModel.DataAnnotations;
    using System.Globalization;
    using System.Linq.Expressions;
    using System.Runtime.Serialization;
    using FendaVia.Em2s.Annotations;
    using FendaVia.Em2s.Configuration;
    using FendaVia.Em2s.Metadata;

    /// <summary>
    /// Describes the source of data connector for TextFile.
    /// </summary>
    [DataContract(Namespace = "http://schemas.fendavia.com/em2s/1.0.0")]
    [LocalizableDisplayName(typeof(TextFileUIResources), "TextFileDataConnectorSource")]
    public class TextFileDataConnectorSource : TextFileDataConnectorSourceBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TextFileDataConnectorSource"/> class.
        /// </summary>
        public TextFileDataConnectorSource()
        {
            // The reference is created empty so that the DataConnector getter and setter can use
            // it before any connector is assigned.
            this.DataConnectorReference = new EntityReference<TextFileDataConnector>();
        }

        /// <summary>
        /// Gets the column number to be used as the data column.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(TextFileUIResources), "TextFileDataConnectorSourceColumnNumber")]
        public int ColumnNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the header string used to find the column to use as the data column.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(TextFileUIResources), "TextFileDataConnectorSourceColumnHeader")]
        public string ColumnHeader
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the data connector reference.
        /// </summary>
        [Required]
        public TextFileDataConnector DataConnector
        {
            get { return this.DataConnectorReference.Instance; }
            set { this.DataConnectorReference.Instance = value; }
        }

        /// <inheritdoc />
        public override LocalizableString DisplayName
        {
            get
            {
                // Without a connector there is no name to build the label from, so an empty label
                // is returned.
                if (this.DataConnector == null)
                {
                    return LocalizableString.Empty;
                }

                var parentName = LocalizableString.FromString(this.DataConnector.Name);
                // A positive column number takes priority, and the header is used only when the
                // number is zero or less. For example, a connector named Meter with ColumnNumber 3
                // is formatted with DisplayNameFormatColumnNumber from Meter and 3.
                if (this.ColumnNumber > 0)
                {
                    parentName = LocalizableString.FromFormat(CultureInfo.CurrentCulture, LocalizableString.FromResource(() => TextFileUIResources.DisplayNameFormatColumnNumber), parentName, this.ColumnNumber);
                }
                else if (!string.IsNullOrEmpty(this.ColumnHeader))
                {
                    parentName = LocalizableString.FromFormat(CultureInfo.CurrentCulture, LocalizableString.FromResource(() => TextFileUIResources.DisplayNameFormatColumnHeader), parentName, this.ColumnHeader);
                }

                return parentName;
            }
        }

        /// <inheritdoc/>
        public override void Validate(IObjectValidationContext context)
        {
            base.Validate(context);
            // This is the case where neither selector is set. A header that is null, empty or only
            // whitespace counts as missing, and a column number below 1 counts as unset.
            if (string.IsNullOrWhiteSpace(this.ColumnHeader) && this.ColumnNumber < 1)
            {
                context.AddPropertyError(
                    () => this.ColumnNumber,
                    TextFileUIResources.ColumnHeaderOrColumnNumberHasToBeSpecified,
                    context.ModelMetadata.GetDisplayName((TextFileDataConnectorSource s) => s.ColumnHeader),
                    context.ModelMetadata.GetDisplayName((TextFileDataConnectorSource s) => s.ColumnNumber));
                // Stops after the first error so that only one message is added to ColumnNumber.
                return;
            }

            // Setting both selectors is also an error and is reported with the same message. For
            // example, header Temp with ColumnNumber 2 fails, while header Temp with ColumnNumber
            // 0 passes.
            if (!string.IsNullOrWhiteSpace(this.ColumnHeader) && this.ColumnNumber >= 1)
            {
                context.AddPropertyError(
                    () => this.ColumnNumber,
                    TextFileUIResources.ColumnHeaderOrColumnNumberHasToBeSpecified,
                    context.ModelMetadata.GetDisplayName((TextFileDataConnectorSource s) => s.ColumnHeader),
                    context.ModelMetadata.GetDisplayName((TextFileDataConnectorSource s) => s.ColumnNumber));
            }
        }

        /// <inheritdoc/>
        protected override DataConnector DataConnectorCore
        {
            // Hands the base class the connector through the typed property.
            get { return this.DataConnector; }
        }

        /// <summary>
        /// Serialized under the name DataConnector, so the stored contract uses the same name as
        /// the public property.
        /// </summary>
        [DataMember(Name = "DataConnector")]
        [ConfigurationPersistable]
        [EntityReferenceRequired]
        [LocalizableDisplayName(typeof(TextFileUIResources), "TextFileDataConnectorSourceBaseDataConnectorReference")]
        private EntityReference<TextFileDataConnector> DataConnectorReference
        {
            get;
            set;
        }
    }
}
