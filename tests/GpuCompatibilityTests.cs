/*
 * Checks that InkGpuCompatibility.Save and Read round-trip the flag for a root and that a fresh
 * root reads false. It also checks that a hand-written file under state with choice "auto" reads
 * false even though enabled is true.
 */
using System.IO;
using Xunit;

public class GpuCompatibilityTests
{
    [Fact]
    public void SettingIsSavedAndReadBack()
    {
        string root = TestFolder.Create();
        Assert.False(InkGpuCompatibility.Read(root));
        InkGpuCompatibility.Save(root, true);
        Assert.True(InkGpuCompatibility.Read(root));
        InkGpuCompatibility.Save(root, false);
        Assert.False(InkGpuCompatibility.Read(root));
        File.WriteAllText(Path.Combine(root, "state", "gpu-compatibility.json"), "{\"schema\":1,\"choice\":\"auto\",\"enabled\":true}");
        Assert.False(InkGpuCompatibility.Read(root));
    }
}
