using System;
using System.IO;
using ConfigManager;
using ConfigManager.XmlWrapper;
using GlobalStuff;
using Xunit;

namespace Security.Tests
{
  /// <summary>The service's settings store (ConfigManager.ConfigAPI on av.config).</summary>
  public class ConfigStoreTests
  {
    [Fact]
    public void AddValue_IsReadBackFromTheFile_MissingKeyGivesDefault()
    {
      // A key unique to this run, so a leftover from an aborted run cannot make the read-back
      // pass.
      string key = "TestKey" + Guid.NewGuid().ToString("N");
      try
      {
        ConfigAPI.AddValue(key, "42");
        // Stored as the element MyLoggers.Init parses: <Key value="..." />
        Assert.Contains("<" + key + " value=\"42\" />", File.ReadAllText(Variables.AvConfigFile));
        Assert.Equal("42", ConfigAPI.GetValue(key, "0"));
        // Defaults pair with keys by position; the third key has no default and gets "".
        Assert.Equal(new[] { "42", "dflt", "" },
          ConfigAPI.GetValues(new[] { key, key + "Missing", key + "Missing2" }, new[] { "0", "dflt" }));
      }
      finally
      {
        // Runs even when an assert fails, so the unique key never stays in av.config.
        using (Xmlconfig config = new Xmlconfig(Variables.AvConfigFile, false))
        {
          config.Settings[key].Remove();
        }
      }
    }
  }
}
