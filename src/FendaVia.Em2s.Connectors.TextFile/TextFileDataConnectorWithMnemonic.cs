/*
 * Configures a text file connector whose rows carry a mnemonic naming the series, a value and a
 * time, and checks that configuration. It plugs in the mnemonic-aware line parser. During
 * validation it adds errors to the context rather than throwing, so a single pass can report
 * several problems together.
 */
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using System.Runtime.Serialization;

namespace FendaVia.Em2s.Connectors.TextFile;

/// <summary>
/// Extracts data from text files.
/// </summary>
[DataContract(Namespace = TextFileConstants.XmlNamespace)]
[LocalizableDisplayName(typeof(TextFileUIResources), nameof(TextFileUIResources.TextFileDataConnectorWithMnemonic))]
public class TextFileDataConnectorWithMnemonic : TextFileDataConnector
{
    /// <summary>
    /// Gets or sets the number of the column containing the mnemonics that identify each value.
    /// </summary>
    /// <value>The column number.</value>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(TextFileUIResources), nameof(TextFileUIResources.TextFileDataConnectorMnemonicColumnNumber))]
    public int MnemonicColumnNumber { get; set; }

    /// <summary>
    /// Gets or sets the number of the column with the values.
    /// </summary>
    /// <value>The column number.</value>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(TextFileUIResources), nameof(TextFileUIResources.TextFileDataConnectorValueColumnNumber))]
    public int ValueColumnNumber { get; set; }

    /// <inheritdoc />
    protected override IFileDataConnectorParser CreateParser()
    {
        // The parser is given this connector itself, so it reads the column numbers and other
        // settings from it.
        return new TextFileWithMnemonicLineParser(this);
    }

    /// <inheritdoc />
    protected override void OnValidate(IConfigurationVersionObjectValidationContext context)
    {
        // Base checks run first; the checks below only append further errors to the same context.
        base.OnValidate(context);

        // Only time series whose source is bound to this exact connector instance count; sources
        // of other connectors are ignored.
        bool hasSourcesWithoutMnemonic = context.EntityStore
            .GetAll<ScalarTimeSeries>()
            .Select(ts => ts.Source)
            .OfType<TextFileDataConnectorSource>()
            .Any(s => s.DataConnector == this);

        bool hasSourcesWithMnemonic = context.EntityStore
            .GetAll<ScalarTimeSeries>()
            .Select(ts => ts.Source)
            .OfType<TextFileDataConnectorSourceWithMnemonic>()
            .Any(s => s.DataConnector == this);

        // Only plain sources are bound here, so the connector has no mnemonic source to serve.
        // With no sources at all, or only mnemonic ones, neither source check adds an error.
        if (hasSourcesWithoutMnemonic && !hasSourcesWithMnemonic)
        {
            context.AddError(new ObjectValidationError(
                ObjectValidationErrorType.StructuralError,
                StringHelper.FormatCurrentCulture(
                    TextFileUIResources.TextFileDataConnectorMnemonicShouldHaveMnemonicSource, Name)));
        }

        if (hasSourcesWithoutMnemonic && hasSourcesWithMnemonic)
        {
            context.AddError(new ObjectValidationError(
                ObjectValidationErrorType.StructuralError,
                StringHelper.FormatCurrentCulture(
                    TextFileUIResources.TextFileDataConnectorWithMixedSources, Name)));
        }

        // Column numbers are 1-based, so zero, which is also the default of an unset int, and
        // negatives are rejected.
        if (MnemonicColumnNumber <= 0)
        {
            context.AddError(new ObjectValidationError(
                ObjectValidationErrorType.StructuralError,
                StringHelper.FormatCurrentCulture(
                    TextFileUIResources.TextFileDataConnectorInvalidValueOrMnemonicColumnNumber,
                    AttributeHelper.GetDisplayName<TextFileDataConnectorWithMnemonic>(c => c.MnemonicColumnNumber),
                    AttributeHelper.GetDisplayName(typeof(TextFileDataConnector)))));
        }

        if (ValueColumnNumber <= 0)
        {
            context.AddError(new ObjectValidationError(
                ObjectValidationErrorType.StructuralError,
                StringHelper.FormatCurrentCulture(
                    TextFileUIResources.TextFileDataConnectorInvalidValueOrMnemonicColumnNumber,
                    AttributeHelper.GetDisplayName<TextFileDataConnectorWithMnemonic>(c => c.ValueColumnNumber),
                    AttributeHelper.GetDisplayName(typeof(TextFileDataConnector)))));
        }

        // The three columns must all differ; for example date-time 1, mnemonic 2 and value 2
        // fails, because one field cannot fill two roles.
        if (MnemonicColumnNumber == DateTimeColumnNumber
            || DateTimeColumnNumber == ValueColumnNumber
            || ValueColumnNumber == MnemonicColumnNumber)
        {
            context.AddError(new ObjectValidationError(
                ObjectValidationErrorType.StructuralError,
                StringHelper.FormatCurrentCulture(
                                TextFileUIResources.TextFileDataConnectorMustHaveDifferentColumnNumberConfigured,
                                AttributeHelper.GetDisplayName<TextFileDataConnector>(c => c.DateTimeColumnNumber),
                                AttributeHelper.GetDisplayName<TextFileDataConnectorWithMnemonic>(c => c.MnemonicColumnNumber),
                                AttributeHelper.GetDisplayName<TextFileDataConnectorWithMnemonic>(c => c.ValueColumnNumber),
                                AttributeHelper.GetDisplayName(typeof(TextFileDataConnector)))));
        }
    }
}
