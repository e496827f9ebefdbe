/*
 * Tests RvtMetadataReader and the TestDebugMode harness against synthetic files that hold UTF-16LE
 * metadata text between blocks of random bytes. Each test builds a file with MakeFile in a
 * per-instance temp folder. It then checks the basic summary, the detailed report or the captured
 * console output. The cases cover missing files, files that are too small, files with no fields,
 * fields near the end, files over 2 GB and a build value with text glued onto it.
 */
using System;
using System.IO;
using System.Text;
using RevitFileInfo;
using Xunit;

public class RvtMetadataReaderTests : IDisposable
{
    /// <summary>
    /// CRLF-terminated header fields. The basic summary uses only Format and Build; the detailed
    /// report also lists Worksharing and Author.
    /// </summary>
    private const string Fields =
        "Worksharing: Not enabled\r\nUsername: \r\nCentral Model Path: \r\nFormat: 2024\r\n" +
        "Build: 20230308_1635(x64)\r\nLast Save Path: C:\\Projects\\Tower.rvt\r\nAuthor: Autodesk Revit\r\n";

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own random folder, which
    /// Dispose removes recursively.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public RvtMetadataReaderTests()
    {
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    // Random bytes with the text written in UTF-16LE after the first `before` bytes.
    private string MakeFile(string text, int before = 4000, int after = 4000)
    {
        // The fixed seed makes the padding bytes the same on every run, so a failure can be
        // reproduced.
        var random = new Random(7);
        var head = new byte[before];
        var tail = new byte[after];
        random.NextBytes(head);
        random.NextBytes(tail);
        var path = Path.Combine(folder, "Tower.rvt");
        using (var stream = File.Create(path))
        {
            // Encoding.Unicode is UTF-16LE, so the reader must find the field names as two-byte
            // characters.
            var body = Encoding.Unicode.GetBytes(text);
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            stream.Write(tail, 0, tail.Length);
        }
        return path;
    }

    /// <summary>
    /// Swaps Console.Out for a StringWriter to capture what the harness prints. The finally block
    /// restores the real writer even if the harness throws.
    /// </summary>
    private static string RunHarness(string path)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            TestDebugMode.TestBothModes(path);
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    [Fact]
    public void SummaryShowsFilenameVersionAndBuild()
    {
        var path = MakeFile(Fields);

        // The summary joins its three lines with a bare newline, not CRLF.
        Assert.Equal("Filename: Tower.rvt\nRevit Version: 2024\nBuild: 20230308_1635(x64)",
            RvtMetadataReader.ExtractMetadata(path));
    }

    [Fact]
    public void DetailedReportShowsSizeAndHeaderFieldsEachOnItsOwnLine()
    {
        var path = MakeFile(Fields);

        var lines = RvtMetadataReader.ExtractMetadata(path, true).Split('\n');

        Assert.Equal("Filename: Tower.rvt", lines[0]);
        Assert.Equal($"File Size: {new FileInfo(path).Length:N0} bytes", lines[1]);
        // Index 2 is not checked; the header section begins at index 3.
        Assert.Equal("=== Header Information ===", lines[3]);
        Assert.Equal("Location: Header", lines[4]);
        Assert.Equal("Revit Version: 2024", lines[5]);
        Assert.Equal("Build: 20230308_1635(x64)", lines[6]);
        Assert.Equal("Worksharing: Not enabled", lines[7]);
        Assert.Contains("Author: Autodesk Revit", lines);
    }

    [Fact]
    public void HarnessPrintsBothReports()
    {
        var text = RunHarness(MakeFile(Fields));

        Assert.Contains("--- BASIC MODE (Normal) ---", text);
        Assert.Contains("Build: 20230308_1635(x64)", text);
        Assert.Contains("--- DETAILED MODE (Debug) ---", text);
        Assert.Contains("=== Header Information ===", text);
    }

    [Fact]
    public void MissingFileIsReported()
    {
        var path = Path.Combine(folder, "missing.rvt");

        Assert.Equal("File does not exist.", RvtMetadataReader.ExtractMetadata(path));
        Assert.Equal("File does not exist.", RvtMetadataReader.ExtractMetadata(path, true));
        // Trim drops the newline the harness prints after its message.
        Assert.Equal($"File not found: {path}", RunHarness(path).Trim());
    }

    [Fact]
    public void FileUnder1024BytesIsTooSmall()
    {
        // The file is 100 + 28 + 100 = 228 bytes, well under the 1024-byte minimum named in the
        // test.
        var path = MakeFile("Format: 2024\r\n", 100, 100);

        Assert.Equal("File is too small to contain valid Revit header information.",
            RvtMetadataReader.ExtractMetadata(path));
        Assert.Equal("File is too small to contain valid Revit header information.",
            RvtMetadataReader.ExtractMetadata(path, true));
    }

    [Fact]
    public void FileWithNoFieldsGivesNotFound()
    {
        var path = MakeFile("nothing to see\r\n");

        Assert.Equal("Filename: Tower.rvt\nRevit Version: Not found\nBuild: Not found",
            RvtMetadataReader.ExtractMetadata(path));
        Assert.Contains("No Revit metadata found in header or tail sections.",
            RvtMetadataReader.ExtractMetadata(path, true));
    }

    [Fact]
    public void FieldsOnlyInTheLastBytesAreReportedFromTheTail()
    {
        // With 1,100,000 random bytes before the fields and 1,000 after, the header scan should
        // miss them. The detailed report must then show only a Tail section.
        var path = MakeFile(Fields, 1100000, 1000);

        Assert.Equal("Filename: Tower.rvt\nRevit Version: 2024\nBuild: 20230308_1635(x64)",
            RvtMetadataReader.ExtractMetadata(path));
        var detailed = RvtMetadataReader.ExtractMetadata(path, true);
        Assert.Contains("=== Tail Information ===\nLocation: Tail\nRevit Version: 2024", detailed);
        Assert.DoesNotContain("Header Information", detailed);
    }

    [Fact]
    public void FieldsInTheHeaderOfAFileOver2GBAreFound()
    {
        var path = MakeFile(Fields);
        using (var stream = File.OpenWrite(path))
        {
            // This grows the file to 2,147,488,647 bytes, past int range, while the fields stay at
            // offset 4000.
            stream.SetLength(int.MaxValue + 5000L);
        }

        Assert.Equal("Filename: Tower.rvt\nRevit Version: 2024\nBuild: 20230308_1635(x64)",
            RvtMetadataReader.ExtractMetadata(path));
    }

    [Fact]
    public void BuildIsCutBeforeAGluedLast()
    {
        // No line break separates the build value from "LastSavePath", so the reader must cut the
        // value where "Last" begins.
        var path = MakeFile("Format: 2025\r\nBuild: 20240307_1515(x64)LastSavePath\r\n");

        Assert.EndsWith("\nBuild: 20240307_1515(x64)", RvtMetadataReader.ExtractMetadata(path));
    }
}
