/*
 * Tests that run HeadlessRunner.Run end to end against real files in a temporary folder and check
 * the returned exit code and the output file. xUnit builds a new instance for each test, so each
 * test gets its own folder, and Dispose deletes that folder with everything in it. Each test
 * writes input.sql, calls Run with a style name, the input path and the output path, then reads
 * back the output file's text or bytes. The cases cover plain formatting, keeping a byte order
 * mark and CRLF, an unknown style, input and output being the same file, a missing input and blank
 * input.
 */
using System.Text;
using DaldaTia.Utilities.TSqlFormatter;

namespace TSqlFormatter.Tests;

public sealed class HeadlessRunnerTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("tsqlformatter-").FullName;

    private string Input => Path.Combine(_folder, "input.sql");

    private string Output => Path.Combine(_folder, "output.sql");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Run_FormatsTheInputOverTheOutputKeepingItsLineEndings()
    {
        File.WriteAllText(Input, "select a, b\nfrom dbo.t1\n");
        // A stale output exists first, so the later assertion shows that Run replaces the file's
        // contents.
        File.WriteAllText(Output, "an earlier result");

        // The lowercase "classic" still selects the Classic style, so the style lookup ignores
        // case.
        Assert.Equal(HeadlessRunner.ExitCode.Success, HeadlessRunner.Run("classic", Input, Output));
        // Keywords are uppercased, b is padded under a, a semicolon is added and the trailing
        // newline is dropped, while LF endings stay.
        Assert.Equal("SELECT a,\n       b\nFROM   dbo.t1;", File.ReadAllText(Output));
        // Only the two files remain, so Run leaves no extra file in the folder.
        Assert.Equal([Input, Output], Directory.GetFiles(_folder).Order());
    }

    [Fact]
    public void Run_KeepsTheByteOrderMarkAndCrLfOfTheInput()
    {
        File.WriteAllText(Input, "select a\r\nfrom t", new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

        Assert.Equal(HeadlessRunner.ExitCode.Success, HeadlessRunner.Run("Classic Minimalist", Input, Output));
        // The output starts with the bytes EF BB BF and keeps CRLF, while this style leaves the
        // keywords lowercase and only pads and terminates.
        Assert.Equal([0xEF, 0xBB, 0xBF, .. "select a\r\nfrom   t;"u8.ToArray()], File.ReadAllBytes(Output));
    }

    [Fact]
    public void Run_WithAnUnknownStyle_WritesTheAvailableStylesAboveTheOriginalSql()
    {
        File.WriteAllText(Input, "select 1\n");

        Assert.Equal(HeadlessRunner.ExitCode.StyleNotFound, HeadlessRunner.Run("Fancy", Input, Output));
        // The report sits in a block comment ahead of the untouched SQL, and the input's trailing
        // newline is gone.
        Assert.Equal(
            "/*\n\tERROR: Style not found\n\n\tRequested: Fancy\n" +
            "\tAvailable: Classic, Classic Minimalist, Comfortable, Comfortable Minimalist, Microsoft SQL Server Parser\n\n" +
            "\tOriginal SQL is shown below.\n*/\n\nselect 1",
            File.ReadAllText(Output));
    }

    [Fact]
    public void Run_WithTheSamePathForInputAndOutput_IsAnInputErrorAndLeavesTheFile()
    {
        File.WriteAllText(Input, "select 1");

        // The "." segment makes the path differ as text while naming the same file, so Run has to
        // compare resolved paths.
        Assert.Equal(HeadlessRunner.ExitCode.InputError, HeadlessRunner.Run("Classic", Input, Path.Combine(_folder, ".", "input.sql")));
        Assert.Equal("select 1", File.ReadAllText(Input));
    }

    [Fact]
    public void Run_WithAMissingInput_IsAnInputErrorReportedInTheOutput()
    {
        Assert.Equal(HeadlessRunner.ExitCode.InputError, HeadlessRunner.Run("Classic", Input, Output));
        // The line endings are normalised before the prefix check.
        Assert.StartsWith("/*\n\tERROR: Input could not be read\n\n\tCould not find file", File.ReadAllText(Output).ReplaceLineEndings("\n"));
    }

    [Fact]
    public void Run_WithAnEmptyInput_WritesAnEmptyOutput()
    {
        // Input holding only whitespace counts as empty and produces an empty file.
        File.WriteAllText(Input, "  \n");

        Assert.Equal(HeadlessRunner.ExitCode.Success, HeadlessRunner.Run("Classic", Input, Output));
        Assert.Equal(string.Empty, File.ReadAllText(Output));
    }
}
