/*
 * Handles toggle requests for SAVAPI. ToogleSavapi initializes or shuts down SAVAPI through
 * ToogleBridge and replies on the caller's TCP session. ToogleOnAccess switches on-access scanning
 * and returns the resulting state directly. Both log the SAVAPI and on-access initialization flags
 * before and after the change.
 */
using Avira.SavapiNET;
using MyLogManager;
using ServiceManagers.ServiceRoutine.Toogle;
using static ServiceManagers.TCP.StaticSocket;
using System;
using Util = GlobalStuff.Util;
using GlobalStuff.ComBasic;
using static GlobalStuff.Enums;
using ServiceManagers.AviraBridge;

namespace ServiceManagers.API
{
  public class SavapiApi
  {
    public static void ToogleSavapi(TcpSessionContext ctx, bool savapiEnabled)
    {
      try
      {
        MyLoggers.AvLog2("SAVAPI TOOGLE | Called with init='" + savapiEnabled + "'");
        MyLoggers.AvLog2("SAVAPI TOOGLE | START | Savapi='" + Savapi.IsInitialized.ToString() + "', Savapi.OnAccess='" + Savapi.IsOnAccessInitialized.ToString() + "'");
        SavapiState state = savapiEnabled
                        ? ToogleBridge.Service_InitSavapi()
                        : ToogleBridge.Service_DeInitSavapi();

        // The resulting state goes back on the same session as an encrypted SavapiApiAnswer Dto.
        // If anything throws, the error is logged and no answer is sent.
        TCP.StaticSocket.SrvTcpWriteMsg(OffuscationManager.DtoEncrypt(new Dto(SvCmd.SavapiApiAnswer, state)), ctx);
        MyLoggers.AvLog2("SAVAPI TOOGLE | EXIT | Savapi='" + Savapi.IsInitialized.ToString() + "', Savapi.OnAccess='" + Savapi.IsOnAccessInitialized.ToString() + "'");
      }
      catch (Exception ex)
      {
        MyLoggers.AvLog2Error("ToogleSavapi(" + ctx?.socket.GetHashCode() + ", " + savapiEnabled + ")", ex);
      }
    }

    public static SavapiState ToogleOnAccess(bool onAccessEnabled)
    {
      // Requesting the current state returns ToogleSkippedSameState at once, without logging or
      // calling ToogleBridge.
      if (onAccessEnabled == BridgeOnAccess.OnAccessEnabled)
      {
        return SavapiState.ToogleSkippedSameState;
      }
      try
      {
        MyLoggers.AvLog2("ONACCESS TOOGLE " + onAccessEnabled);
        MyLoggers.AvLog2("ONACCESS TOOGLE | START | Savapi='" + Savapi.IsInitialized.ToString() + "', Savapi.OnAccess='" + Savapi.IsOnAccessInitialized.ToString() + "'");
        SavapiState state =
                        ToogleBridge.Service_ToggleOnAccess(onAccessEnabled);
        MyLoggers.AvLog2("ONACCESS TOOGLE | EXIT | Savapi='" + Savapi.IsInitialized.ToString() + "', Savapi.OnAccess='" + Savapi.IsOnAccessInitialized.ToString() + "'");
        return state;
      }
      catch (Exception ex)
      {
        MyLoggers.AvLog2Error("ToogleOnAccess(" + onAccessEnabled + ")", ex);
        // Exceptions are logged and mapped to SAVAPI_ERROR, so the caller always receives a state.
        return SavapiState.SAVAPI_ERROR;
      }
    }
  }
}
