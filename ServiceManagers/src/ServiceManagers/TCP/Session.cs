/*
 * Serves one client connection of the service over TCP. The constructor tunes the accepted socket
 * and wraps it in a TcpSessionContext. EstablishConnection then swaps random challenges, derives a
 * per-connection key from both challenges and the license key, checks that the client holds the
 * same key, pushes the current bridge state, and reads and answers a single command before
 * returning. Most replies are Dto objects passed through DtoEncrypt, whose text starts with an
 * Enum2Hex status code. The session context is handed to ScanApi and UpdateApi through static
 * fields, and MyDisconnectSafe clears the ScanApi link when it still points here.
 */
using GlobalStuff;
using GlobalStuff.ComBasic;
using static GlobalStuff.Enums;
using ICoreAntiVirusGw;
using ICoreAntiVirusGw.Entities;
using Newtonsoft.Json;
using Quarantine;
using ServiceManagers.API;
using ServiceManagers.AviraBridge;
using ServiceManagers.ServiceRoutine;
using static ServiceManagers.TCP.StaticSocket;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using DormeNix;
using DormeNix.Managers;

namespace ServiceManagers.TCP
{
	/// <summary>
	/// One instance per accepted socket. Every read, write, key and message counter goes through
	/// the single ctx object created in the constructor.
	/// </summary>
	public class Session
	{
		public event EventHandler<EventArgs> Disconnected;

		public const byte CarriageReturn = 13;
		public const byte LineFeed = 10;
        
		/// <summary>
		/// Used as the size of both the send buffer and the receive buffer in the constructor.
		/// </summary>
		private const int SocketBufferSize = 65536;

        /// <summary>
        /// Created once in the constructor and never replaced. ScanApi.ScanCtx and
        /// UpdateApi.UpdateCtx may hold this same object, and MyDisconnectSafe compares
        /// ScanApi.ScanCtx against it by reference.
        /// </summary>
        private readonly TcpSessionContext ctx = null;

        public Session(System.Net.Sockets.Socket localSocket)
        {
            // Send timeout in milliseconds: a write that cannot finish within 3 seconds fails with
            // an exception instead of blocking the session.
            localSocket.SendTimeout = 3000;
            localSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Tcp, System.Net.Sockets.SocketOptionName.Debug, true);
            // With DontLinger on, closing the socket returns at once instead of waiting for unsent
            // data to be delivered.
            localSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.DontLinger, true);
            localSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendBuffer, SocketBufferSize);
            localSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveBuffer, SocketBufferSize);

            // The context is built only after all options are set, so every later call works on
            // the configured socket.
            ctx = new TcpSessionContext(localSocket);
        }

        /// <summary>
        /// Returns one received message as a buffer plus the start index and length of its payload;
        /// false means the read failed. Callers check the index and length themselves.
        /// </summary>
        private bool TcpRead(out byte[] recvBytesBuffer, out int recvBytesStartingIdx, out int recvBytesCount)
        {
            return StaticSocket.SrvTcpRead(out recvBytesBuffer, out recvBytesStartingIdx, out recvBytesCount, ctx);
        }

        /// <summary>
        /// The result may be null; EstablishConnection treats null the same as an empty message and
        /// leaves without a reply.
        /// </summary>
        private string TcpReadMsg()
        {
            return SrvTcpReadMsg(ctx);
        }

        private void TcpWrite(byte[] data)
        {
            SrvTcpWrite(data, ctx);
        }

        /// <summary>
        /// Each Dto is passed through DtoEncrypt and the resulting text is written with
        /// SrvTcpWriteMsg on this session's context.
        /// </summary>
        private void TcpWriteMsg(Dto dto)
        {
            StaticSocket.SrvTcpWriteMsg(OffuscationManager.DtoEncrypt(dto), ctx);
        }

        /// <summary>
        /// Same steps as TcpWriteMsg. The command handlers use this name for status-coded replies
        /// and TcpWriteMsg for window-parameter and list payloads.
        /// </summary>
        private void TcpWriteApiResponse(Dto dto)
        {
            StaticSocket.SrvTcpWriteMsg(OffuscationManager.DtoEncrypt(dto), ctx);
        }

        /// <summary>
        /// The reply text is the Enum2Hex form of the status immediately followed by the extra
        /// text, with no separator between them. Null or empty extra text leaves only the status
        /// code.
        /// </summary>
        private string MkApiResponseStr(ApiResult enumVal, string additionalInfo = null)
        {
            var rc = Util.Enum2Hex(enumVal);
            if (!string.IsNullOrEmpty(additionalInfo))
            {
                rc += additionalInfo;
            }
            return rc;
        }

        /// <summary>
        /// Appends the Enum2Hex form of an internal return code after the status code, as
        /// RaResetStatistics does with SqlQuery_Execute_Error.
        /// </summary>
        private string MkApiResponseStr(ApiResult enumVal, GlobalStuff.Enums.SvInternalRetCode internalRetCode)
        {
            return MkApiResponseStr(enumVal, Util.Enum2Hex(internalRetCode));
        }

        /// <summary>
        /// Maps a bool onto Success or Error. It is used for quarantine restore and delete, where
        /// only the outcome is reported.
        /// </summary>
        private string BuildResponseStr(bool succeeded, string additionalInfo = null)
        {
            return MkApiResponseStr(succeeded ? ApiResult.Success : ApiResult.Error, additionalInfo);
        }

        /// <summary>
        /// Concatenates the Enum2Hex forms of the status and of a second enum, then any extra text.
        /// OnAccessSvc uses it to add an internal return code.
        /// </summary>
        private string BuildResponseStr<T2>(ApiResult enumVal1, T2 enumVal2, string additionalInfo = null) where T2 : Enum, IConvertible
        {
            var rc = Util.Enum2Hex(enumVal1) + Util.Enum2Hex(enumVal2);
            if (!string.IsNullOrEmpty(additionalInfo))
            {
                rc += additionalInfo;
            }
            return rc;
        }
        /// <summary>
        /// Three-code variant: the status, an internal code and a third enum. OnAccessSvc uses it
        /// to add the state returned by ToogleOnAccess.
        /// </summary>
        private string BuildResponseStr<T2, T3>(ApiResult enumVal1, T2 enumVal2, T3 enumVal3, string additionalInfo = null) where T2 : Enum where T3 : Enum, IConvertible
        {
            var rc = Util.Enum2Hex(enumVal1) + Util.Enum2Hex(enumVal2) + Util.Enum2Hex(enumVal3);
            if (!string.IsNullOrEmpty(additionalInfo))
            {
                rc += additionalInfo;
            }
            return rc;
        }

        /// <summary>
        /// Runs the whole connection on the calling thread: handshake, key check, one pushed status
        /// Dto, then one command read and answered. Each failed step returns early. The first two
        /// handshake failures go through MyDisconnectSafe. An exception while reading or decoding
        /// the command goes through HackSafe, and an exception while handling it goes through
        /// MyDisconnectSafe.
        /// </summary>
        internal void EstablishConnection()
        {
            var readOk = false;
                        
            // negocierea 
            readOk = TcpRead(out var clientRandomNumb, out var clientRandNumbStartingIdx, out var clientRandNumbLength);
            // The first read carries the client's random challenge. MyDisconnectSafe sends its
            // error text only if ScanApi.ScanCtx already holds this context; otherwise it just
            // shuts the socket down.
            if (!readOk)
            {
                MyDisconnectSafe(Localizer.Res("IDS__ConnectionProtocolError:Connection protocol error"));
                return;
            }

            // The challenge payload must start at index 1 of the buffer and be exactly
            // ConnChallengeByteSize bytes long. Anything else is logged as hex and the connection
            // is dropped.
            if (clientRandNumbStartingIdx != 1 || clientRandNumbLength != Variables.ConnChallengeByteSize)
            {
                MyLogManager.MyLoggers.AvLog2Error(
                    $"EstablishConnection() received wrong code ({clientRandNumbLength} bytes): " +
                    $"{Util.ByteArrayToHexStr(clientRandomNumb, clientRandNumbStartingIdx, clientRandNumbLength)}");

                MyDisconnectSafe(Localizer.Res("IDS__ConnectionFailed:Connection failed"));
                return;
            }
                        
            // The server answers with its own random challenge of the same size, framed by
            // BuildTcpMsg. It goes out before the key is computed.
            var serverRandomNumb = Util.RandomByteArray(Variables.ConnChallengeByteSize);
            var sndBytes = OffuscationManager.BuildTcpMsg(serverRandomNumb);
            TcpWrite(sndBytes);

            var licKeyForEnc = LicensingManager.LicenseKeyForEncryption();
            // The key combines the client challenge, read from its payload index, the server
            // challenge, read from index 0, and the license key for encryption. It is stored in
            // ctx, where the decryption below and later reads of this session find it.
            ctx.TcpEncryptionKey = OffuscationManager.ComputeEncryptionKey(clientRandomNumb, clientRandNumbStartingIdx, serverRandomNumb, 0, licKeyForEnc);
                                                
            // verificare criptare
            readOk = TcpRead(out var clientEncryptedTestBytes, out var clientEncryptRespStartingIdx, out var clientEncryptRespLength);
            // From here on, a failed read or a bad size is only logged and the method returns
            // without writing any reply.
            if (!readOk)
            {
                MyLogManager.MyLoggers.AvLog2Error("EstablishConnection() - Could not read client response");
                return;
            }

            // The client's proof must also start at index 1 and be exactly ConnPwdByteSize bytes
            // long.
            if (clientEncryptRespStartingIdx != 1 || clientEncryptRespLength != Variables.ConnPwdByteSize)
            {
                MyLogManager.MyLoggers.OnInternalError("EstablishConnection() - Invalid client response");
                return;
            }


            // DecryptTcpMsg receives the server message counter and the new key. The comparison
            // below reads the same buffer range afterwards.
            OffuscationManager.DecryptTcpMsg(ctx.ServerMsgCounter, ctx.TcpEncryptionKey, clientEncryptedTestBytes, clientEncryptRespStartingIdx, clientEncryptRespLength);

            // The check passes when the decrypted bytes equal the session key, which shows the
            // client derived the same key. Any difference sets mustExit.
            var mustExit = !Util.ByteArrayEqual(clientEncryptedTestBytes, clientEncryptRespStartingIdx, clientEncryptRespLength, ctx.TcpEncryptionKey, 0, -1);

            if (mustExit)
            {
                // This 5-byte array goes out through TcpWrite directly, without BuildTcpMsg or
                // DtoEncrypt, as the refusal signal.
                var exitSignal = new byte[5]; // exit signal
                TcpWrite(exitSignal);

                MyLogManager.MyLoggers.AvLog2Error("EstablishConnection() - Wrong client response");
                // The license key used for this attempt is passed to ReloadLicenseIfChanged. A
                // true result is only logged, and this connection still ends.
                if (LicensingManager.ReloadLicenseIfChanged(licKeyForEnc))
                {
                    MyLogManager.MyLoggers.AvLog2("License reloaded");
                }
                return;
            }

            #region we give a new chance

            // Once the key is confirmed, the current bridge state is pushed before any command is
            // read, so the client has to read this Dto first.
            var sendDto = new Dto(SvCmd.SavapiStatus, ServiceRoutineManager.Service_SavapiBridgeState());
            TcpWriteMsg(sendDto);

            #endregion

            #region read and process service commands
            Dto recvDto;
            try
            {
                string recvMessage;
                recvMessage = TcpReadMsg()?.Replace("\0", ""); // free bytes from client seem to appear as null bytes on the stream, remove them
                // A null message, or one left empty after the nulls are removed, ends the session
                // without a reply.
                if (string.IsNullOrEmpty(recvMessage))
                {
                    MyLogManager.MyLoggers.AvLog2Error("EstablishConnection().SrvTcpReadMsg() failed -> exiting");
                    return;
                }
                // DtoDecrypt turns the text back into a Dto. Any exception from reading or
                // decoding goes to HackSafe, which logs stage 3 and shuts the socket down.
                recvDto = OffuscationManager.DtoDecrypt(recvMessage);
            }
            catch (Exception ex)
            {
                this.HackSafe(3, ex);
                return;
            }

            try
            {
                // Exactly one command is handled per connection: there is no loop, so the method
                // ends after this switch. A null Dto gives a null Type, matches no case and falls
                // to default.
                switch (recvDto?.Type)
                {
                case SvCmd.SavapiStatus:

                    // Repeats the bridge state that was already pushed after the handshake.
                    var savapiBridgeState = ServiceRoutineManager.Service_SavapiBridgeState();
                    TcpWriteApiResponse(new Dto(SvCmd.SavapiStatus, savapiBridgeState));
                    break;


                case SvCmd.SavapiApiToogle:

                    // The session context is passed to ToogleSavapi, and nothing is written from
                    // here. Data is read as a bool through SafeConvertBool.
                    SavapiApi.ToogleSavapi(ctx, Util.SafeConvertBool(recvDto.Data));
                    break;

                case SvCmd.SavapiOnAccessToogle:

                    // Unlike SavapiApiToogle, the resulting state is returned to the client, under
                    // the SavapiApiAnswer type.
                    var state = SavapiApi.ToogleOnAccess(Util.SafeConvertBool(recvDto.Data));
                    TcpWriteApiResponse(new Dto(SvCmd.SavapiApiAnswer, state));
                    break;

                case SvCmd.DoNotExpectMore:
                    MyLogManager.MyLoggers.AvLog2Warn("Socket will close itself from SERVICE because we CAN NOT proceed ");
                    // The socket is shut down in both directions and the method returns without
                    // writing a reply Dto.
                    ctx.socket.Shutdown(SocketShutdown.Both);
                    return;

                case SvCmd.FullScan:
                {
                    // Publishes this context as ScanApi.ScanCtx before the scan starts, so the
                    // scan is tied to this session's context.
                    CacheGlobalScanVariables();

                    // The action on detection comes from the ODActionOnDetection config value,
                    // with Quarantine as the default passed to SafeConvertEnum. Only a failed
                    // start is answered; on success nothing is written here.
                    if (ScanApi.FullScan_Async(SavapiActionInitiator.Gui, Util.SafeConvertEnum(ConfigApi.GetValue(ConfigKeys.ODActionOnDetection, string.Empty), ODActionOnDetection.Quarantine), out var errMsg) != ApiResult.Success)
                        TcpWriteApiResponse(new Dto(SvCmd.Error, errMsg)); // the start failure reaches the GUI
                    break;
                }

                case SvCmd.CustomScan:
                {
                    CacheGlobalScanVariables();

                    // Same steps as FullScan, with DataStr passed on to CustomScan_Async.
                    if (ScanApi.CustomScan_Async(SavapiActionInitiator.Gui, Util.SafeConvertEnum(ConfigApi.GetValue(ConfigKeys.ODActionOnDetection, string.Empty), ODActionOnDetection.Quarantine), recvDto.DataStr, out var errMsg) != ApiResult.Success)
                        TcpWriteApiResponse(new Dto(SvCmd.Error, errMsg));
                    break;
                }

                case SvCmd.QuickScan:
                {
                    CacheGlobalScanVariables();

                    if (ScanApi.QuickScan_Async(SavapiActionInitiator.Gui, Util.SafeConvertEnum(ConfigApi.GetValue(ConfigKeys.ODActionOnDetection, string.Empty), ODActionOnDetection.Quarantine), out var errMsg) != ApiResult.Success)
                        TcpWriteApiResponse(new Dto(SvCmd.Error, errMsg));
                    break;
                }
                                    

                case SvCmd.Rescan:
                {
                    CacheGlobalScanVariables();

                    // No reply is written for Rescan: neither its return value nor its message is
                    // used.
                    ScanApi.Rescan_Async(SavapiActionInitiator.Gui, Util.SafeConvertEnum(ConfigApi.GetValue(ConfigKeys.ODActionOnDetection, string.Empty), ODActionOnDetection.Quarantine), out _, recvDto.DataStr);
                    break;
                }

                case SvCmd.CancelReqest:
                    // Cancellation receives the session context and writes no reply from here.
                    ScanApi.CancelScan_Async(ctx);
                    break;
                                    

                case SvCmd.ExecuteUpdate:
                {
                    // UpdateCtx is a static field, so an ExecuteUpdate from a later session
                    // replaces the context set here.
                    UpdateApi.UpdateCtx = this.ctx;
                    UpdateApi.StartUpdateNow(SavapiActionInitiator.Gui);
                    // this res is sent externally,  in the callback in Savapi bridge;
                    break;
                }
                                        
                case SvCmd.SilentUpdate:
                {
                    MyLogManager.MyLoggers.AvLog2("[RA] (or GUI or [avremediation]) StartSilentUpdate");

                    // Unlike ExecuteUpdate, UpdateCtx is not touched, and the result of
                    // StartUpdateNow is answered at once with its Enum2Hex code.
                    var silentUpdateRet= UpdateApi.StartUpdateNow(SavapiActionInitiator.RemoteAdmin);

                    TcpWriteApiResponse(new Dto(SvCmd.SilentUpdate, MkApiResponseStr(silentUpdateRet)));
                    break;
                }

                case SvCmd.GetOverviewWindowParams:
                {
                    // get OverviewView settings
                    var items = ConfigApi.GetOverviewViewSettings();
                    // The settings are joined into one string with SafeStrJoin's default
                    // separator. GetConfigWindowParams below passes a category splitter instead.
                    var strItems = Util.SafeStrJoin(items);
                    TcpWriteMsg(new Dto(SvCmd.GetOverviewWindowParams, strItems));
                    break;
                }
                case SvCmd.GetUpdateWindowParams:
                {
                    // get Update History
                    var itemsAsJson = UpdateHistoryConnector.GetAllData();
                    // Update history goes out as JSON produced by Newtonsoft.Json rather than as a
                    // joined list.
                    TcpWriteMsg(new Dto(SvCmd.GetUpdateWindowParams, Newtonsoft.Json.JsonConvert.SerializeObject(itemsAsJson)));
                    break;
                }
                case SvCmd.GetAboutWindowParams:
                {
                    // get AboutView settings
                    var items = ConfigApi.GetAboutViewSettings();
                    var strItems = Util.SafeStrJoin(items);
                    TcpWriteMsg(new Dto(SvCmd.GetAboutWindowParams, strItems));
                    break;
                }
                case SvCmd.GetScanWindowParams:
                {
                    // get ScanView settings
                    var items = ConfigApi.GetScanViewSettings();
                    var strItems = Util.SafeStrJoin(items);
                    TcpWriteMsg(new Dto(SvCmd.GetScanWindowParams, strItems));
                    break;
                }
                case SvCmd.GetConfigWindowParams:
                {
                    // get ConfigView settings
                    var items = ConfigApi.GetConfigViewSettings();
                    var strItems = Util.SafeStrJoin(items, Constants.ConfigViewSettingsCategorySplitter);
                    TcpWriteMsg(new Dto(SvCmd.GetConfigWindowParams, strItems));
                    break;
                }
                case SvCmd.GetRealtimeViewSettings:
                {
                    // get RealtimeView settings
                    var items = ConfigApi.GetRealtimeViewSettings();
                    var strItems = Util.SafeStrJoin(items);
                    TcpWriteMsg(new Dto(SvCmd.GetRealtimeViewSettings, strItems));
                    break;
                }
                case SvCmd.GetTrayBaloonMessageToBeDisplayed:
                {
                    // get TrayBaloonMessageToBeDisplayed
                    TcpWriteMsg(new Dto(SvCmd.GetTrayBaloonMessageToBeDisplayed, BridgeOnAccess.PopMsgToBeDisplayedInTrayBaloon()));
                    break;
                }
                                        

                case SvCmd.GetQuarantinedFileList:
                {
                    #region GetQuarantinedFileList
                    // Get Quarantined objects (files or archived (such as zip) or unknown (binary big chunk))
                    MyLogManager.MyLoggers.AvLog2("[RA] (or GUI) GetQuarantinedFileList");
                    var listOfDetections = QuarantineApi.GetAllQuarantineData();

                    // The reply is positional: the item count, then for each item its Id, file
                    // name, the directory of FilePath, a triple count, that many name/info/type
                    // triples, Ts and the quarantine file name. The client reads the fields in
                    // this order.
                    var s = new TxtSerializer();
                    s.Add(listOfDetections.Count);
                    foreach (var item in listOfDetections)
                    {
                        s.Add(item.Id);
                        s.Add(item.FileName);
                        s.Add(Path.GetDirectoryName(item.FilePath));
                        
                        // Only as many triples are sent as the shortest of the three lists has, so
                        // they stay aligned. For example, 3 Info entries with 2 names and 2 types
                        // send 2 triples and drop the third Info entry.
                        var max = Math.Min(item.Info.Count, Math.Min(item.MalwareName.Count, item.MalwareType.Count));
                        s.Add(max);
                        for (var i = 0; i < max; i++)
                        {
                            s.Add(item.MalwareName[i]);
                            s.Add(item.Info[i]);
                            s.Add(item.MalwareType[i]);
                        }

                        s.Add(item.Ts);
                        s.Add(item.QuarantineFileName);
                    }
                    MyLogManager.MyLoggers.AvLog2($"svc GetQuarantinedFileList ==> {listOfDetections.Count} items");
                    TcpWriteMsg(new Dto(SvCmd.GetQuarantinedFileList, s.ToString()));
                    #endregion
                    break;
                }
                                        

                case SvCmd.RestoreQuarantinedFiles:
                {
                    try
                    {
                        // DataStr is split with SafeStrSplit and the parts go to RestoreFiles. Any
                        // exception is answered as InternalError with its message, instead of
                        // ending the session.
                        var files = Util.SafeStrSplit(recvDto.DataStr);
                        bool restoreResult = QuarantineApi.RestoreFiles(files);
                        TcpWriteApiResponse(new Dto(SvCmd.RestoreQuarantinedFiles, BuildResponseStr(restoreResult)));
                    }
                    catch (Exception e)
                    {
                        TcpWriteApiResponse(new Dto(SvCmd.RestoreQuarantinedFiles, MkApiResponseStr(ApiResult.InternalError, e.Message)));
                    }
                    break;
                }
                                        

                case SvCmd.RaRestoreQuarantinedItemsById:
                {
                    MyLogManager.MyLoggers.AvLog2("[RA] (or GUI) RestoreQuarantinedFilesById: " + (recvDto.Data as string).SafeTruncate());
                    try
                    {
                        // The ids arrive as text separated by FileSplitter and are turned into
                        // ints by StringToIntList, so the int-list overload of RestoreFiles is
                        // used.
                        bool restoreResult = QuarantineApi.RestoreFiles(Util.StringToIntList(recvDto.DataStr, Constants.FileSplitter));
                        TcpWriteApiResponse(new Dto(SvCmd.RaRestoreQuarantinedItemsById, BuildResponseStr(restoreResult)));
                    }
                    catch (Exception e)
                    {
                        TcpWriteApiResponse(new Dto(SvCmd.RaRestoreQuarantinedItemsById, MkApiResponseStr(ApiResult.InternalError, e.Message)));
                    }
                    break;
                }
                                        

                case SvCmd.DeleteQuarantinedFiles:
                {
                    try
                    {
                        string jsonIds = recvDto.DataStr;
                        // This command expects a JSON array of string ids. Malformed JSON throws
                        // and is answered as InternalError.
                        List<string> ids = JsonConvert.DeserializeObject<List<string>>(jsonIds);
                        bool result = QuarantineApi.DeleteFiles(ids);

                        TcpWriteApiResponse(new Dto(SvCmd.DeleteQuarantinedFiles, BuildResponseStr(result)));
                    }
                    catch (Exception e)
                    {
                        TcpWriteApiResponse(new Dto(SvCmd.DeleteQuarantinedFiles, MkApiResponseStr(ApiResult.InternalError, e.Message)));
                    }

                    break;
                }

                case SvCmd.RaDeleteQuarantinedItemsById2:
                {
                    MyLogManager.MyLoggers.AvLog2("[RA] (or GUI) DeleteQuarantinedFilesById: " + (recvDto.Data as string).SafeTruncate());
                    try
                    {
                        // Same as RaRestoreQuarantinedItemsById, but for deletion: the
                        // FileSplitter-separated ids become ints.
                        var deleteResult = QuarantineApi.DeleteFiles(Util.StringToIntList(recvDto.DataStr, Constants.FileSplitter));
                        TcpWriteApiResponse(new Dto(SvCmd.RaDeleteQuarantinedItemsById2, BuildResponseStr(deleteResult)));
                    }
                    catch (Exception e)
                    {
                        TcpWriteApiResponse(new Dto(SvCmd.RaDeleteQuarantinedItemsById2, MkApiResponseStr(ApiResult.InternalError, e.Message)));
                    }
                    break;
                }
                                        

                case SvCmd.DeleteItemsFromOS:
                {
                    try
                    {
                        var items = recvDto.DataStr;
                        var arItems = Util.SafeStrSplit(items);

                        var lastError = string.Empty;
                        int errCount = 0;
                        int totalCount = arItems.Count();
                        // Each path is deleted on its own. A non-empty string from DeleteFile
                        // counts as a failure, and only the text of the last failure is kept.
                        foreach (var arItem in arItems)
                        {
                            var err = Util.DeleteFile(arItem);
                            if (err != string.Empty)
                            {
                                errCount++;
                                lastError = err;
                            }
                        }
                        if (errCount == 0)
                        {
                            TcpWriteApiResponse(new Dto(SvCmd.DeleteItemsFromOS, MkApiResponseStr(ApiResult.Success)));
                        }
                        else
                        {
                            // Example: 5 paths where the 2nd and 4th fail give Error with "3 items
                            // out of 5 items were deleted" and the 4th path's error text.
                            TcpWriteApiResponse(new Dto(SvCmd.DeleteItemsFromOS, MkApiResponseStr(ApiResult.Error, string.Format(Localizer.Res("IDS_RE_ItemsWereDeleted:{0} items out of {1} items were deleted, last error message: {2}"), totalCount - errCount, totalCount, lastError))));
                        }
                    }
                    catch (Exception e)
                    {
                        TcpWriteApiResponse(new Dto(SvCmd.DeleteItemsFromOS, MkApiResponseStr(ApiResult.InternalError, e.Message)));
                    }
                    break;
                }

                        
                case SvCmd.GetConfigValue:
                {
                    var strCfgKeyValue = recvDto.DataStr;
                    // DataStr must split into exactly a key and a default value. Any other count
                    // is logged and answered as Error.
                    var arrCfgKeyValue = strCfgKeyValue.Split(Constants.FileSplitterArr);
                    if (arrCfgKeyValue.Length == 2)
                    {
                        var strCfgKey = arrCfgKeyValue[0];
                        var cfgDefaultValue = arrCfgKeyValue[1];

                        string resStr;
                        try
                        {
                            // A failing lookup falls back to the default sent by the client, and
                            // the reply is still Success.
                            resStr = ConfigApi.GetValue(strCfgKey, cfgDefaultValue);
                        }
                        catch (Exception ex)
                        {
                            resStr = cfgDefaultValue;
                            MyLogManager.MyLoggers.AvLog2Error("Reading config value " + strCfgKey + " / " + cfgDefaultValue, ex);
                        }

                        TcpWriteApiResponse(new Dto(SvCmd.GetConfigValue, MkApiResponseStr(ApiResult.Success, resStr)));
                        break;
                    }

                    var errorStr = "Session.GetConfigValue received wrong no of strings";
                    MyLogManager.MyLoggers.OnInternalError(errorStr);

                    TcpWriteApiResponse(new Dto(SvCmd.GetConfigValue, MkApiResponseStr(ApiResult.Error, errorStr)));
                    break;
                }

                case SvCmd.SetConfigValue:
                {
                    // Data is cast to string directly, so a non-string Data throws into the outer
                    // catch, which closes the connection.
                    var strCfgKeyValue = (string)recvDto.Data;

                    if (string.IsNullOrEmpty(strCfgKeyValue))
                    {
                        var errorStr = $"SetConfigValue({strCfgKeyValue}) received null or empty param";
                        MyLogManager.MyLoggers.OnInternalError(errorStr);
                        TcpWriteApiResponse(new Dto(SvCmd.SetConfigValue, MkApiResponseStr(ApiResult.WrongParameter, errorStr)));
                        break;
                    }

                    // Only the first LogLineSplitter divides the key from the value, so the value
                    // may itself contain the splitter.
                    var idx = strCfgKeyValue.IndexOf(Constants.LogLineSplitter);
                    if (idx != -1)
                    {
                        var strCfgKey = strCfgKeyValue.Substring(0, idx);
                        var cfgValue = strCfgKeyValue.Substring(idx + 1);

                        try
                        {
                            // The key text must name a ConfigKeys member exactly, because
                            // Enum.Parse without the ignore-case flag is case-sensitive. An
                            // unknown name throws and is answered as InternalError.
                            var cfgKey = (ConfigKeys)Enum.Parse(typeof(ConfigKeys), strCfgKey);

                            ConfigApi.SetValue(cfgKey, cfgValue);
                            TcpWriteApiResponse(new Dto(SvCmd.SetConfigValue, MkApiResponseStr(ApiResult.Success)));
                            break;
                        }
                        catch (Exception ex)
                        {
                            MyLogManager.MyLoggers.OnInternalError("Session.SetConfigValue(" + strCfgKey + ", " + cfgValue + ")", ex);
                            TcpWriteApiResponse(new Dto(SvCmd.SetConfigValue, MkApiResponseStr(ApiResult.InternalError, ex.Message)));
                            break;
                        }
                    }
                    // Reached only when no splitter was found; the whole raw text is echoed back
                    // with WrongParameter.
                    MyLogManager.MyLoggers.OnInternalError("Session.SetConfigValue(" + strCfgKeyValue + ") ERROR: Wrong format");
                    TcpWriteApiResponse(new Dto(SvCmd.SetConfigValue, MkApiResponseStr(ApiResult.WrongParameter, strCfgKeyValue)));
                    break;
                }

                case SvCmd.GetConfigValues:
                {
                    #region GetConfigValues
                    try
                    {
                        // Data is a flat list of key/default pairs: idx walks the even positions,
                        // and idx + 1 holds that key's default.
                        var multiValues = ((string)recvDto.Data).Split(Constants.FileSplitterArr);
                        // The status prefix is added once, below; the values alone are joined with '|'.
                        var retValues = new StringBuilder();
                        // Example: key1, d1, key2, d2 gives two lookups. Their values v1 and v2
                        // are joined as v1, FileSplitter, v2, and MkApiResponseStr adds the
                        // Success code once in front.
                        for (var idx = 0; idx < multiValues.Length; idx += 2)
                        {
                            var result = string.Empty;
                            var configKey = multiValues[idx];
                            var cfgDefaultValue = multiValues[idx + 1];

                            try
                            {
                                result = ConfigApi.GetValue(configKey, cfgDefaultValue);
                            }
                            catch (Exception ex)
                            {

                                // A failure for one key falls back to that key's default, so one
                                // bad key does not fail the whole batch.
                                result = cfgDefaultValue;
                                MyLogManager.MyLoggers.AvLog2Error("Reading config value_ " + configKey + " / " + cfgDefaultValue, ex);
                            }
                            if (idx > 0)
                            {
                                retValues.Append(Constants.FileSplitter);
                            }
                            retValues.Append(result);
                        }
                        TcpWriteApiResponse(new Dto(SvCmd.GetConfigValues, MkApiResponseStr(ApiResult.Success, retValues.ToString())));
                    }
                    catch (Exception ex)
                    {
                        MyLogManager.MyLoggers.OnInternalError("Session.GetConfigValues(" + recvDto.DataStr + ")", ex);
                        TcpWriteApiResponse(new Dto(SvCmd.GetConfigValues, MkApiResponseStr(ApiResult.InternalError, ex.Message)));
                    }
                    #endregion
                    break;
                }
                                        
                case SvCmd.RaGetOnAccessActualStatus:
                {
                    // While the service is stopping, the Dto carries null instead of a status;
                    // otherwise it carries "1" or "0" for OnAccessEnabled.
                    TcpWriteApiResponse(new Dto(SvCmd.RaGetOnAccessActualStatus, Variables.StoppingService ? null : (BridgeOnAccess.OnAccessEnabled ? "1" : "0")));
                    break;
                }
                case SvCmd.OnAccessSvc:
                {
                    MyLogManager.MyLoggers.AvLog2("[RA] (or GUI or [avremediation]) SetOnAccessActualStatus: " + (recvDto.Data as string).SafeTruncate());

                    try
                    {
                        var enableOnAccess = Util.SafeConvertBool(recvDto.Data);
                        // The reply depends on the returned state. The OK state or
                        // ToogleSkippedSameState give Success. The busy state gives WrongParameter
                        // with OnAccess_Shutting_down. Any other state gives Error with
                        // OnAccess_Could_not_disable, followed by that state's own code.
                        var toggled = SavapiApi.ToogleOnAccess(enableOnAccess);

                        // Asking for the state it already has is skipped, not failed.
                        TcpWriteApiResponse(new Dto(SvCmd.OnAccessSvc, toggled == SavapiState.SAVAPI_OK || toggled == SavapiState.ToogleSkippedSameState ? MkApiResponseStr(ApiResult.Success) :
                            toggled == SavapiState.SAVAPI_BUSY ? BuildResponseStr(ApiResult.WrongParameter, SvInternalRetCode.OnAccess_Shutting_down) : BuildResponseStr(ApiResult.Error, SvInternalRetCode.OnAccess_Could_not_disable, toggled)));
                    }
                    catch (Exception ex)
                    {
                        TcpWriteApiResponse(new Dto(SvCmd.OnAccessSvc, MkApiResponseStr(ApiResult.InternalError, ex.Message)));
                    }
                    break;
                }

                case SvCmd.SetLicenseInfo:
                {
                    string result;
                    // SetLicenseInfo replies with bare text, not a status code: "1" on success,
                    // the reason from UpdateLicenseInfoAndFile on failure, or one of three fixed
                    // texts for bad input.
                    if (recvDto.Data != null)
                    {
                        if (recvDto.DataType == TypeCode.String)
                        {
                            string licenseStr = recvDto.DataStr;

                            string[] licParams = LicensingManager.DeserializeLicenseInfo(licenseStr);
                            // The deserialized license must have exactly 14 parts; any other count
                            // is rejected before anything is stored.
                            if (licParams.Length == 14)
                            {
                                bool licenseOK = LicensingManager.UpdateLicenseInfoAndFile(licParams, out string notSavedReason, true, false);

                                if (licenseOK)
                                {
                                    result = "1";
                                    // After a license is stored, the tray and the GUI are
                                    // signalled to reload the license file, then the next update
                                    // is rescheduled and the scan scheduler is rebuilt, in that
                                    // order.
                                    Variables.SetLandeFenTrayEvent(Variables.TrayEvent.ReloadLicenseInfoFile);
                                    Variables.SetLandeFenGuiEvent(Variables.GuiEvent.ReloadLicenseInfoFile);
                                    
                                    UpdateApi.ScheduleNextUpdate(-1); // Use updaterPeriodHours as defined in "Config.Main.ini" because the license key just changed
                                    ScanApi.InitScanScheduler();
                                }
                                else
                                {
                                    result = notSavedReason;
                                }
                            }
                            else
                            {
                                result = "wrong item count";
                            }
                        }
                        else
                        {
                            result = "wrong param";
                        }
                    }
                    else
                    {
                        result = "null param";
                    }
                    TcpWriteApiResponse(new Dto(SvCmd.SetLicenseInfo, result));
                    break;
                }
                                        

                case SvCmd.GetConfig:
                {
                    MyLogManager.MyLoggers.AvLog2("[RA] GetConfig: " + (recvDto.Data as string).SafeTruncate());

                    try
                    {
                        // The reply is positional: update interval, scan interval type, weekday,
                        // day of month, hour, minutes, scan type, custom path, then the three
                        // exclusion lists. Enum settings go out as their int values, with Weekly,
                        // Wednesday and Quick as the defaults given to SafeConvertEnum.
                        var s = new TxtSerializer();

                        // The literal defaults apply when a key has no stored value: 2 for the
                        // update interval, 15 for the day of month, 10 for the hour and 0 for the
                        // minutes.
                        s.Add(ConfigApi.GetValue(ConfigKeys.UpdateIntervalHour, "2"));
                        s.Add(((int)Util.SafeConvertEnum(ConfigApi.GetValue(ConfigKeys.AutomaticScanIntervalType, string.Empty), ScheduledScanIntervalType.Weekly)).ToString());
                        s.Add(((int)Util.SafeConvertEnum(ConfigApi.GetValue(ConfigKeys.AutomaticScanDayInWeek, string.Empty), DayOfWeek.Wednesday)).ToString());
                        s.Add(ConfigApi.GetValue(ConfigKeys.AutomaticScanDayInMonth, "15"));
                        s.Add(ConfigApi.GetValue(ConfigKeys.AutomaticScanHour, "10"));
                        s.Add(ConfigApi.GetValue(ConfigKeys.AutomaticScanMinutes, "0"));
                        s.Add(((int)Util.SafeConvertEnum(ConfigApi.GetValue(ConfigKeys.AutomaticScanType, string.Empty), GlobalStuff.Enums.ScanType.Quick)).ToString());
                        s.Add(ConfigApi.GetValue(ConfigKeys.AutomaticScanCustomPath, string.Empty));

                        s.Add(ConfigApi.GetValue(ConfigKeys.FoldersExcludedFromScan, string.Empty));
                        s.Add(ConfigApi.GetValue(ConfigKeys.ExcludedExtensions, string.Empty));
                        s.Add(ConfigApi.GetValue(ConfigKeys.ExcludedProcessesList, string.Empty));

                        TcpWriteApiResponse(new Dto(SvCmd.GetConfig, s.ToString()));
                    }
                    catch (Exception ex)
                    {
                        TcpWriteApiResponse(new Dto(SvCmd.GetConfig, MkApiResponseStr(ApiResult.InternalError, ex.Message)));
                    }
                    break;
                }
                                        
                case SvCmd.RaSetConfig:
                {
                    MyLogManager.MyLoggers.AvLog2("[RA] SetConfig: " + recvDto.DataStr.SafeTruncate());

                    try
                    {
                        // Fields are read in a fixed order: extensions, paths, processes, custom
                        // path, day, hour, interval type, minute, scan type, update interval. A
                        // non-numeric value makes int.Parse throw, which is answered as
                        // WrongParameter.
                        var cfg = new ICoreAntiVirusGw.Entities.LandeFenConfiguration();
                        try
                        {
                            var d = new TxtDeserializer((string)recvDto.Data);

                            cfg.ExcludedFileExtensions = d.GetNextString().Split(Constants.FileSplitterArr).ToList();
                            cfg.ExcludedPathsFromScan = d.GetNextString().Split(Constants.FileSplitterArr).ToList();
                            cfg.ExcludedProcesses = d.GetNextString().Split(Constants.FileSplitterArr).ToList();
                            cfg.ScheduledScanParameters.CustomPath = d.GetNextString();
                            // A single day value arrives and is stored as both the day of month
                            // and the day of week. The branch below replaces the one that the
                            // interval type does not use.
                            cfg.ScheduledScanParameters.DayOfTheMonth = cfg.ScheduledScanParameters.DayOfTheWeek = int.Parse(d.GetNextString());
                            cfg.ScheduledScanParameters.Hour = int.Parse(d.GetNextString());
                            cfg.ScheduledScanParameters.IntervalType = (ScheduledScanParams.ScanIntervalType)int.Parse(d.GetNextString());
                            cfg.ScheduledScanParameters.Minute = int.Parse(d.GetNextString());
                            cfg.ScheduledScanParameters.ScanType = (ICoreAntiVirusGw.ScanType)int.Parse(d.GetNextString());
                            cfg.ScheduledUpdateInterval = int.Parse(d.GetNextString());
                        }
                        catch (Exception ex)
                        {
                            var errMsg = "Could not deserialize RaSetConfig parameters - Exception: " + ex.Message;
                            MyLogManager.MyLoggers.AvLog2("RaSetConfig - " + errMsg);
                            TcpWriteApiResponse(new Dto(SvCmd.RaSetConfig, MkApiResponseStr(ApiResult.WrongParameter, errMsg)));
                            break;
                        }

                        // Example: a weekly schedule with day 2 keeps DayOfTheWeek 2 and sets
                        // DayOfTheMonth to 15. A monthly schedule with day 20 keeps 20 and sets
                        // the weekday to 3, which becomes Wednesday when cast to DayOfWeek.
                        if (cfg.ScheduledScanParameters.IntervalType == ScheduledScanParams.ScanIntervalType.Week)
                        {
                            // in this case, the day of the month param is not present
                            cfg.ScheduledScanParameters.DayOfTheMonth = 15;
                        }
                        else
                        {
                            cfg.ScheduledScanParameters.DayOfTheWeek = 3;
                        }

                        // The update interval is applied before the scan settings are checked, so
                        // it stays in effect even when the interval type or scan type below is
                        // rejected.
                        UpdateApi.SetUpdateIntervalHr(cfg.ScheduledUpdateInterval, true);

                        try
                        {
                            // The throw expressions turn an unmapped value into an exception that
                            // is caught just below and answered as WrongParameter. Day maps to
                            // ScheduledScanIntervalType.None.
                            var scheduledScanIntervalType =
                                cfg.ScheduledScanParameters.IntervalType == ScheduledScanParams.ScanIntervalType.Day ? ScheduledScanIntervalType.None :
                                cfg.ScheduledScanParameters.IntervalType == ScheduledScanParams.ScanIntervalType.Week ? ScheduledScanIntervalType.Weekly :
                                cfg.ScheduledScanParameters.IntervalType == ScheduledScanParams.ScanIntervalType.Month ? ScheduledScanIntervalType.Monthly :
                                throw new Exception("Invalid IntervalType: " + cfg.ScheduledScanParameters.IntervalType);

                            var scanType =
                                cfg.ScheduledScanParameters.ScanType == ICoreAntiVirusGw.ScanType.FullScan ? GlobalStuff.Enums.ScanType.Full :
                                cfg.ScheduledScanParameters.ScanType == ICoreAntiVirusGw.ScanType.QuickScan ? GlobalStuff.Enums.ScanType.Quick :
                                cfg.ScheduledScanParameters.ScanType == ICoreAntiVirusGw.ScanType.CustomScan ? GlobalStuff.Enums.ScanType.Custom :
                                throw new Exception("Invalid ScanType: " + cfg.ScheduledScanParameters.ScanType);

                            ScanApi.SetScheduledScanParams(scheduledScanIntervalType, cfg.ScheduledScanParameters.DayOfTheMonth, (DayOfWeek)cfg.ScheduledScanParameters.DayOfTheWeek, cfg.ScheduledScanParameters.Hour, cfg.ScheduledScanParameters.Minute, scanType, cfg.ScheduledScanParameters.CustomPath);
                        }
                        catch (Exception ex)
                        {
                            MyLogManager.MyLoggers.AvLog2("RaSetConfig - " + ex.Message);
                            TcpWriteApiResponse(new Dto(SvCmd.RaSetConfig, MkApiResponseStr(ApiResult.WrongParameter, ex.Message)));
                            break;
                        }

                        // The joined folder list is written to both FoldersExcludedFromScan and
                        // UpdateWhitelist.
                        var folderExclusions = string.Join("|", cfg.ExcludedPathsFromScan);
                        ConfigApi.SetValue(ConfigKeys.FoldersExcludedFromScan, folderExclusions);
                        ConfigApi.SetValue(ConfigKeys.UpdateWhitelist, folderExclusions);

                        ScanApi.Exclusions.SetExcludedExtensions(string.Join("|", cfg.ExcludedFileExtensions));
                        BridgeOnAccess.SetExcludedProcessesList(string.Join("|", cfg.ExcludedProcesses));

                        MyLogManager.MyLoggers.AvLog2("RaSetConfig succeeded");
                        // This Dto carries the ApiResult value itself, not the Enum2Hex string
                        // that most other replies use.
                        TcpWriteApiResponse(new Dto(SvCmd.RaSetConfig, ApiResult.Success));
                    }
                    catch (Exception ex)
                    {
                        TcpWriteApiResponse(new Dto(SvCmd.RaSetConfig, MkApiResponseStr(ApiResult.InternalError, ex.Message)));
                    }
                    break;
                }

                case SvCmd.GetHealthStatus:
                {
                    MyLogManager.MyLoggers.AvLog2("[RA] GetHealthStatus");

                    try
                    {
                        var detectionDetailsList = new List<DetectionDetails>();
                        try
                        {
                            // Maps every ThreatCategory name to its value, ignoring case, so
                            // category text from the logs is looked up regardless of its letter
                            // case.
                            var tcDic = new Dictionary<string, ThreatCategory>(StringComparer.OrdinalIgnoreCase);

                            #region Fill tcDic
                            foreach (int tc in Enum.GetValues(typeof(ThreatCategory))) // Fill tcDic for all ThreatCategory(es)
                            {
                                tcDic.Add(Enum.GetName(typeof(ThreatCategory), tc), (ThreatCategory)tc);
                            }
                            #endregion

                            // These are the names of OAActionOnDetection in value order. A log
                            // line's action is found by searching for these names, and the
                            // position of the matching name is passed on as the action.
                            var actionOnDetectionHeaders = Enum.GetNames(typeof(OAActionOnDetection));
                            var reportedDetectionsCount = 0;

                            #region AddFileToList()
                            // Reads a log file line by line with FileShare.ReadWrite, so a log
                            // still open for writing elsewhere can be read. For each line the
                            // first header name found decides the action. A false from
                            // AddDetectionsFromLogLine stops this file. Errors are logged and
                            // swallowed, so one unreadable log does not fail the report.
                            void AddFileToList(string filePath)
                            {
                                MyLogManager.MyLoggers.AvLog2("AddFileToList(" + filePath + ")");
                                try
                                {
                                    using (var f = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                    {
                                        MyLogManager.MyLoggers.AvLog2("AddFileToList(" + filePath + ") - file opened");
                                        using (var fStream = new StreamReader(f, Encoding.UTF8))
                                        {
                                            int actionOnDetectionHeadersCount = actionOnDetectionHeaders.Length;
                                            string logLine;
                                            while ((logLine = fStream.ReadLine()) != null)
                                            {
                                                #region Parse ActionOnDetection
                                                for (int actionOnDetection = 0; actionOnDetection < actionOnDetectionHeadersCount; actionOnDetection++)
                                                {
                                                    // SafeContains receives 22 together with the header
                                                    // name. The first header that matches wins, and the
                                                    // remaining headers are not tried.
                                                    if (logLine.SafeContains(22, actionOnDetectionHeaders[actionOnDetection]))
                                                    {
                                                        if (!AddDetectionsFromLogLine(logLine, (ICoreAntiVirusGw.ActionOnDetection)actionOnDetection))
                                                        {
                                                            return;
                                                        }
                                                        break;
                                                    }
                                                }
                                                #endregion
                                                // Log line action not supported yet: "Found unknown"
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    MyLogManager.MyLoggers.AvLog2Error("RaGetHealthStatus.AddFileToList(" + filePath + ")", ex);
                                }
                            }
                            #endregion

                            #region AddDetectionsFromLogLine()
                            // Parses one detection line into a DetectionDetails and adds it to the
                            // shared list. True means keep reading; false stops the current file.
                            bool AddDetectionsFromLogLine(string logLine, ICoreAntiVirusGw.ActionOnDetection actionOnDetection)
                            {
                                // Example: "T <a> <p> <n> <c>" splits into T, a, p, n, c and a
                                // trailing empty part. Index 0 is the time, 2 the process, 3 the
                                // threat name and 4 the category. A line with fewer than 5 parts
                                // stops the file.
                                var logParts = logLine.Split(new[] {" <", "> <", ">"}, StringSplitOptions.None);
                                if (logParts.Length < 5)
                                {
                                    MyLogManager.MyLoggers.AvLog2Error("RaGetHealthStatus found invalid log line: " + logLine);
                                    return false; // Break
                                }

                                var processName = logParts[2];
                                if (processName.Contains('|')) // Get rid of the "windows 1.2.3.4|drivers 1.2.3.5" scenario
                                {
                                    return true; // Continue; this will move on to next log line
                                }

                                var threatCategory = logParts[4];
                                ThreatCategory category;
                                try
                                {
                                    // An unknown category text throws KeyNotFoundException, which
                                    // is caught to give ThreatCategory.Unknown. The original text
                                    // is still kept in ThreatCategoryString.
                                    category = tcDic[threatCategory];
                                }
                                catch
                                {
                                    category = ThreatCategory.Unknown;
                                }

                                // A time that cannot be parsed becomes DateTime.MinValue instead
                                // of failing the line.
                                var detectionTime = DateTime.TryParse(logParts[0], out DateTime parsedTime) ? parsedTime : DateTime.MinValue;

                                var detectionDetails = new DetectionDetails
                                {
                                    ThreatName = logParts[3],
                                    DetectionTime = detectionTime,
                                    ThreatAction = TranslateActionOnDetectionIntoThreatAction(actionOnDetection),
                                    ProcessName = processName,
                                    ThreatCategory = category,
                                    ThreatCategoryString = threatCategory,
                                    ThreatSeverity = ThreatSeverity.Severe, // Avira does not deal with severities
                                    ThreatType = ThreatType.Unknown
                                };
                                detectionDetailsList.Add(detectionDetails);

                                // The detection is added first and the count is checked
                                // afterwards. Reaching RaMaxNrOfDetectionsInReport logs a warning
                                // and stops the current file.
                                if (++reportedDetectionsCount >= Variables.RaMaxNrOfDetectionsInReport)
                                {
                                    MyLogManager.MyLoggers.AvLogWarn(string.Format("Detections in GetHealthStatus report limited to {0} items", Variables.RaMaxNrOfDetectionsInReport));
                                    return false; // Break
                                }

                                return true;
                            }
                            #endregion

                            #region Parse OnAccessDetections
                            // On-access detections are parsed first and those of the newest scan
                            // report after them; both share the same counter and list.
                            AddFileToList(Variables.LogFolder + "OnAccess.log");
                            #endregion

                            #region Parse ScanDetections
                            // Scan reports of all three kinds are gathered and the one with the
                            // latest write time is used. If none is found, only the on-access log
                            // contributes.
                            var lastScanFile = Directory.GetFiles(Variables.LogFolder, "QuickScan??????????????.log")
                                .Concat(Directory.GetFiles(Variables.LogFolder, "FullScan??????????????.log"))
                                .Concat(Directory.GetFiles(Variables.LogFolder, "CustomScan??????????????.log"))
                                .Select(fn => new FileInfo(fn))
                                .OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
                            if (lastScanFile != null)
                            {
                                AddFileToList(lastScanFile.FullName);
                            }
                            #endregion
                        }
                        catch (Exception ex)
                        {
                            // A failure while parsing the logs is only logged, so the report is
                            // still sent with whatever detections were gathered.
                            MyLogManager.MyLoggers.AvLog2Error("RaGetHealthStatus", ex);
                        }

                        // The reply is positional: activation type, update freshness flag, Vdf and
                        // Eng config values, expiry date, version, the detection count with eight
                        // fields per detection, the current bridge action, its initiator and
                        // details, the on-access flag and the activation id.
                        var s = new TxtSerializer();

                        s.Add(LicensingManager.ActivationType);
                        // True when the last update is less than 12 hours old: an update 3 hours
                        // ago gives true, one 13 hours ago gives false. GetCachedConfigValue
                        // receives the matching Variables field by ref.
                        s.Add(DateTime.Now.Subtract(Util.SafeConvertStringToDatetime(ConfigApi.GetCachedConfigValue(ConfigKeys.LastUpdate, ref Variables.LastUpdate, string.Empty))).TotalHours < 12D);
                        s.Add(ConfigApi.GetCachedConfigValue(ConfigKeys.Vdf, ref Variables.VDFVersion, string.Empty));
                        s.Add(ConfigApi.GetCachedConfigValue(ConfigKeys.Eng, ref Variables.EngineVersion, string.Empty));
                        s.Add(LicensingManager.ExpirationDate);
                        s.Add(Variables.Version);

                        s.Add(detectionDetailsList.Count);
                        foreach (var item in detectionDetailsList)
                        {
                            s.Add(item.DetectionTime);
                            s.Add(item.ProcessName);
                            s.Add(item.ThreatAction);
                            s.Add(item.ThreatCategory);
                            s.Add(item.ThreatCategoryString);
                            s.Add(item.ThreatName);
                            s.Add(item.ThreatSeverity);
                            s.Add(item.ThreatType);
                        }

                        s.Add(SavapiBridge.CrtSavapiAction);
                        s.Add(SavapiBridge.CrtSavapiActionInitiator);
                        s.Add(SavapiBridge.CrtSavapiActionDetails);

                        s.Add(BridgeOnAccess.OnAccessEnabled);
                        s.Add(LicensingManager.ActivationID);

                        TcpWriteApiResponse(new Dto(SvCmd.GetHealthStatus, s.ToString()));
                    }
                    catch (Exception ex)
                    {
                        TcpWriteApiResponse(new Dto(SvCmd.GetHealthStatus, MkApiResponseStr(ApiResult.InternalError, ex.Message)));
                    }
                    break;
                }
                        
                case SvCmd.RaGetStatistics:
                {
                    MyLogManager.MyLoggers.AvLog2("[RA] GetStatistics");

                    try
                    {
                        var strItems = StatManager.AllStatsAsStr();
                        // The statistics string is passed to the TxtSerializer constructor, and
                        // its text output forms the reply.
                        var s = new TxtSerializer(strItems);
                        TcpWriteApiResponse(new Dto(SvCmd.RaGetStatistics, s.ToString()));
                    }
                    catch (Exception ex)
                    {
                        TcpWriteApiResponse(new Dto(SvCmd.RaGetStatistics, MkApiResponseStr(ApiResult.InternalError, ex.Message)));
                    }
                    break;
                }
                case SvCmd.RaResetStatistics:
                {
                    MyLogManager.MyLoggers.AvLog2("[RA] ResetStatistics");
                    try
                    {
                        if (StatManager.ResetAllStats())
                        {
                            TcpWriteApiResponse(new Dto(SvCmd.RaResetStatistics, ApiResult.Success));
                        }
                        else
                        {
                            TcpWriteApiResponse(new Dto(SvCmd.RaResetStatistics, MkApiResponseStr(ApiResult.Error, SvInternalRetCode.SqlQuery_Execute_Error)));
                        }
                    }
                    catch (Exception ex)
                    {
                        TcpWriteApiResponse(new Dto(SvCmd.RaResetStatistics, MkApiResponseStr(ApiResult.InternalError, ex.Message)));
                    }
                    break;
                }
                case SvCmd.RaGetStatisticsHistory:
                {
                    MyLogManager.MyLoggers.AvLog2("[RA] GetStatisticsHistory");

                    try
                    {
                        var sinceWhen = Util.SafeConvertStringToDatetime2((string)recvDto.Data);
                        StatManager.HistoryIterator hi = new StatManager.HistoryIterator(sinceWhen);
                        // At most RaMaxNrOfItemsInStatHistory rows are requested. For example, 40
                        // history rows with a limit of 25 request 25.
                        uint limit = Math.Min(hi.Count, Variables.RaMaxNrOfItemsInStatHistory);
                        uint actualCount;
                        var s = CreateHistorySerializer(hi, limit, out actualCount);
                        // CreateHistorySerializer writes the count before reading any rows. When
                        // fewer rows come back, the iterator is restarted and the output is
                        // rebuilt with the count actually read; for example, limit 10 with 8 rows
                        // read rebuilds with 8.
                        if (actualCount != limit) // History changed while iterating
                        {
                            MyLogManager.MyLoggers.AvLog2Error(string.Format("StatManager.HistoryIterator count mismatch ({0}/{1} != {2})", limit, hi.Count, actualCount));
                            hi.Restart();
                            s = CreateHistorySerializer(hi, actualCount, out actualCount); // You might get fewer rows than Count returned
                        }
                        hi.Close();
                        TcpWriteApiResponse(new Dto(SvCmd.RaGetStatisticsHistory, s.ToString()));
                    }
                    catch (Exception ex)
                    {
                        TcpWriteApiResponse(new Dto(SvCmd.RaGetStatisticsHistory, MkApiResponseStr(ApiResult.InternalError, ex.Message)));
                    }
                    break;
                }

                case SvCmd.RaSetLicenseKey:
                {
                    MyLogManager.MyLoggers.AvLog2("[RA] SetLicenseKey: " + recvDto.DataStr.SafeTruncate(8));
                    try
                    {
                        string resToSend;
                        // Data must split into exactly two parts, and a part containing whitespace
                        // or a double quote is refused, because both parts are placed on the GUI
                        // command line separated by single spaces.
                        var parts = ((string)recvDto.Data).Split(Constants.FileSplitterArr);
                        if (parts.Length == 2)
                        {
                            if (parts.Any(p => p.Any(c => char.IsWhiteSpace(c) || c == '"')))
                            {
                                resToSend = MkApiResponseStr(ApiResult.WrongParameter, "Invalid parameter");
                            }
                            else
                            {
                                // Launches the GUI executable with both parts as arguments. Exit
                                // code 0 gives Success; any other code is returned as text after
                                // Error.
                                var exitCode = Util.SvcStartGuiProcess(Variables.GuiExeFullPath + " " + parts[0] + " " + parts[1], true);
                                if (exitCode == 0)
                                {
                                    resToSend = MkApiResponseStr(ApiResult.Success);
                                }
                                else
                                {
                                    resToSend = MkApiResponseStr(ApiResult.Error, exitCode.ToString());
                                }
                            }
                        }
                        else
                        {
                            resToSend = MkApiResponseStr(ApiResult.WrongParameter, "Wrong parameter count");
                        }
                        TcpWriteApiResponse(new Dto(SvCmd.RaSetLicenseKey, resToSend));
                    }
                    catch (Exception ex)
                    {
                        TcpWriteApiResponse(new Dto(SvCmd.RaSetLicenseKey, MkApiResponseStr(ApiResult.InternalError, ex.Message)));
                    }
                    break;
                }

                case SvCmd.RaRevokeLicenseKey:
                {
                    MyLogManager.MyLoggers.AvLog2("[RA] RevokeLicenseKey");
                    try
                    {
                        // Revocation also goes through the GUI executable, with FF as its only
                        // argument, and the exit code is reported the same way as for
                        // RaSetLicenseKey.
                        var exitCode = Util.SvcStartGuiProcess(Variables.GuiExeFullPath + " FF", true);
                        if (exitCode == 0)
                        {
                            TcpWriteApiResponse(new Dto(SvCmd.RaRevokeLicenseKey, MkApiResponseStr(ApiResult.Success)));
                        }
                        else
                        {
                            TcpWriteApiResponse(new Dto(SvCmd.RaRevokeLicenseKey, MkApiResponseStr(ApiResult.Error, exitCode.ToString())));
                        }
                    }
                    catch (Exception ex)
                    {
                        TcpWriteApiResponse(new Dto(SvCmd.RaRevokeLicenseKey, MkApiResponseStr(ApiResult.InternalError, ex.Message)));
                    }
                    break;
                }

                case SvCmd.RaStartScan:
                {
                    MyLogManager.MyLoggers.AvLog2("[RA] StartScan: " + recvDto.DataStr.SafeTruncate());
                    try
                    {
                        // Expects exactly three parts: scan type, action on detection and custom
                        // path. A wrong count throws and is answered as InternalError.
                        var arr = recvDto.DataStr.Split(Constants.FileSplitterArr);
                        if (arr.Length != 3)
                        {
                            throw new Exception(string.Format("Wrong param count '{0}'", arr.Length));
                        }

                        // QuickScan here and Delete for the action are the defaults handed to
                        // SafeConvertEnum. The chains of conditional expressions throw for any
                        // value they do not list.
                        var requestedScanType = Util.SafeConvertEnum(arr[0], ICoreAntiVirusGw.ScanType.QuickScan);
                        var scanType = requestedScanType == ICoreAntiVirusGw.ScanType.FullScan ? GlobalStuff.Enums.ScanType.Full :
                                       requestedScanType == ICoreAntiVirusGw.ScanType.QuickScan ? GlobalStuff.Enums.ScanType.Quick :
                                       requestedScanType == ICoreAntiVirusGw.ScanType.CustomScan ? GlobalStuff.Enums.ScanType.Custom :
                                       throw new Exception("Invalid ScanType: " + requestedScanType);

                        var requestedActionOnDetection = Util.SafeConvertEnum(arr[1], ICoreAntiVirusGw.ActionOnDetection.Delete);
                        var actionOnDetection = requestedActionOnDetection == ICoreAntiVirusGw.ActionOnDetection.Ignore ? ODActionOnDetection.ProvideFeedback :
                                                requestedActionOnDetection == ICoreAntiVirusGw.ActionOnDetection.MoveToQuarantine ? ODActionOnDetection.Quarantine :
                                                requestedActionOnDetection == ICoreAntiVirusGw.ActionOnDetection.Delete ? ODActionOnDetection.Delete :
                                                requestedActionOnDetection == ICoreAntiVirusGw.ActionOnDetection.DenyAccess ? ODActionOnDetection.ScanEvenInArchives :
                                                requestedActionOnDetection == ICoreAntiVirusGw.ActionOnDetection.Rename ? ODActionOnDetection.Rename :
                                                throw new Exception("Invalid ActionOnDetection: " + arr[1]);

                        var customPath = arr[2];
                        // The result code of TrySilentScan and its details text together form the
                        // reply.
                        var apiResult = ScanApi.TrySilentScan(scanType, SavapiActionInitiator.RemoteAdmin, actionOnDetection, out var scanDetails, true, customPath);

                        TcpWriteApiResponse(new Dto(SvCmd.RaStartScan, MkApiResponseStr(apiResult, scanDetails)));
                    }
                    catch (Exception ex)
                    {
                        TcpWriteApiResponse(new Dto(SvCmd.RaStartScan, MkApiResponseStr(ApiResult.InternalError, ex.Message)));
                    }
                    break;
                }

                case SvCmd.RaGetReportFiles:
                {
                    MyLogManager.MyLoggers.AvLog2("[RA] GetReportFiles");
                    try
                    {
                        var scanType = Util.SafeConvertEnum(recvDto.DataStr, ICoreAntiVirusGw.ScanType.QuickScan);

                        var reports = new List<string>();

                        // Adds the newest report matching the pattern and, when it exists, the
                        // alerts file whose name is "alerts" prefixed to that report's file name.
                        // For example, QuickScanX.log pairs with alertsQuickScanX.log.
                        void BuildReportList(string pattern)
                        {
                            var fileName = Util.FindNewestFile(Variables.LogFolder, pattern); // latest scan report
                            if (fileName != null)
                            {
                                reports.Add(Variables.LogFolder + fileName);

                                var alertsFileName = Variables.LogFolder + "alerts" + fileName; // latest scan alerts
                                if (File.Exists(alertsFileName))
                                {
                                    reports.Add(alertsFileName);
                                }
                            }
                        }

                        switch (scanType)
                        {
                            case ICoreAntiVirusGw.ScanType.QuickScan:
                            {
                                BuildReportList("QuickScan??????????????.log");
                                break;
                            }
                            case ICoreAntiVirusGw.ScanType.FullScan:
                            {
                                BuildReportList("FullScan??????????????.log");
                                break;
                            }
                            case ICoreAntiVirusGw.ScanType.CustomScan:
                            {
                                BuildReportList("CustomScan??????????????.log");
                                break;
                            }
                            // On-access has no scan report, only the alerts log, which is added
                            // when it exists. Any other scan type adds nothing, and the reply then
                            // carries a count of 0.
                            case ICoreAntiVirusGw.ScanType.OnAccess:
                            {
                                if (File.Exists(Variables.OnAccessAlertsLogFileName))
                                {
                                    reports.Add(Variables.OnAccessAlertsLogFileName);
                                }
                                break;
                            }
                        }

                        // The reply holds the number of paths, then each full path in order.
                        var s = new TxtSerializer();
                        s.Add(reports.Count);
                        foreach (var rep in reports)
                        {
                            s.Add(rep);
                        }
                        TcpWriteApiResponse(new Dto(SvCmd.RaGetReportFiles, s.ToString()));
                    }
                    catch (Exception ex)
                    {
                        TcpWriteApiResponse(new Dto(SvCmd.RaGetReportFiles, MkApiResponseStr(ApiResult.InternalError, ex.Message)));
                    }
                    break;
                }

                case SvCmd.TrackTelemetryEvent:
                {
                    var diagRaw = (string)recvDto.Data;

                    if (string.IsNullOrEmpty(diagRaw))
                    {
                        TcpWriteApiResponse(new Dto(SvCmd.TrackTelemetryEvent, MkApiResponseStr(ApiResult.InternalError, SvInternalRetCode.AnalyticsTrackEvent_Empty)));
                        break;
                    }

                    // The text before the first LogLineSplitter is the event name, and the rest
                    // must be a JSON object of string pairs. Invalid JSON throws into the outer
                    // catch, which closes the connection.
                    var idx = diagRaw.IndexOf(Constants.LogLineSplitter);
                    if (idx == -1)
                    {
                        TcpWriteApiResponse(new Dto(SvCmd.TrackTelemetryEvent, MkApiResponseStr(ApiResult.InternalError, SvInternalRetCode.AnalyticsTrackEvent_InvalidParam)));
                        break;
                    }

                    var eventName = diagRaw.Substring(0, idx);
                    var eventParams = JsonConvert.DeserializeObject<IDictionary<string, string>>(diagRaw.Substring(idx + 1));

                    MyLogManager.MyLoggers.AnalyticsTrackEvent(eventName, eventParams);
                    TcpWriteApiResponse(new Dto(SvCmd.TrackTelemetryEvent, MkApiResponseStr(ApiResult.Success)));
                    break;
                }

                default:
                {
                    // Unknown command types and a null Dto are only logged; no reply is sent.
                    MyLogManager.MyLoggers.AvLog2Error($"EstablishConnection({recvDto?.Type})");
                    break;
                }
                }
            }
            catch (Exception ex)
            {
                // Any exception not handled inside a case lands here. It is logged, and
                // MyDisconnectSafe sends its message as an Error Dto if this session holds the
                // scan context, then shuts the socket down.
                MyLogManager.MyLoggers.AvLog2Error("TCP COM | Connection terminated", ex);
                MyDisconnectSafe(ex.Message);
            }
            #endregion
        }
                
        /// <summary>
        /// Logs the stage number with the exception text and shuts the socket down in both
        /// directions. It does not go through MyDisconnectSafe, so no Error Dto is sent and
        /// ScanApi.ScanCtx is left as it is.
        /// </summary>
        private void HackSafe(int stage, Exception ex)
        {
            MyLogManager.MyLoggers.AvLog2Error("Stage " + stage + " HACK SAFETY | " + ex?.ToString());
            ctx.socket?.Shutdown(SocketShutdown.Both);
        }

        /// <summary>
        /// Stores this context in the static ScanApi.ScanCtx, which all sessions share. The session
        /// that sent the latest scan command replaces any earlier one.
        /// </summary>
        private void CacheGlobalScanVariables()
        {
            ScanApi.ScanCtx = this.ctx;
            MyLogManager.MyLoggers.AvLog2($"CacheGlobalScanVariables(socket {ctx.socket.GetHashCode()})");
        }

        /// <summary>
        /// Shuts the socket down in both directions while it is still connected; it does not close
        /// or dispose the socket. A socket that is no longer connected is left alone.
        /// </summary>
        public void MyDisconnectSafe(string error = null)
        {
            // Only this session's own scan context is dropped; another session's scan keeps its client.
            if (error != null && ScanApi.ScanCtx == ctx)
            {
                // The error is written before the shutdown, while the connection can still carry
                // it. ScanCtx is then cleared so that it no longer refers to this session.
                TcpWriteApiResponse(new Dto(SvCmd.Error, error));
                ScanApi.ScanCtx = null;
            }

            if (ctx.socket.Connected)
            {
                MyLogManager.MyLoggers.AvLog2Warn($"Closing TCP SOCKET {ctx.socket.GetHashCode()}.... ");
                ctx.socket.Shutdown(SocketShutdown.Both);
                MyLogManager.MyLoggers.AvLog2Warn("TCP SOCKET Closed");
            }
        }
        
        /// <summary>
        /// Converts a detection action from the log into a ThreatAction, using an array in which
        /// each source value is followed by its ThreatAction. ThreatAction.Unknown is passed as the
        /// fallback.
        /// </summary>
        internal static ThreatAction TranslateActionOnDetectionIntoThreatAction(ICoreAntiVirusGw.ActionOnDetection act)
        {
            return Util.TranslateEnum(act, ThreatAction.Unknown, new Enum[]
            {
                OAActionOnDetection.RenameFile, ThreatAction.Rename,
                OAActionOnDetection.DenyAccess, ThreatAction.Blocked,
                OAActionOnDetection.DeleteFile, ThreatAction.Delete,
                OAActionOnDetection.MoveToQuarantine, ThreatAction.Quarantine,
                OAActionOnDetection.Ignore, ThreatAction.Allowed
            });
        }

        /// <summary>
        /// Writes count first and then up to count rows from the history iterator. actualCount
        /// reports how many rows were really written, and the caller compares it with count.
        /// </summary>
        internal static TxtSerializer CreateHistorySerializer(StatManager.HistoryIterator hi, uint count, out uint actualCount)
        {
            var s = new TxtSerializer();
            s.Add(count);
            actualCount = 0;
            #pragma warning disable CS0642 // Possible mistaken empty statement
            // The loop body is empty. The condition checks actualCount before calling GetNext, so
            // no row is read past count, and a null or empty row ends the loop early. Example:
            // count 3 with rows A, B and then an empty one gives 3, A, B and actualCount 2.
            for (string ss; actualCount < count && !string.IsNullOrEmpty(ss = hi.GetNext()); s.Add(ss), ++actualCount) ;
            #pragma warning restore CS0642 // Possible mistaken empty statement
            return s;
        }
    }
}
