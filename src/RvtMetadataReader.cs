/*
 * Pulls version, build and other labelled fields out of a model file by scanning its raw bytes as
 * text. ExtractMetadata checks that the file exists and routes to a basic or a detailed path. Both
 * paths read up to 1000 KB from the start and exactly 1000 KB from the end, decode each block with
 * three encodings, strip it to printable text and match labelled patterns. CountInformation scores
 * each parsed block by its recognised lines; that score picks the best encoding and decides
 * whether header or tail leads the result. Errors come back as message text rather than
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

public class RvtMetadataReader
{
    /// <summary>
    /// 1024 * 1000 = 1,024,000 bytes, so the 'KB' here counts 1024 bytes.
    /// </summary>
    private const int HEADER_SEARCH_SIZE = 1024 * 1000; // 1000KB
    private const int TAIL_SEARCH_SIZE = 1024 * 1000;   // 1000KB
    /// <summary>
    /// Files under 1024 bytes are rejected before any scanning.
    /// </summary>
    private const int MIN_HEADER_SIZE = 1024;

    /// <summary>
    /// A missing file gives a fixed message, and any exception from either path becomes 'Error
    /// reading file: ' plus its message, so callers get text in every case.
    /// </summary>
    public static string ExtractMetadata(string filePath, bool detailedMode = false)
    {
        if (!File.Exists(filePath))
        {
            return "File does not exist.";
        }

        try
        {
            if (detailedMode)
            {
                return ExtractDetailedMetadata(filePath);
            }
            else
            {
                return ExtractBasicMetadata(filePath);
            }
        }
        catch (Exception ex)
        {
            return $"Error reading file: {ex.Message}";
        }
    }

    /// <summary>
    /// The basic and detailed paths read and parse the same two blocks and differ only in how they
    /// combine the results.
    /// </summary>
    private static string ExtractBasicMetadata(string filePath)
    {
        var fileSize = new FileInfo(filePath).Length;
        
        if (fileSize < MIN_HEADER_SIZE)
        {
            return "File is too small to contain valid Revit header information.";
        }

        var headerInfo = ExtractFromHeader(filePath);
        var tailInfo = ExtractFromTail(filePath);

        // Combine results but only show basic info
        return ExtractBasicInfo(headerInfo, tailInfo, filePath);
    }

    private static string ExtractDetailedMetadata(string filePath)
    {
        var fileSize = new FileInfo(filePath).Length;
        
        if (fileSize < MIN_HEADER_SIZE)
        {
            return "File is too small to contain valid Revit header information.";
        }

        var headerInfo = ExtractFromHeader(filePath);
        var tailInfo = ExtractFromTail(filePath);

        // Combine results
        return CombineMetadata(headerInfo, tailInfo, filePath);
    }

    /// <summary>
    /// Builds the three-line summary: it takes whichever block scored more lines, preferring the
    /// header on a tie, then pulls the version and build back out of that block's 'Label: value'
    /// lines.
    /// </summary>
    private static string ExtractBasicInfo(string headerInfo, string tailInfo, string filePath)
    {
        var results = new List<string>();
        
        results.Add($"Filename: {Path.GetFileName(filePath)}");
        
        // Extract just the basic version and build info
        var headerCount = CountInformation(headerInfo);
        var tailCount = CountInformation(tailInfo);
        
        string versionInfo = "Not found";
        string buildInfo = "Not found";
        
        if (headerCount > 0 || tailCount > 0)
        {
            // Example: a header score of 1 and a tail score of 3 picks the tail, while 2 and 2
            // picks the header. A failure message scores 0, and this branch runs only when at
            // least one block scored above 0.
            var bestInfo = headerCount >= tailCount ? headerInfo : tailInfo;
            
            // Extract version
            var versionMatch = Regex.Match(bestInfo, @"Revit Version:\s*(\d{4})");
            if (versionMatch.Success)
            {
                versionInfo = versionMatch.Groups[1].Value;
            }
            
            // Extract build
            var buildMatch = Regex.Match(bestInfo, @"Build:\s*([^\n\r]+)");
            if (buildMatch.Success)
            {
                buildInfo = buildMatch.Groups[1].Value.Trim();
                if (buildInfo.Contains("Last"))
                {
                    buildInfo = buildInfo.Substring(0, buildInfo.IndexOf("Last")).Trim();
                }
            }
        }
        
        results.Add($"Revit Version: {versionInfo}");
        results.Add($"Build: {buildInfo}");

        return string.Join("\n", results);
    }

    /// <summary>
    /// Reads up to the first 1000 KB, or the whole file if it is smaller; any exception becomes a
    /// 'Header extraction failed' string, which later scores 0.
    /// </summary>
    private static string ExtractFromHeader(string filePath)
    {
        try
        {
            using (var stream = File.OpenRead(filePath))
            {
                var buffer = new byte[(int)Math.Min(HEADER_SEARCH_SIZE, stream.Length)];
                stream.Read(buffer, 0, buffer.Length);

                // Direct binary search for Revit info in header
                return ExtractRevitInfoFromBuffer(buffer, "Header");
            }
        }
        catch (Exception ex)
        {
            return $"Header extraction failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Reads exactly the last 1000 KB. A file of 1024 to 1,023,999 bytes passes the size check but
    /// gets only the tail message, which scores 0, so only its header block counts.
    /// </summary>
    private static string ExtractFromTail(string filePath)
    {
        try
        {
            using (var stream = File.OpenRead(filePath))
            {
                var fileSize = stream.Length;
                if (fileSize < TAIL_SEARCH_SIZE)
                {
                    return "File too small for tail search";
                }

                var buffer = new byte[TAIL_SEARCH_SIZE];
                // Seeks so the buffer ends at the file's last byte; e.g. a 3,000,000-byte file is
                // read from offset 1,976,000.
                stream.Seek(fileSize - TAIL_SEARCH_SIZE, SeekOrigin.Begin);
                stream.Read(buffer, 0, TAIL_SEARCH_SIZE);

                // Direct binary search for Revit info in tail
                return ExtractRevitInfoFromBuffer(buffer, "Tail");
            }
        }
        catch (Exception ex)
        {
            return $"Tail extraction failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Decodes the same bytes as single-byte ASCII, UTF-8 and two-byte UTF-16 and keeps the parse
    /// with the highest score. On a tie the earlier encoding wins, and if no encoding scores above
    /// 0 the result is an empty string, without even the 'Location' line.
    /// </summary>
    private static string ExtractRevitInfoFromBuffer(byte[] data, string location)
    {
        // Try different text encodings
        var encodings = new[] { Encoding.ASCII, Encoding.UTF8, Encoding.Unicode };
        
        string bestResult = "";
        int bestScore = 0;

        foreach (var encoding in encodings)
        {
            try
            {
                var text = encoding.GetString(data);
                // ASCII decoding turns bytes above 127 into '?', which CleanText keeps as
                // printable, while UTF-8 turns invalid sequences into U+FFFD, which it drops.
                var cleanText = CleanText(text);
                
                var result = ParseRevitInfo(cleanText, location);
                var score = CountInformation(result);
                
                if (score > bestScore)
                {
                    bestScore = score;
                    bestResult = result;
                }
            }
            catch
            {
                // Continue with other encodings
            }
        }

        return bestResult;
    }

    /// <summary>
    /// Keeps printable ASCII plus tab, CR and LF, then collapses each run of spaces and tabs into
    /// one space. Line breaks stay, so each field value ends at its line.
    /// </summary>
    private static string CleanText(string text)
    {
        // Remove control characters but keep some structure
        var cleaned = new string(text.Where(c => c >= 32 && c <= 126 || c == '\n' || c == '\r' || c == '\t').ToArray());
        
        // Normalize multiple spaces
        cleaned = Regex.Replace(cleaned, @"[ \t]+", " ");
        
        return cleaned;
    }

    /// <summary>
    /// Runs each pattern list over the cleaned text and returns 'Label: value' lines, starting with
    /// 'Location: ' and the block name; for each field only the first match in the text is used.
    /// </summary>
    private static string ParseRevitInfo(string text, string location)
    {
        var results = new List<string>();
        results.Add($"Location: {location}");

        // Parse version information
        var versionPatterns = new[]
        {
            @"Format:\s*(\d{4})",
            @"Revit\s+Version:\s*(\d{4})",
            @"Version:\s*(\d{4})",
            @"RVT\s+(\d{4})",
            @"Revit\s+(\d{4})"
        };

        // Patterns are tried in list order and the first one that matches anywhere wins, so a
        // 'Format:' hit beats a 'Revit Version:' hit even if it appears later in the text.
        string version = null;
        foreach (var pattern in versionPatterns)
        {
            var match = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                version = match.Groups[1].Value;
                break;
            }
        }

        if (version != null)
        {
            results.Add($"Revit Version: {version}");
        }

        // Parse build information
        var buildPatterns = new[]
        {
            @"Build:\s*([\w\._\(\)-]+)",
            @"Build\s+Number:\s*([\w\._\(\)-]+)",
            @"Version\s+Build:\s*([\w\._\(\)-]+)"
        };

        // A build value may hold only word characters, dots, underscores, parentheses and hyphens,
        // so it stops at the first space; e.g. 'Build: 1.2.3_4(x64) Release' yields
        // '1.2.3_4(x64)'. The 'Last' cut applies only when 'Last' is joined to the value, e.g.
        // '1.2LastX' gives '1.2'.
        string build = null;
        foreach (var pattern in buildPatterns)
        {
            var match = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                build = match.Groups[1].Value.Trim();
                // Clean up common unwanted suffixes
                if (build.Contains("Last"))
                {
                    build = build.Substring(0, build.IndexOf("Last")).Trim();
                }
                break;
            }
        }

        if (build != null)
        {
            results.Add($"Build: {build}");
        }

        // Parse other metadata
        var infoPatterns = new Dictionary<string, string>
        {
            { "Central Model", @"Central\s+Model:\s*([^\n\r]+)" },
            { "Worksharing", @"Worksharing:\s*([^\n\r]+)" },
            { "Username", @"Username:\s*([^\n\r]+)" },
            { "Author", @"Author:\s*([^\n\r]+)" },
            { "Project Name", @"Project\s+Name:\s*([^\n\r]+)" },
            { "Project Number", @"Project\s+Number:\s*([^\n\r]+)" }
        };

        // Free-text fields take the rest of their line; output follows the dictionary order, and
        // only non-empty values are added.
        foreach (var info in infoPatterns)
        {
            var match = Regex.Match(text, info.Value, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                var value = match.Groups[1].Value.Trim();
                
                if (!string.IsNullOrEmpty(value))
                {
                    results.Add($"{info.Key}: {value}");
                }
            }
        }

        return string.Join("\n", results);
    }

    /// <summary>
    /// Scores a block by counting lines that contain one of six labels. 'Worksharing' and 'Project
    /// Number' lines are reported but not counted, and the 'Location' line never counts. Example: a
    /// block with version, build and author lines scores 3.
    /// </summary>
    private static int CountInformation(string info)
    {
        if (string.IsNullOrEmpty(info))
            return 0;

        var lines = info.Split('\n');
        var count = 0;
        
        foreach (var line in lines)
        {
            if (line.Contains("Revit Version:") || 
                line.Contains("Build:") || 
                line.Contains("Central Model:") ||
                line.Contains("Username:") ||
                line.Contains("Project Name:") ||
                line.Contains("Author:"))
            {
                count++;
            }
        }
        
        return count;
    }

    /// <summary>
    /// Builds the detailed report: file name, size with the current culture's digit grouping, a
    /// blank line, then the higher-scoring block first (the header on a tie) and the other block
    /// only if it scored above 0.
    /// </summary>
    private static string CombineMetadata(string headerInfo, string tailInfo, string filePath)
    {
        var results = new List<string>();
        
        results.Add($"Filename: {Path.GetFileName(filePath)}");
        results.Add($"File Size: {new FileInfo(filePath).Length:N0} bytes");
        results.Add("");

        // Combine both sources
        var headerCount = CountInformation(headerInfo);
        var tailCount = CountInformation(tailInfo);

        if (headerCount > 0 || tailCount > 0)
        {
            if (headerCount >= tailCount)
            {
                results.Add("=== Header Information ===");
                results.Add(headerInfo);
                
                if (tailCount > 0)
                {
                    results.Add("");
                    results.Add("=== Tail Information (Additional) ===");
                    results.Add(tailInfo);
                }
            }
            else
            {
                results.Add("=== Tail Information ===");
                results.Add(tailInfo);
                
                if (headerCount > 0)
                {
                    results.Add("");
                    results.Add("=== Header Information (Additional) ===");
                    results.Add(headerInfo);
                }
            }
        }
        else
        {
            // Reached when both blocks score 0, which includes both reads failing, so their
            // failure messages are not shown.
            results.Add("No Revit metadata found in header or tail sections.");
            results.Add("This might be a corrupted file or not a valid Revit file.");
        }

        return string.Join("\n", results);
    }
}
