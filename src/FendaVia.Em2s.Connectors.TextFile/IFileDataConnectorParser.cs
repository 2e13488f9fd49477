using System.Collections.Generic;
using System.IO;

namespace FendaVia.Em2s.Connectors.TextFile {
    /// <summary>
    ///     Parser for file data connectors.
    /// </summary>
    public interface IFileDataConnectorParser {
        /// <summary>
        ///     Gets information about the file data.
        /// </summary>
        FileDataInfo GetDataInfo(FileInfo file);

        /// <summary>
        ///     Parses the content of a file.
        /// </summary>
        /// <param name="stream">The reader of the file content in instance.</param>
        /// <param name="context">The acquisition context.</param>
        /// <param name="fileName">The name of the file being parsed.</param>
        IReadOnlyList<DataConnectorAcquiredDataSamples> Parse(TextReader stream, IDataConnectorAcquisitionContext context, string fileName);
    }
}
