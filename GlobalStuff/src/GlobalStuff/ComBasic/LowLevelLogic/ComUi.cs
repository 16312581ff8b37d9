/*
 * Client side of a local TCP link to a service on the loopback address. The constructor connects,
 * Init runs a challenge handshake that derives the per-connection key, and the request methods
 * then send encrypted Dto requests and read back one Dto reply or a stream of them. Every outgoing
 * payload passes through ClnTcpWriteMsg and ClnTcpWrite, and every incoming one through
 * ClnTcpRead, ClnTcpReadMsg and ListenForDto. ClientMsgCounter is shared by both directions and
 * goes up once per message written or read, and the encryption calls take its current value, so
 * Init must run first and the order of sends and reads must match the service's. The query,
 * command and quarantine methods close the connection after their single reply; the scan, cancel
 * and update methods close it only on some outcomes.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Diagnostics;

namespace GlobalStuff.ComBasic.LowLevelLogic
{
    public class ComUi
    {
        /// <summary>
        /// _server and _ns stay null when the constructor could not connect; NetworkStreamIsValid
        /// checks for that.
        /// </summary>
        private readonly TcpClient _server;
        private readonly NetworkStream _ns;
        /// <summary>
        /// Init sets this from both challenge values and the license key, and ClnTcpWriteMsg and
        /// ClnTcpReadMsg pass it to every later encrypt and decrypt call.
        /// </summary>
        private byte[] TcpEncryptionKey;
        /// <summary>
        /// Counts messages in both directions: ClnTcpWrite adds one after each write that does not
        /// throw, and ClnTcpRead adds one after each complete message. Its value at the moment of
        /// an encrypt or decrypt call is passed along with the key, so one skipped or extra read or
        /// write shifts the value used for every later message.
        /// </summary>
        private int ClientMsgCounter;
        /// <summary>
        /// Holds bytes that arrived after the end of the last returned message so the next read can
        /// use them. It is the same array ClnTcpRead returned, with the leftover at
        /// UnprocessedReceivedBytesIdx for UnprocessedReceivedBytesCount bytes, and it is null when
        /// nothing is left over.
        /// </summary>
        private byte[] UnprocessedReceivedBytes;
        private int UnprocessedReceivedBytesIdx;
        private int UnprocessedReceivedBytesCount;
        
        /// <summary>
        /// Only a successful Init sets this: true when the reported state is
        /// ServiceState.SavapiFree, false for any other state.
        /// </summary>
        public bool IsSavapiFree;


        /// <summary>
        /// Connected reflects the socket state as of the last send or receive, so true here does
        /// not prove the service is still listening.
        /// </summary>
        public bool NetworkStreamIsValid()
        {
            return _server != null &&
                _server.Connected &&
                _ns != null;
        }

        /// <summary>
        /// Connects at once. On any failure the error is logged and both fields stay null, so
        /// callers check NetworkStreamIsValid first; the other methods dereference _ns and _server
        /// directly.
        /// </summary>
        public ComUi()
        {
            try
            {
                _server = new TcpClient("127.0.0.1", Variables.TcpServerPort);
                _ns = _server.GetStream();
                // This timeout applies to each blocking Read: 30 seconds with no incoming bytes
                // fails ClnTcpRead.
                _ns.ReadTimeout = Variables.LocalClientTcpTimeoutMs;
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error("Unable to connect to SERVICE", ex);
                _server = null;
                _ns = null;
            }
        }


        /// <summary>
        /// Runs the handshake and returns the service state. It returns ChallengeMismatch when the
        /// service answers with an empty message, and null on a failed read, a malformed reply or
        /// an exception. It must be the first exchange on the connection because it sets
        /// TcpEncryptionKey and takes the counter through its first values.
        /// </summary>
        public Enums.ServiceState? Init(string licenseKeyForEncryption)
        {

            try
            {
                /// parte random senza crittografia
                byte[] clientRandom = Util.RandomByteArray(Variables.ConnChallengeByteSize);
                // The client challenge goes out unencrypted but framed, with the same length
                // prefix as every other message. After this write ClientMsgCounter is 1.
                ClnTcpWrite(OffuscationManager.BuildTcpMsg(clientRandom));
                if (!ClnTcpRead(out byte[] bufferToReceive, out int recvBytesStartingIdx, out int recvBytesCount))
                {
                    MyLogManager.MyLoggers.AvLog2Error("ComUi.Init() - Could not read server response");
                    return null;
                }
                // The reply must be exactly ConnChallengeByteSize raw bytes behind a one-byte
                // length prefix. A start index of 5 means the five-byte prefix form was used, and
                // it is rejected like any other mismatch. After this read the counter is 2.
                if (recvBytesStartingIdx != 1
                    || recvBytesCount != Variables.ConnChallengeByteSize)
                {
                    MyLogManager.MyLoggers.OnInternalError("ComUi.Init() - Wrong server response");
                    return null;
                }

                /// messaggio crittografato
                TcpEncryptionKey = OffuscationManager.ComputeEncryptionKey(clientRandom, 0, bufferToReceive,
                    recvBytesStartingIdx, licenseKeyForEncryption);
                // The key, encrypted under itself, is the second handshake message. The clone
                // keeps TcpEncryptionKey intact because EncryptTcpBuffer works on the array it is
                // given, which is then sent.
                byte[] toEncryptBytes = (byte[])TcpEncryptionKey.Clone();
                // Counter trace from a fresh object: one write and one read have put
                // ClientMsgCounter at 2, so this message is encrypted with 2. Its write moves the
                // counter to 3, and the read inside ClnTcpReadMsg moves it to 4 before decryption
                // uses 4.
                OffuscationManager.EncryptTcpBuffer(ClientMsgCounter, TcpEncryptionKey, toEncryptBytes);
                ClnTcpWrite(OffuscationManager.BuildTcpMsg(toEncryptBytes));

                string resp = ClnTcpReadMsg();
                if (resp == null)
                {
                    MyLogManager.MyLoggers.AvLog2Error("ComUi.Init() - Wrong server response (2)");
                    return null;
                }

                // An empty message that was still read successfully is reported as
                // ChallengeMismatch rather than null, so callers can tell it apart from a broken
                // connection.
                if (resp == "")
                {
                    MyLogManager.MyLoggers.OnInternalError("ComUi.Init() - Wrong server response (3)");
                    return Enums.ServiceState.ChallengeMismatch;
                }

                Dto dto = OffuscationManager.DtoDecrypt(resp);
                if (dto?.Type == Enums.SvCmd.SavapiStatus)
                {
                    // ServiceState.Error is given to SafeConvertEnum as the fallback value.
                    Enums.ServiceState r = Util.SafeConvertEnum(dto.Data, Enums.ServiceState.Error);
                    IsSavapiFree = r == Enums.ServiceState.SavapiFree;
                    return r;
                }

                MyLogManager.MyLoggers.OnInternalError("ComUi.Init() - Wrong server response (4)");
                return null;
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.OnInternalError("ComUI Init()", ex);
                return null;
            }
        }

        /// <summary>
        /// Sends one buffer that is already framed. A failed write is logged and not rethrown. The
        /// counter and SentMsgsEx advance only after Write and Flush return, so the counter matches
        /// the messages that actually went out.
        /// </summary>
        private void ClnTcpWrite(byte[] bufferToSend)
        {
            try
            {
                // The lock stops concurrent writers from interleaving the bytes of two framed
                // messages on the stream.
                lock (_ns)
                {
                    _ns.Write(bufferToSend, 0, bufferToSend.Length);
                    _ns.Flush();
                }

                Interlocked.Increment(ref ClientMsgCounter);
                Interlocked.Increment(ref Variables.TcpClientStats.SentMsgsEx);
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error(string.Format("ClnTcpWrite({0})", bufferToSend?.Length), ex);
            }
        }

        /// <summary>
        /// Encrypts with the counter value as it stands before this write, then frames the result
        /// with BuildTcpMsg.
        /// </summary>
        public void ClnTcpWriteMsg(string str)
        {
            byte[] tcpbuff = OffuscationManager.EncryptTcpMsg(ClientMsgCounter, TcpEncryptionKey, str);
            byte[] tcpmsg = OffuscationManager.BuildTcpMsg(tcpbuff);
            ClnTcpWrite(tcpmsg);
        }

        /// <summary>
        /// Sends a DoNotExpectMore Dto without reading a reply or closing the connection.
        /// </summary>
        public void SendDoNotExpectMoreMessage()
        {
            Dto dto = new Dto(Enums.SvCmd.DoNotExpectMore);
            ClnTcpWriteMsg(OffuscationManager.DtoEncrypt(dto));
        }

        /// <summary>
        /// One request and one reply. The reply, or null if the read or decrypt failed, is returned
        /// after the connection is closed, so this call ends the object's use for requests.
        /// </summary>
        public Dto ServiceQuery(Enums.SvCmd cmd, object cmdParams)
        {
            Dto dto = new Dto(cmd, cmdParams);
            ClnTcpWriteMsg(OffuscationManager.DtoEncrypt(dto));
            Dto rsp = ListenForDto();
            CloseCom();
            return rsp;
        }

        /// <summary>
        /// Same exchange as ServiceQuery, with a string parameter.
        /// </summary>
        public Dto ServiceCommand(Enums.SvCmd cmd, string cmdParams)
        {
            Dto dto = new Dto(cmd, cmdParams);
            ClnTcpWriteMsg(OffuscationManager.DtoEncrypt(dto));
            Dto rsp = ListenForDto();
            CloseCom();
            return rsp;
        }

        /// <summary>
        /// Same exchange as ServiceQuery, with a string parameter.
        /// </summary>
        public Dto QuarantineAction(Enums.SvCmd cmd, string cmdParams)
        {
            Dto dto = new Dto(cmd, cmdParams);
            ClnTcpWriteMsg(OffuscationManager.DtoEncrypt(dto));
            Dto rsp = ListenForDto();
            CloseCom();
            return rsp;
        }

        /// <summary>
        /// Sends the scan request, then reads Dtos until a terminal type arrives, passing each
        /// handled one to ui together with its type. Types not listed in the switch are read and
        /// dropped while the loop keeps waiting.
        /// </summary>
        public void ScanAndCloseCom(Enums.SvCmd scanType, string path, Action<string, Enums.SvCmd> ui)
        {
            Dto dto = new Dto(scanType, path);
            ClnTcpWriteMsg(OffuscationManager.DtoEncrypt(dto));
            while (true)
            {
                Dto dtoReceived = ListenForDto();
                // A null type covers a failed read, an empty message or a null result from
                // DtoDecrypt, and it ends the loop through the Error branch.
                switch (dtoReceived?.Type)
                {
                    // ScanFinished sets the shared flag but does not end the loop. Reading
                    // continues until ActionOnDetectionFinished, CancelConfirmation or an error
                    // arrives.
                    case Enums.SvCmd.ScanStage_ScanFinished:
                        Variables.ScanIsFinished = true;
                        ui(null, dtoReceived.Type);
                        break;
                    case Enums.SvCmd.ScanStage_ActionOnDetectionStarted:
                        ui((string)dtoReceived.Data, dtoReceived.Type);
                        break;
                    case Enums.SvCmd.ScanStage_ActionOnDetectionFinished:
                        ui(null, dtoReceived.Type);
                        CloseCom();
                        return;
                    // A cancel confirmation ends the loop without closing this connection.
                    case Enums.SvCmd.CancelConfirmation:
                        ui(null, dtoReceived.Type);
                        return;

                    // Errors pass the Dto's Data as text, or null when no Dto arrived, and always
                    // close the connection.
                    case Enums.SvCmd.Error:
                    case null:
                        ui((string)dtoReceived?.Data, Enums.SvCmd.Error);
                        CloseCom();
                        return;

                    // These three pass Data cast to string, while the next group passes DataStr.
                    case Enums.SvCmd.ScanStatistics:
                    case Enums.SvCmd.ScanStage_ActionOnDetectionStatistics:
                    case Enums.SvCmd.ScanStage_TransferScanResultsFinished:
                        ui((string)dtoReceived.Data, dtoReceived.Type);
                        break;

                    case Enums.SvCmd.ScanStage_TransferScanResults:
                    case Enums.SvCmd.ScanCantOpenFile:
                    case Enums.SvCmd.ScanDetection:
                    case Enums.SvCmd.ScanClean:
                    case Enums.SvCmd.SavapiErrorNoBlocking:
                        ui(dtoReceived.DataStr, dtoReceived.Type);
                        break;
                }
            }
        }

        /// <summary>
        /// Sends a cancel request and reads one reply. CancelConfirmation, NothingToCancel or no
        /// reply all close the connection, and only a confirmation is reported to ui, as
        /// "Canceled". Any other type is logged and reported by name, and the connection stays
        /// open.
        /// </summary>
        public void CancelScan(Action<string> ui)
        {
            Dto dto = new Dto(Enums.SvCmd.CancelReqest);
            ClnTcpWriteMsg(OffuscationManager.DtoEncrypt(dto));
            Dto dtoReceived = ListenForDto();
            if (dtoReceived?.Type == Enums.SvCmd.CancelConfirmation ||
                dtoReceived?.Type == Enums.SvCmd.NothingToCancel ||
                dtoReceived == null)
            {
                CloseCom();
                if (dtoReceived?.Type == Enums.SvCmd.CancelConfirmation)
                {
                    MyLogManager.MyLoggers.AvLog2("Canceled");
                    ui("Canceled");
                }

                return;
            }

            MyLogManager.MyLoggers.AvLog2(dtoReceived?.Type.ToString());
            ui(dtoReceived?.Type.ToString());
        }

        /// <summary>
        /// Streams update progress: each ExecuteUpdateStatus string goes to ui until the string
        /// FINISHED arrives, which closes the connection.
        /// </summary>
        public void ExecuteUpdate(Action<string> ui)
        {
            Dto dto = new Dto(Enums.SvCmd.ExecuteUpdate);
            ClnTcpWriteMsg(OffuscationManager.DtoEncrypt(dto));
            string msg;
            while (true)
            {
                Dto dtoReceived = ListenForDto();
                msg = dtoReceived?.DataStr;
                switch (dtoReceived?.Type)
                {
                    case Enums.SvCmd.ExecuteUpdateStatus:
                        MyLogManager.MyLoggers.AvLog2("Update " + msg);
                        ui(msg);
                        if (msg == "FINISHED")
                        {
                            CloseCom();
                            return;
                        }
                        break;
                    // Any other type, including a failed read, still sends FINISHED to ui, so a ui
                    // waiting for that string stops in both outcomes. The connection is then
                    // closed and an internal error is reported.
                    default:
                        string debugMsg = string.Format("ExecuteUpdate received unexpected message '{0}' '{1}'",
                            dtoReceived?.Type, msg);
                        MyLogManager.MyLoggers.AvLog2Error(debugMsg + " -> EXIT");
                        ui("FINISHED");
                        CloseCom();
                        MyLogManager.MyLoggers.OnInternalError(debugMsg);
                        return;
                }
            }
        }

        /// <summary>
        /// Reads one framed message, decrypts it in place and decodes it as ASCII. The decrypt uses
        /// the counter after ClnTcpRead has counted this message. The decode must happen before the
        /// next read, because ClnTcpRead may move leftover bytes into this same array. Returns null
        /// on a failed read or an exception.
        /// </summary>
        public string ClnTcpReadMsg()
        {
            try
            {
                if (ClnTcpRead(out byte[] buffer, out int recvBytesStartingIdx, out int recvBytesCount))
                {
                    OffuscationManager.DecryptTcpMsg(ClientMsgCounter, TcpEncryptionKey, buffer,
                        recvBytesStartingIdx, recvBytesCount);
                    return Encoding.ASCII.GetString(buffer, recvBytesStartingIdx, recvBytesCount);
                }
                return null;
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.OnInternalError("ClnTcpReadMsg()", ex);
                return null;
            }
        }


        /// <summary>
        /// Returns one complete message as a window into recvBytesBuffer. A first byte of 1 to 255
        /// is the payload length, with the payload starting at index 1. A first byte of 0 is
        /// followed by a four-byte little-endian length, with the payload starting at index 5.
        /// Bytes beyond the payload are kept for the next call. The method returns false with a
        /// null buffer on an allocation failure, a closed connection, a fatal or repeated socket
        /// error, or any other exception.
        /// </summary>
        private bool ClnTcpRead(out byte[] recvBytesBuffer,
                                out int recvBytesStartingIdx,
                                out int recvBytesCount)
        {
            try
            {
                int reconnectionAttempts = 0;
                const int maxReconnectionAttempts = Variables.ClnTcpRead_MaxRetries;

                int recvBytesOffset = 0;

                // Leftover bytes from the previous call are moved to the front of the same array.
                // This overwrites the previously returned message, and the buffer then starts as
                // if those bytes had just been read.
                if (UnprocessedReceivedBytes != null)
                {
                    recvBytesBuffer = UnprocessedReceivedBytes;
                    Buffer.BlockCopy(recvBytesBuffer,
                        UnprocessedReceivedBytesIdx, recvBytesBuffer, 0, UnprocessedReceivedBytesCount);
                    recvBytesOffset = UnprocessedReceivedBytesCount;
                    UnprocessedReceivedBytes = null;
                    UnprocessedReceivedBytesIdx = 0;
                    UnprocessedReceivedBytesCount = 0;
                }
                else
                {
                    // Fresh buffer of the default size; it is grown below when a frame announces
                    // more data.
                    recvBytesBuffer = new byte[Variables.TcpBufferByteSize];
                }

                // With leftover bytes present, the loop tries to parse before reading, since they
                // may already hold a full message.
                bool hasReceivedSomething = recvBytesOffset > 0;
                bool isLenReady = false;
                int msgLen = 0;
                int msgLenStartIdx = 0;

                while (true)
                {
                    /// is there something in temporary buffer?
                    if (hasReceivedSomething)
                    {
                        if (!isLenReady)
                        {
                            /// here we read the 'prefix' which is the msgLen;
                            byte b = recvBytesBuffer[0];
                            if (b > 0)
                            {
                                msgLen = b;
                                isLenReady = true;
                                msgLenStartIdx = 1;
                            }
                            else
                            {
                                // A zero first byte needs five bytes before the length can be
                                // parsed; with fewer, the loop reads more and tries again.
                                if (recvBytesOffset >= 5)
                                {
                                    // Example: the bytes 00 2C 01 00 00 give 0x2C | 0x01<<8 = 300,
                                    // so the payload starts at index 5 and 305 bytes are needed in
                                    // total.
                                    msgLen = (recvBytesBuffer[1] << 00) |
                                             (recvBytesBuffer[2] << 08) |
                                             (recvBytesBuffer[3] << 16) |
                                             (recvBytesBuffer[4] << 24);
                                    isLenReady = true;
                                    msgLenStartIdx = 5;
                                }
                            }

                            if (isLenReady)
                            {
                                int lenNeeded = msgLenStartIdx + msgLen;
                                // Growing copies only the bytes received so far. A failed
                                // allocation fails the whole read and discards the partly received
                                // frame.
                                if (lenNeeded > recvBytesBuffer.Length)
                                {
                                    /// we have to make local buffer bigger
                                    string err = string.Empty;
                                    byte[] newBuff = null;
                                    try
                                    {
                                        newBuff = new byte[lenNeeded];
                                    }
                                    catch (Exception exAlloc)
                                    {
                                        err = "Exception: " + exAlloc.Message;
                                    }

                                    if (newBuff == null)
                                    {
                                        err = string.Format("Could not allocate {0} bytes", lenNeeded);
                                    }


                                    if (!string.IsNullOrEmpty(err))
                                    {
                                        MyLogManager.MyLoggers.AvLog2Error("Alloc error in ClnTcpRead: " + err);
                                        recvBytesBuffer = null;
                                        recvBytesStartingIdx = 0;
                                        recvBytesCount = 0;
                                        return false;
                                    }
                                    Buffer.BlockCopy(recvBytesBuffer, 0, newBuff, 0, recvBytesOffset);
                                    recvBytesBuffer = newBuff;
                                }
                            }
                        }

                        // The length is parsed once per message; later passes only test whether
                        // enough payload has arrived.
                        if (isLenReady && (recvBytesOffset - msgLenStartIdx) >= msgLen)
                        {
                            /// here the message is complete

                            if (recvBytesOffset - msgLenStartIdx > msgLen)
                            {
                                // Example in the one-byte form: 10 bytes received with a first
                                // byte of 6 give a payload at indexes 1 to 6, and 3 leftover bytes
                                // starting at index 7.
                                UnprocessedReceivedBytes = recvBytesBuffer;
                                UnprocessedReceivedBytesIdx = msgLenStartIdx + msgLen;
                                UnprocessedReceivedBytesCount = recvBytesOffset - UnprocessedReceivedBytesIdx;
                            }

                            recvBytesStartingIdx = msgLenStartIdx;
                            recvBytesCount = msgLen;

                            // Each returned message moves the shared counter, and ClnTcpReadMsg
                            // then decrypts with the new value.
                            Interlocked.Increment(ref ClientMsgCounter);
                            Interlocked.Increment(ref Variables.TcpClientStats.ReceivedMsgsEx);
                            return true;
                        }

                        hasReceivedSomething = false;
                    }

                    try
                    {
                        // Reads into the free tail of the buffer. The call blocks until data
                        // arrives, the connection closes or the read timeout expires.
                        int recvLen = _ns.Read(recvBytesBuffer, recvBytesOffset,
                            recvBytesBuffer.Length - recvBytesOffset);
                        if (recvLen > 0)
                        {
                            recvBytesOffset += recvLen;
                            hasReceivedSomething = true;
                            // Any data resets the error budget.
                            reconnectionAttempts = 0;
                        }
                        else
                        {
                            // Zero bytes from the blocking read means the service closed the
                            // connection: nothing more can arrive, so the read fails at once.
                            throw new Exception("ClnTcpRead() connection closed");
                        }
                    }
                    catch (SocketException se)
                    {
                        // Only SocketExceptions reach this handler. Exceptions thrown from it skip
                        // the sibling catch below and go straight to the outer catch, which
                        // returns false.
                        MyLogManager.MyLoggers.AvLog2Warn("ClnTcpRead()", se);
                        switch (se.SocketErrorCode)
                        {
                            // These codes are treated as fatal and end the read at once.
                            case SocketError.SocketError:
                            case SocketError.OperationAborted:
                            case SocketError.Interrupted:
                            case SocketError.AccessDenied:
                            case SocketError.Fault:
                            case SocketError.InvalidArgument:
                            case SocketError.NotSocket:
                            case SocketError.DestinationAddressRequired:
                            case SocketError.MessageSize:
                            case SocketError.ProtocolType:
                            case SocketError.ProtocolOption:
                            case SocketError.ProtocolNotSupported:
                            case SocketError.SocketNotSupported:
                            case SocketError.OperationNotSupported:
                            case SocketError.ProtocolFamilyNotSupported:
                            case SocketError.AddressFamilyNotSupported:
                            case SocketError.AddressAlreadyInUse:
                            case SocketError.AddressNotAvailable:
                            case SocketError.NetworkDown:
                            case SocketError.NetworkUnreachable:
                            case SocketError.NetworkReset:
                            case SocketError.ConnectionAborted:
                            case SocketError.ConnectionReset:
                            case SocketError.NotConnected:
                            case SocketError.Shutdown:
                            case SocketError.ConnectionRefused:
                            case SocketError.HostDown:
                            case SocketError.HostUnreachable:
                            case SocketError.SystemNotReady:
                            case SocketError.VersionNotSupported:
                            case SocketError.NotInitialized:
                            case SocketError.Disconnecting:
                            case SocketError.TypeNotFound:
                            case SocketError.HostNotFound:
                            case SocketError.NoRecovery:
                            case SocketError.NoData:
                                throw new Exception(string.Format("ClnTcpRead Exception {0}-{1}-{2} {3}", se.ErrorCode,
                                    se.SocketErrorCode, se.NativeErrorCode, se.Message));

                            // These codes are retried after a 5 ms pause. The count resets
                            // whenever data arrives, so only consecutive failures add up: with a
                            // limit of 3, the fourth failure in a row throws.
                            case SocketError.IOPending:
                            case SocketError.TooManyOpenSockets:
                            case SocketError.WouldBlock:
                            case SocketError.InProgress:
                            case SocketError.AlreadyInProgress:
                            case SocketError.NoBufferSpaceAvailable:
                            case SocketError.TimedOut:
                            case SocketError.ProcessLimit:
                            case SocketError.TryAgain:
                                MyLogManager.MyLoggers.AvLog2Warn(
                                    string.Format("ClnTcpRead {0}-{1}-{2}", se.ErrorCode, se.SocketErrorCode,
                                        se.NativeErrorCode), se);
                                if (++reconnectionAttempts > maxReconnectionAttempts)
                                {
                                    throw new Exception(string.Format("ClnTcpRead abort after {0} errors", maxReconnectionAttempts));
                                }
                                break;

                            // Codes not listed above are logged as internal errors but share the
                            // same retry budget.
                            default:
                                MyLogManager.MyLoggers.OnInternalError(
                                    string.Format("ClnTcpRead() --> {0}-{1}-{2}", se.ErrorCode, se.SocketErrorCode, se.NativeErrorCode),
                                    se);
                                if (++reconnectionAttempts > maxReconnectionAttempts)
                                {
                                    throw new Exception(string.Format("ClnTcpRead abort after {0} errors", maxReconnectionAttempts));
                                }
                                break;
                        }
                        Thread.Sleep(5);
                    }
                    catch (Exception ex)
                    {
                        // Catches the closed-connection exception above and any non-socket
                        // exception from Read, logs it and rethrows it to the outer catch.
                        MyLogManager.MyLoggers.AvLog2Error("Cln-Read()", ex);
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure ends here with the out values cleared, so callers only need to
                // check the bool.
                MyLogManager.MyLoggers.AvLogError("CTcpRead()", ex);
                recvBytesBuffer = null;
                recvBytesStartingIdx = 0;
                recvBytesCount = 0;
                return false;
            }
        }

        /// <summary>
        /// Returns null for a failed read and also for an empty message, so the empty reply that
        /// Init maps to ChallengeMismatch cannot be told apart here.
        /// </summary>
        private Dto ListenForDto()
        {
            string s = ClnTcpReadMsg();
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }
            return OffuscationManager.DtoDecrypt(s);
        }



        /// <summary>
        /// Clearing the leftover fields keeps a later ClnTcpRead from parsing stale bytes from this
        /// connection; the stream is then closed before the client.
        /// </summary>
        public void CloseCom()
        {
            UnprocessedReceivedBytes = null;
            UnprocessedReceivedBytesIdx = 0;
            UnprocessedReceivedBytesCount = 0;
            _ns.Close();
            _server.Close();
        }

        public bool IsConnectionOpen()
        {
            return _server.Connected;
        }
    }
}
