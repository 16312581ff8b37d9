/*
 * Carries a command of type Enums.SvCmd with an optional payload, and reads the payload's text
 * form as a two-character result code followed by data.
 */
using System;
using ICoreAntiVirusGw;

namespace GlobalStuff.ComBasic
{
  /// <summary>
  /// Data transfer object
  /// </summary>
  public class Dto
  {
    public Dto(Enums.SvCmd type)
    {
      Type = type;
      Data = null;
    }

    /// <summary>
    /// Enum payloads are stored as whatever Util.Enum2Hex returns, so DataStr later yields that
    /// text rather than the enum name.
    /// </summary>
    public Dto(Enums.SvCmd type, Enum data)
    {
      Type = type;
      Data = Util.Enum2Hex(data);
    }

    public Dto(Enums.SvCmd type, object data)
    {
      Type = type;
      Data = data;
    }

    public Enums.SvCmd Type { get; }
    public object Data { get; }

    public ApiResult? ApiResult { 
      get
      {
        var ds = DataStr; 
        if( ds!=null && ds.Length>=2)
        {
          // Only codes 0 to 11 become an ApiResult: for DataStr "05xyz", if the prefix parses to
          // 5, ApiResult is 5 and ApiData is "xyz".
          int? resultCode = Util.HexStrToByteCk(ds, 0);
          if(resultCode != null && resultCode.Value < 12) return (ICoreAntiVirusGw.ApiResult)resultCode.Value;
        }
        return null;
      }
    }

    public string ApiData { 
      get 
      { 
        var ds = DataStr; return ds?.Length>2? ds.Substring(2) :null; 
      } 
    }

    public string DataStr => Data?.ToString() ?? string.Empty;

    public TypeCode DataType => Data == null ? TypeCode.Object : System.Type.GetTypeCode(Data.GetType());

    public override string ToString() => Data == null ? $"({Type})" : $"({Type}, {Data?.GetType()}: {DataStr})";
  }
}
