/*
 * Tests game discovery and the checks made before game setup. Library writes a minimal library
 * folder: an app manifest with a build id, and an executable. SteamGame.Discover, FromLibrary and
 * RequireUnchanged then read that folder. The discovery test points the current user's SteamPath
 * registry value at temporary folders and restores it afterwards. The remaining tests cover
 * version gating, how StoreGame.Select chooses among installations, and the marshalled layout of a
 * nested native struct.
 */
using System;
using System.IO;
using INK.GameSetup;
using Microsoft.Win32;
using Xunit;

public class GameSetupTests
{
    /// <summary>
    /// Creates root\steamapps\appmanifest_4242.acf with the install folder name and the given
    /// build, plus an executable whose only content is "MZ". It returns root unchanged so calls can
    /// nest. Calling it again on the same root overwrites the manifest, which is how the tests
    /// change a game's build.
    /// </summary>
    internal static string Library(string root, string build)
    {
        Directory.CreateDirectory(Path.Combine(root, "steamapps", "common", "Forza Horizon 6"));
        File.WriteAllText(Path.Combine(root, "steamapps", "appmanifest_4242.acf"), "\"AppState\"\n{\n\t\"appid\"\t\t\"4242\"\n\t\"installdir\"\t\t\"Forza Horizon 6\"\n\t\"buildid\"\t\t\"" + build + "\"\n}\n");
        File.WriteAllText(Path.Combine(root, "steamapps", "common", "Forza Horizon 6", "forzahorizon6.exe"), "MZ");
        return root;
    }

    [Fact]
    public void SteamDiscoveryFindsFh6InTheRegisteredLibraries()
    {
        string steam = TestFolder.Create(), second = TestFolder.Create();
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        // The vdf lists the Steam folder itself as entry "0" and the second folder as "1". At
        // first only the second folder holds the game, so a single result shows that discovery
        // looks beyond the Steam folder.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam + "\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + second + "\"\n\t}\n}\n");
        Library(second, "1234");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
        {
            // The existing value is kept so the finally block can restore it, or delete it if
            // there was none.
            object previous = key.GetValue("SteamPath");
            key.SetValue("SteamPath", steam);
            try
            {
                SteamSearch search = SteamGame.Discover();
                SteamInstallation game = Assert.Single(search.Games);
                Assert.Equal(second, game.Library);
                Assert.Equal("1234", game.Build);
                Assert.Equal(Path.Combine(second, "steamapps", "common", "Forza Horizon 6", "forzahorizon6.exe"), game.Executable);
                Assert.Contains("1234", game.ToString());
                // Libraries returns the paths in the order the vdf lists them, the Steam folder
                // first.
                Assert.Equal(new[] { steam, second }, SteamGame.Libraries(steam));
                // The registry may write the Steam folder another way than its library list; each game is listed once.
                Library(steam, "99");
                // With a game now in both libraries and the registry path spelled with a trailing
                // "\.", the count must be exactly 2.
                key.SetValue("SteamPath", steam + Path.DirectorySeparatorChar + ".");
                Assert.Equal(2, SteamGame.Discover().Games.Length);
            }
            finally { if (previous == null) key.DeleteValue("SteamPath"); else key.SetValue("SteamPath", previous); }
        }
    }

    [Fact]
    public void MissingAndChangedGamesAreRefusedWithTheirCodes()
    {
        // A folder without libraryfolders.vdf makes Libraries throw some IOException type; a
        // library without the manifest gives GAME_NOT_FOUND.
        Assert.ThrowsAny<IOException>(() => SteamGame.Libraries(TestFolder.Create()));
        Assert.Contains("[GAME_NOT_FOUND]", Assert.Throws<IOException>(() => SteamGame.FromLibrary(TestFolder.Create())).Message);
        string library = Library(TestFolder.Create(), "1");
        SteamInstallation before = SteamGame.FromLibrary(library);
        // Rewriting the manifest in the same library with build 2 must give GAME_FILE_CHANGED. The
        // same build 1 in a different library must give GAME_SELECTION_CHANGED instead.
        Library(library, "2");
        Assert.Contains("[GAME_FILE_CHANGED]", Assert.Throws<IOException>(() => SteamGame.RequireUnchanged(before, SteamGame.FromLibrary(library))).Message);
        Assert.Contains("[GAME_SELECTION_CHANGED]", Assert.Throws<IOException>(() => SteamGame.RequireUnchanged(before, SteamGame.FromLibrary(Library(TestFolder.Create(), "1")))).Message);
    }

    [Fact]
    public void OnlyVerifiedVersionsPass()
    {
        SteamGame.ValidateInstallVersion("1.412.0.0");
        StoreGame.ValidateInstallVersion("1.412.0.0");
        Assert.Contains("[VERSION_UNSUPPORTED]", Assert.Throws<IOException>(() => SteamGame.ValidateInstallVersion("2.0.0.0")).Message);
        Assert.Contains("[VERSION_UNSUPPORTED]", Assert.Throws<IOException>(() => StoreGame.ValidateInstallVersion(null)).Message);
    }

    [Fact]
    public void StoreSelectionTakesTheOnlyOrTheNamedGame()
    {
        // Only FullName is set. With no name, Select returns a sole installation and refuses to
        // choose between two. A given name picks that installation. A name absent from the list
        // gives GAME_SELECTION_CHANGED, and an empty list gives GAME_NOT_FOUND.
        StoreInstallation a = new StoreInstallation { FullName = "Microsoft.ForteBaseGame_1.1.0.0_x64__8wekyb3d8bbwe" };
        StoreInstallation b = new StoreInstallation { FullName = "Microsoft.ForteBaseGame_1.2.0.0_x64__8wekyb3d8bbwe" };
        Assert.Same(a, StoreGame.Select(new[] { a }, null));
        Assert.Contains("[STORE_DISCOVERY]", Assert.Throws<IOException>(() => StoreGame.Select(new[] { a, b }, null)).Message);
        Assert.Same(b, StoreGame.Select(new[] { a, b }, b.FullName));
        Assert.Contains("[GAME_SELECTION_CHANGED]", Assert.Throws<IOException>(() => StoreGame.Select(new[] { a }, b.FullName)).Message);
        Assert.Contains("[GAME_NOT_FOUND]", Assert.Throws<IOException>(() => StoreGame.Select(new StoreInstallation[0], null)).Message);
    }

    [Fact]
    public void FileIdentityReadsTheWindowsFileInformationLayout()
    {
        // FileInformation is non-public, so reflection reaches it. Its marshalled size must be 52
        // bytes with Volume at offset 28, as in the Windows BY_HANDLE_FILE_INFORMATION structure.
        Type info = typeof(StoreGame).GetNestedType("FileInformation", System.Reflection.BindingFlags.NonPublic);
        Assert.Equal(52, System.Runtime.InteropServices.Marshal.SizeOf(info));
        Assert.Equal(28, (int)System.Runtime.InteropServices.Marshal.OffsetOf(info, "Volume"));
    }
}
