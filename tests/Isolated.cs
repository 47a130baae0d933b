using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

// The plug-in's statics and Harmony's patches last for the whole process, as they do in the game, so
// each test runs in a process of its own that loads the plug-in afresh.
public static class Isolated
{
    // What the test's process wrote to the console, the plug-in's log lines among it.
    internal static StringWriter Console;

    // In the test runner: runs the calling test again in a new process and fails with what it printed
    // when it fails there. In that process it returns false, and the test goes on.
    public static bool Elsewhere(object test, [CallerMemberName] string name = null)
    {
        if (Console != null) return false;
        ProcessStartInfo start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            ArgumentList = { typeof(Isolated).Assembly.Location, test.GetType().FullName, name },
        };
        using Process child = Process.Start(start);
        string output = child.StandardOutput.ReadToEnd();
        child.WaitForExit();
        Assert.True(child.ExitCode == 0, output);
        return true;
    }

    public static int Main(string[] args)
    {
        TextWriter console = System.Console.Out;
        System.Console.SetOut(Console = new StringWriter());
        try
        {
            Type test = typeof(Isolated).Assembly.GetType(args[0]);
            test.GetMethod(args[1]).Invoke(Activator.CreateInstance(test), null);
            return 0;
        }
        catch (TargetInvocationException e)
        {
            console.WriteLine($"{Console}{e.InnerException}");
            return 1;
        }
    }
}
