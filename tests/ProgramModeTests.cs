using System;
using System.IO;
using System.Reflection;
using Xunit;

public class ProgramModeTests
{
    private static int Run(params string[] args)
    {
        return (int)typeof(InkMainForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
    }

    [Fact]
    public void PreflightListsMissingRuntimeFiles()
    {
        Assert.Equal(2, Run("--preflight"));
        Assert.True(new FileInfo(Path.Combine(Paths.Logs, "preflight.txt")).Length > 0);
    }

    [Fact]
    public void UnknownArgumentExitsWithTwo()
    {
        Assert.Equal(2, Run("--unknown"));
    }

    [Fact]
    public void OnlineRefreshWithoutProfileIsUnconfigured()
    {
        StringWriter output = new StringWriter();
        TextWriter previous = Console.Out;
        Console.SetOut(output);
        try { Assert.Equal(0, Run("--online-refresh", "0123456789abcdef0123456789abcdef")); }
        finally { Console.SetOut(previous); }
        Assert.Equal("{\"status\":\"unconfigured\"}", output.ToString().Trim());
    }

    [Fact]
    public void PreviewWritesThePng()
    {
        string file = Path.Combine(TestFolder.Create(), "preview.png");
        Assert.Equal(0, Run("--preview", file));
        using (System.Drawing.Image image = System.Drawing.Image.FromFile(file)) Assert.True(image.Width > 1000);
    }
}
