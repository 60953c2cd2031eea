/*
 * Runs the archive self-test with a temporary report file, then checks that the report contains
 * PASS and no FAIL.
 */
namespace DraleNo.Tests;

public class ModeTests {
    static string Report(Func<string, Task> run) {
        string output = Path.GetTempFileName();
        try {
            // Blocks on the task so the synchronous test reads the finished report; the finally
            // still deletes the file if the run throws.
            run(output).GetAwaiter().GetResult();
            return File.ReadAllText(output);
        } finally {
            File.Delete(output);
        }
    }

    [Fact]
    public void ArchiveSelfTestPasses() {
        string report = Report(ArchiveSelfTest.Run);
        Assert.Contains("PASS", report);
        Assert.DoesNotContain("FAIL", report);
    }
}
