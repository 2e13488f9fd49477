// A stand-in of the EM2S platform: file providers, file names and reading helpers.
using System.Globalization;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace FendaVia.Em2s.IO;

public sealed class FileCriteria
{
    public FileCriteria(string pattern)
    {
        Pattern = pattern;
    }

    public string Pattern { get; }
}

/// <summary>
/// Provides the files of a folder.
/// </summary>
[DataContract(Namespace = "http://schemas.fendavia.com/em2s/1.0.0")]
public class FileProvider
{
    [DataMember]
    public string FolderPath { get; set; }

    public FileInfo[] GetFiles(FileCriteria criteria) =>
        new DirectoryInfo(FolderPath).GetFiles().Where(file => PathHelper.IsMatch(file.Name, criteria.Pattern)).ToArray();
}

public static class PathHelper
{
    private const string TimestampFormat = "yyyyMMdd'T'HHmmssfffffff'Z'";
    private static readonly Regex Timestamp = new Regex(@"\.\d{8}T\d{13}Z(?=\.[^.]*$|$)");

    /// <summary>
    /// Gets the file name with a UTC timestamp put before its extension.
    /// </summary>
    public static string GetTimestampFileName(string fileName, DateTime utc) =>
        Path.GetFileNameWithoutExtension(fileName) + "." + utc.ToString(TimestampFormat, CultureInfo.InvariantCulture) + Path.GetExtension(fileName);

    public static string StripTimestampFromFileName(string fileName) => Timestamp.Replace(fileName, string.Empty, 1);

    /// <summary>
    /// Tells whether a file name matches a pattern of * and ? wildcards, ignoring case.
    /// </summary>
    public static bool IsMatch(string fileName, string pattern) =>
        Regex.IsMatch(fileName, "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
}

public static class TextReaderExtensions
{
    /// <summary>
    /// Reads up to count lines.
    /// </summary>
    public static string[] ReadLines(this TextReader reader, int count)
    {
        var lines = new List<string>();
        string line;
        while (lines.Count < count && (line = reader.ReadLine()) != null)
        {
            lines.Add(line);
        }

        return lines.ToArray();
    }

    public static void SkipLines(this TextReader reader, int count) => reader.ReadLines(count);
}
