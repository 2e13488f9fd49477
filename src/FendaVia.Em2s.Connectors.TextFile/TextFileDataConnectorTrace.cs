/*
 * Exposes one shared trace source, created once for the text file data connector type.
 */
using System.Diagnostics;

namespace FendaVia.Em2s.Connectors.TextFile;

internal static class TextFileDataConnectorTrace
{
    public static TraceSource Source => source;

    private static readonly TraceSource source = TraceSourceExtensions.Create<TextFileDataConnector>();
}
