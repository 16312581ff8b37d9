using System;
using System.Linq;
using GlobalStuff;
using GlobalStuff.ComBasic;
using ICoreAntiVirusGw;
using Xunit;
using static GlobalStuff.Enums;

namespace Security.Tests
{
  /// <summary>What 007 does by itself: the protocol payloads, the TCP framing, the serializer, the localizer.</summary>
  public class GlobalStuffTests
  {
    [Fact]
    public void Dto_WithAndWithoutData_RoundTripsThroughDtoEncryptDecrypt()
    {
      // string payload: two hex digits of the command, then the text
      var wire = OffuscationManager.DtoEncrypt(new Dto(SvCmd.CustomScan, (object)@"C:\Users\Müller|x"));
      Assert.Equal("03" + @"C:\Users\Müller|x", wire);
      var back = OffuscationManager.DtoDecrypt(wire);
      Assert.Equal(SvCmd.CustomScan, back.Type);
      Assert.Equal(@"C:\Users\Müller|x", back.DataStr);

      // no payload: the command alone, decoded with Data null
      wire = OffuscationManager.DtoEncrypt(new Dto(SvCmd.QuickScan));
      Assert.Equal("01", wire);
      back = OffuscationManager.DtoDecrypt(wire);
      Assert.Equal(SvCmd.QuickScan, back.Type);
      Assert.Null(back.Data);
      // a data-less command drops whatever data it was given
      Assert.Equal("16", OffuscationManager.DtoEncrypt(new Dto(SvCmd.ExecuteUpdate, (object)"ignored")));

      // bool, int and ulong[] payloads arrive as text the readers convert back
      back = OffuscationManager.DtoDecrypt(OffuscationManager.DtoEncrypt(new Dto(SvCmd.SavapiOnAccessToogle, (object)true)));
      Assert.Equal("1", back.DataStr);
      Assert.True(Util.SafeConvertBool(back.Data));
      back = OffuscationManager.DtoDecrypt(OffuscationManager.DtoEncrypt(new Dto(SvCmd.ScanStage_ActionOnDetectionStarted, (object)12)));
      Assert.Equal(12, Convert.ToInt32(back.Data));
      var stats = new ulong[] { 10, 2, 1, 1, 0 };
      back = OffuscationManager.DtoDecrypt(OffuscationManager.DtoEncrypt(new Dto(SvCmd.ScanStatistics, (object)stats)));
      Assert.Equal(stats, Util.StringToUInt64Array(back.DataStr));

      // an enum payload (the handshake state) goes as hex and is read back as the same member
      back = OffuscationManager.DtoDecrypt(OffuscationManager.DtoEncrypt(new Dto(SvCmd.SavapiStatus, ServiceState.SavapiFree)));
      Assert.Equal(ServiceState.SavapiFree, Util.SafeConvertEnum(back.Data, ServiceState.Error));

      // a reply: the ApiResult prefix, then the data
      back = OffuscationManager.DtoDecrypt(OffuscationManager.DtoEncrypt(new Dto(SvCmd.GetConfigValue, (object)"08bad key")));
      Assert.Equal(ApiResult.WrongParameter, back.ApiResult);
      Assert.Equal("bad key", back.ApiData);
      Assert.Null(new Dto(SvCmd.GetConfigValue, (object)"0Cx").ApiResult);
    }

    [Fact]
    public void BuildTcpMsg_ShortPayloadHasOneLengthByte_LongPayloadZeroAndFourBytes()
    {
      var shortMsg = OffuscationManager.BuildTcpMsg(new byte[] { 7, 8, 9 });
      Assert.Equal(new byte[] { 3, 7, 8, 9 }, shortMsg);
      Assert.Equal(256, OffuscationManager.BuildTcpMsg(new byte[255]).Length);

      var payload = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
      var longMsg = OffuscationManager.BuildTcpMsg(payload);
      Assert.Equal(new byte[] { 0, 0x2C, 0x01, 0, 0 }, longMsg.Take(5).ToArray());
      Assert.Equal(payload, longMsg.Skip(5).ToArray());

      // the receiver decrypts with the counter already advanced by the read
      var key = Util.RandomByteArray(32);
      var cipher = OffuscationManager.EncryptTcpMsg(5, key, "0Bhello");
      Assert.NotEqual("0Bhello", System.Text.Encoding.UTF8.GetString(cipher));
      OffuscationManager.DecryptTcpMsg(6, key, cipher);
      Assert.Equal("0Bhello", System.Text.Encoding.UTF8.GetString(cipher));
    }

    [Fact]
    public void TxtSerializer_EachFieldKind_IsReadBackInOrder()
    {
      var dt = new DateTime(2024, 3, 5, 14, 7, 9);
      // a non-ASCII string: the prefix counts its UTF-8 bytes, the reader takes the chars they make
      var s = new TxtSerializer("Über");
      s.Add(true);
      s.Add(-42);
      s.Add(4000000000u);
      s.Add(SavapiActionInitiator.RemoteAdmin);
      s.Add(dt);
      s.Add((string)null);
      var str = s.ToString();
      Assert.StartsWith("005:Über1:1", str);

      var d = new TxtDeserializer(str, 2);
      Assert.Equal("Über", d.GetNextString());
      Assert.True(d.GetNextBool());
      Assert.Equal(-42, d.GetNextInt());
      Assert.Equal(4000000000u, d.GetNextUInt32());
      Assert.Equal(SavapiActionInitiator.RemoteAdmin, d.GetNextEnum<SavapiActionInitiator>());
      Assert.Equal(dt, d.GetNextDate());
      Assert.Equal("", d.GetNextString());
      Assert.ThrowsAny<Exception>(() => d.GetNextString());
      // a field that does not convert gives the default instead of throwing
      Assert.Equal(0, new TxtDeserializer("2:ab").GetNextInt());
      Assert.Equal(DateTime.MinValue, new TxtDeserializer("2:ab").GetNextDate());
    }

    [Fact]
    public void LocalizerRes_AnswersTheEnglishText()
    {
      Assert.Equal("Internal error", Localizer.Res("IDS__InternalError:Internal error"));
      // only the first colon splits
      Assert.Equal(":Starting an update", Localizer.Res("IDS_UP_AnUpdateIsAlreadyInProgress::Starting an update"));
      Assert.Equal("NoKeyHere", Localizer.Res("NoKeyHere"));
      Assert.Equal("", Localizer.Res(null));
      Assert.Equal("N/A", Localizer.StrOrNa(""));
      Assert.Equal("N/A", Localizer.DtStrOrNa("not a date"));
    }
  }
}
