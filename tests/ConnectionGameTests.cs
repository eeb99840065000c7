using Microsoft.Win32;
using Xunit;

public class ConnectionGameTests
{
    [Fact]
    public void Fh6NotFoundGivesTheGameNotFoundProblem()
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
        {
            object previous = key.GetValue("SteamPath");
            key.SetValue("SteamPath", TestFolder.Create());
            try
            {
                InkConnectionGame.ForgetSelection();
                InkGameCheckException error = Assert.Throws<InkGameCheckException>(() => InkConnectionGame.Prepare(delegate { }, false));
                Assert.Equal("GAME_NOT_FOUND", error.Code);
                Assert.Equal("还没找到这台电脑上的 FH6", InkConnectionProblem.From(error).Title);
            }
            finally { if (previous == null) key.DeleteValue("SteamPath"); else key.SetValue("SteamPath", previous); }
        }
    }
}
