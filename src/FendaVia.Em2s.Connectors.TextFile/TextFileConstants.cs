/*
 * Holds the XML namespace string for the text-file connector.
 */
namespace FendaVia.Em2s {
    internal static class TextFileConstants {
        public const string XmlNamespace = "http://schemas.fendavia.com/em2s/connectors/textfile/1.0.0";
    }
}
