/*
 * Lists every .ps1 in the scripts folder and parses each with the PowerShell language parser
 * through the pwsh tool. It compares one output line per script (name, parse-error count and
 * parameter names in declared order) with what the programs pass. An added, renamed or
 * re-parametered script fails the test until the table is changed to match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// The scripts are written for Windows PowerShell 5.1; here PowerShell (the .NET tool tests/run installs) only parses them.
public class PowerShellScriptTests
{
    [Fact]
    public void EveryScriptTheProgramsStartIsBuiltParsesAndTakesItsCallersParameters()
    {
        // Keys are script file names, and values are the comma-joined parameter names each script
        // must declare, in order.
        var callers = new Dictionary<string, string>
        {
            { "assistant_allow_lan.ps1", "Automatic" },
            { "assistant_allow_usb_network.ps1", "AdapterId,LocalAddress,PhoneAddress" },
            { "find_connection_conflicts.ps1", "Verify" },
            { "remove_ink_lan.ps1", "InstallRoot" },
            { "setup_game.ps1", "PickGame,SteamLibrary,GameExe,Xbox,PackageFullName,ExpectedStoreExe" },
            { "stop_conflicting_stream.ps1", "ProcessId,StartTicks,ExpectedPath,CaptureConflict" },
            { "uninstall_camera.ps1", "Inspect,Report,CleanupNetwork,Plan,PlanHash" },
        };
        // Each output line is "<name> <error count> <parameters>". Sort-Object Name and the
        // ordinal OrderBy below must put these names in the same order.
        string command = "foreach ($f in Get-ChildItem -LiteralPath '" + Path.Combine(Paths.Root, "scripts") + "' -Filter *.ps1 | Sort-Object Name) { $t = $null; $e = $null; "
            + "$a = [System.Management.Automation.Language.Parser]::ParseFile($f.FullName, [ref]$t, [ref]$e); "
            + "$f.Name + ' ' + $e.Count + ' ' + ($a.ParamBlock.Parameters.Name.VariablePath.UserPath -join ',') }";
        // The command goes as Base64 of its UTF-16LE bytes through -EncodedCommand, so its quotes
        // and $ signs need no escaping on the command line.
        var start = new ProcessStartInfo(Path.Combine(Paths.Root, "..", "tools", "pwsh"), "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(command)))
        { UseShellExecute = false, RedirectStandardOutput = true };
        string output;
        using (Process pwsh = Process.Start(start)) { output = pwsh.StandardOutput.ReadToEnd(); pwsh.WaitForExit(); }
        // Every script must report 0 parse errors; blank lines from either line ending are dropped
        // before comparing.
        Assert.Equal(callers.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + " 0 " + x.Value), output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
    }
}
