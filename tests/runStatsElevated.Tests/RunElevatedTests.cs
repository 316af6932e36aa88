/*
 * RunElevated returns the started program's exit code, 3 here, or -1 when no program starts.
 */
using Xunit;

public class RunElevatedTests
{
    [Fact]
    public void GivesTheExitCodeOfTheProgramItStartedAndMinusOneForNoProgram()
    {
        Assert.Equal(3, runStatsElevated.runStatsElevated.RunElevated("sh", "-c \"exit 3\""));
        Assert.Equal(-1, runStatsElevated.runStatsElevated.RunElevated("no-such-program", ""));
    }
}
