/*
 * Tests how StartupReader picks the program out of a startup command line and turns flag bytes
 * into a StartupState.
 */
using CacheChecker.Core.Models;
using CacheChecker.Core.Services;

namespace CacheChecker.Core.Tests;

public class StartupReaderTests
{
    /// <summary>
    /// A quoted path ends at its closing quote. An unquoted one with spaces runs to the first token
    /// ending in .exe or .cmd, ignoring case, so a later program in the arguments is not taken.
    /// Environment variables are expanded.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Program Files\\App\\app.exe\" --min", "C:\\Program Files\\App\\app.exe")]
    [InlineData("C:\\Program Files\\App\\app.exe --min", "C:\\Program Files\\App\\app.exe")]
    [InlineData("C:\\Apps\\APP.EXE", "C:\\Apps\\APP.EXE")]
    [InlineData("C:\\Apps\\app.exe --with C:\\Other\\tool.exe", "C:\\Apps\\app.exe")]
    [InlineData("C:\\Tools\\run.cmd /quiet", "C:\\Tools\\run.cmd")]
    [InlineData("%CC_STARTUP_TEST%\\app.exe -x", "C:\\My Apps\\app.exe")]
    public void ProgramOfTakesTheProgramFromTheCommandLine(string command, string expected)
    {
        // The variable is set for the whole process and cleared in finally, so no case leaves it
        // behind.
        Environment.SetEnvironmentVariable("CC_STARTUP_TEST", "C:\\My Apps");
        try
        {
            Assert.Equal(expected, StartupReader.ProgramOf(command));
        }
        finally
        {
            Environment.SetEnvironmentVariable("CC_STARTUP_TEST", null);
        }
    }

    /// <summary>
    /// A missing value counts as On and an empty one as Unknown.
    /// </summary>
    [Theory]
    [InlineData(null, StartupState.On)]
    [InlineData(new byte[] { 2, 0, 0, 0 }, StartupState.On)]
    [InlineData(new byte[] { 6 }, StartupState.On)]
    [InlineData(new byte[] { 3, 0, 0, 0, 1, 2 }, StartupState.Off)]
    [InlineData(new byte[] { 7 }, StartupState.Off)]
    [InlineData(new byte[0], StartupState.Unknown)]
    public void StateOfReadsTheFlagBytes(byte[]? flag, StartupState expected) =>
        Assert.Equal(expected, StartupReader.StateOf(flag));
}
