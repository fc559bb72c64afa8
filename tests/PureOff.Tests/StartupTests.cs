using Xunit;

public class StartupTests
{
    [Fact]
    public void RunValueQuotesTheProgramPath()
    {
        // The path contains spaces, so it must be quoted for --startup to stay a separate
        // argument.
        Assert.Equal("\"C:\\Program Files\\PureOff\\PureOff.exe\" --startup", AutoStartManager.BuildRunCommand(@"C:\Program Files\PureOff\PureOff.exe"));
    }
}

public class ShortcutArgumentTests
{
    [Fact]
    public void DesktopShortcutArgumentsParseBackIntoTheSameTask()
    {
        var draft = new ScheduleEntry { Task = PowerAction.Custom, Condition = Level.Low, Hours = 1, Minutes = 2, Seconds = 3, TaskParam = @"C:\게임\런처.exe", TaskArgs = "--모드 \"빠른 시작\"" };
        // Splitting on spaces only round-trips if the built arguments hold no raw spaces, though
        // TaskArgs has some.
        string[] args = AutoStartManager.BuildShortcutArguments(draft).Split(' ');

        // ParseArguments is private and reached by reflection, so renaming it or changing its
        // parameters breaks this test only at run time.
        System.Reflection.MethodInfo parse = typeof(Launcher).GetMethod("ParseArguments", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        // The args array plus seven out slots; the call fills the slots, and parameters[1] is read
        // back afterwards.
        object[] parameters = new object[] { args, null, null, null, null, null, null, null };
        var parsed = (ScheduleEntry)parse.Invoke(null, parameters);

        Assert.Equal(PowerAction.Custom, parsed.Task);
        Assert.Equal(Level.Low, parsed.Condition);
        Assert.Equal(Phase.Initial, parsed.Repeat);
        Assert.Equal(new[] { 1, 2, 3 }, new[] { parsed.Hours, parsed.Minutes, parsed.Seconds });
        Assert.Equal(draft.TaskParam, parsed.TaskParam);
        Assert.Equal(draft.TaskArgs, parsed.TaskArgs);
        Assert.False((bool)parameters[1]);
    }
}
