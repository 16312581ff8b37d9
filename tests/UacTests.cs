using System.IO;
using GlobalStuff;
using Xunit;

namespace Security.Tests
{
  /// <summary>The elevation probe LandeFenUAC.exe, as Util.GetUACPermission starts it beside the running exe.</summary>
  public class UacTests
  {
    [Fact]
    public void GetUACPermission_TrueWhenTheProbeRuns_FalseWhenItIsMissing()
    {
      string probe = Variables.CProgramFiles + "LandeFenUAC.exe";
      Assert.True(File.Exists(probe));
      // under Mono the runas verb has no prompt: the probe runs and exits 0
      Assert.True(Util.GetUACPermission());

      File.Move(probe, probe + ".away");
      try
      {
        Assert.False(Util.GetUACPermission());
      }
      finally
      {
        File.Move(probe + ".away", probe);
      }
    }
  }
}
