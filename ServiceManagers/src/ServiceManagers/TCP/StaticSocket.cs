/*
 * Moves length-prefixed messages over the Socket held in a TcpSessionContext. SrvTcpWrite sends a
 * whole byte frame, looping over partial sends and retrying transient socket errors.
 * SrvTcpWriteMsg encrypts text with the session key and message counter, frames it with
 * BuildTcpMsg and sends it. SrvTcpRead collects bytes until one frame is complete and keeps any
 * surplus in the context for the next call; SrvTcpReadMsg decrypts that payload into text.
 * ServerMsgCounter goes up by one for every message sent or received and is passed to encryption
 * and decryption, so its value depends on the order of all reads and writes on a session.
 */
using GlobalStuff;
using GlobalStuff.ComBasic;

using MyLogManager;

using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;


namespace ServiceManagers.TCP
{
    /// <summary>
    /// Holds only static helpers; all per-connection state lives in the TcpSessionContext passed to
    /// each call.
    /// </summary>
    public class StaticSocket
    {
        /// <summary>
        /// Per-connection state shared by the read and write helpers; the object is also the lock
        /// that keeps concurrent writes, and the counter read for encryption, from interleaving.
        /// </summary>
        public class TcpSessionContext
        {
            public Socket socket;

            /// <summary>
            /// Bytes that arrived after the last returned frame: the array, the offset of the first
            /// unused byte, and how many bytes follow it. A null array means nothing is pending;
            /// SrvTcpRead takes these and clears them at its start.
            /// </summary>
            public byte[] UnprocessedReceivedBytes;
            public int UnprocessedReceivedBytesIdx;
            public int UnprocessedReceivedBytesCount;

            /// <summary>
            /// Incremented with Interlocked once per sent and once per received message;
            /// SrvTcpWriteMsg and SrvTcpReadMsg pass it to encryption and decryption.
            /// </summary>
            public int ServerMsgCounter;
            /// <summary>
            /// Passed unchanged to encryption and decryption of every message on this session.
            /// </summary>
            public byte[] TcpEncryptionKey;

            public TcpSessionContext(Socket _socket)
            {
                socket = _socket;
            }
        }

        /// <summary>
        /// Sends every byte of data, looping over partial sends. Any failure ends in the catch at
        /// the bottom, which logs it and returns normally, so callers see neither an exception nor
        /// a status.
        /// </summary>
        public static void SrvTcpWrite(byte[] data, TcpSessionContext ctx)
        {
            try
            {
                // A null context, null socket or disconnected socket is logged and skipped without
                // counting a message.
                if (ctx.IsSocketConnected() == false)
                {
                    MyLoggers.AvLog2Warn("SrvTcpWrite() on disconnected socket");
                    return;
                }

                int bytesToWrite = data.Length;

                // Held across the whole loop so that two threads writing to one session cannot mix
                // their bytes in the stream.
                lock (ctx)
                {
                    int sentBytes = 0;
                    int exCtr = 0;

                    while (sentBytes < bytesToWrite)
                    {
                        try
                        {
                            // Each try sends from the first unsent byte. If EndSend reports 1000
                            // of 4000 bytes, the next pass starts at offset 1000 with 3000 bytes
                            // left.
                            IAsyncResult ar = ctx.socket.BeginSend(data, sentBytes, bytesToWrite - sentBytes, SocketFlags.None, null, null);
                            // The timeout throws a plain Exception, not a SocketException, so it
                            // skips the retry handling below and goes straight to the outer catch.
                            if (!ar.AsyncWaitHandle.WaitOne(Variables.TcpTimeout))
                            {
                                throw new Exception(String.Format("Write Socket operation has timed out after {0:F0} ms", Variables.TcpTimeout.TotalMilliseconds));
                            }
                            sentBytes += ctx.socket.EndSend(ar);
                            // Reset after any progress, so both retry limits count consecutive
                            // errors only.
                            exCtr = 0;
                        }
                        catch (SocketException ex)
                        {
                            // Codes in the first group abort the write at once. The second group
                            // is treated as transient and retried after 5 ms, up to
                            // SrvTcpWrite_MaxRetries. Any other code is logged as an internal
                            // error and retried under its own limit, SrvTcpWrite_MaxRetries2.
                            switch (ex.SocketErrorCode)
                            {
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
                                    throw new Exception(String.Format("SrvTcpWrite Exception {0}-{1}-{2} {3}", ex.ErrorCode, ex.SocketErrorCode, ex.NativeErrorCode, ex.Message));
                                case SocketError.IOPending:
                                case SocketError.TooManyOpenSockets:
                                case SocketError.WouldBlock:
                                case SocketError.InProgress:
                                case SocketError.AlreadyInProgress:
                                case SocketError.NoBufferSpaceAvailable:
                                case SocketError.TimedOut:
                                case SocketError.ProcessLimit:
                                case SocketError.TryAgain:
                                    // temporary problems
                                    MyLoggers.AvLog2Warn(String.Format("SrvTcpWrite {0}-{1}-{2}", ex.ErrorCode, ex.SocketErrorCode, ex.NativeErrorCode), ex);
                                    // Pre-increment: with a limit of 3, the fourth consecutive
                                    // error aborts.
                                    if (++exCtr > Variables.SrvTcpWrite_MaxRetries)
                                    {
                                        throw new Exception(String.Format("SrvTcpWrite abort after {0} errors", Variables.SrvTcpWrite_MaxRetries));
                                    }

                                    // delay before retrying
                                    Thread.Sleep(5);
                                    break;
                                default:
                                    MyLoggers.OnInternalError(String.Format("SrvTcpWrite({0} bytes: {1}) --> {2}-{3}-{4}",
                                        data?.Length, Util.ByteArrayToHexStr(data, 32), ex.ErrorCode, ex.SocketErrorCode, ex.NativeErrorCode), ex);
                                    if (++exCtr > Variables.SrvTcpWrite_MaxRetries2)
                                    {
                                        throw new Exception(String.Format("SrvTcpWrite abort after {0} errors", Variables.SrvTcpWrite_MaxRetries2));
                                    }

                                    // delay before retrying
                                    Thread.Sleep(5);
                                    break;
                            }  // switch (ex.SocketErrorCode)
                        }  // catch (SocketException ex)
                    }  // while (sentBytes < bytesToWrite)
                }  //  lock (ctx)

                // Counted only after the whole frame has gone out; a write that threw never
                // reaches this point.
                Interlocked.Increment(ref ctx.ServerMsgCounter);
                // Shared across all sessions, hence the Interlocked update.
                Interlocked.Increment(ref Variables.TcpServerStats.SentMsgsEx);
            }
            catch (Exception ex)
            {
                MyLoggers.OnInternalError(String.Format("SrvTcpWrite({0} bytes: {1})", data?.Length, Util.ByteArrayToHexStr(data, 32)), ex);
            }
        }

        /// <summary>
        /// The text is encrypted with the counter value from before this send and then framed by
        /// BuildTcpMsg; SrvTcpWrite adds one after sending, so the next message is encrypted with
        /// the next value.
        /// </summary>
        public static void SrvTcpWriteMsg(string text, TcpSessionContext ctx)
        {
            if (ctx.IsSocketConnected() == false)
            {
                MyLoggers.AvLog2Warn("SrvTcpWriteMsg() on disconnected socket");
                return;
            }
            // The counter is read under the writer's lock (SrvTcpWrite takes the same lock again),
            // so concurrent senders each encrypt with their own value, in the order they are sent.
            lock (ctx)
            {
                byte[] rawData = OffuscationManager.EncryptTcpMsg(ctx.ServerMsgCounter, ctx.TcpEncryptionKey, text);
                byte[] msgData = OffuscationManager.BuildTcpMsg(rawData);
                SrvTcpWrite(msgData, ctx);
            }
        }

        /// <summary>
        /// Turns dto into a string with DtoEncrypt and sends it through the text overload, so it
        /// uses the same encryption, framing and counter.
        /// </summary>
        public static void SrvTcpWriteMsg(Dto dto, TcpSessionContext ctx)
        {
            SrvTcpWriteMsg(OffuscationManager.DtoEncrypt(dto), ctx);
        }

        /// <summary>
        /// On success, recvBytesBuffer holds one frame, and its payload starts at
        /// recvBytesStartingIdx and runs for recvBytesCount bytes, header excluded. On failure the
        /// outs are null, 0 and 0 and the result is false. The returned array can be the one kept
        /// as pending bytes in ctx, which the next call shifts in place, so the payload must be
        /// used before reading again.
        /// </summary>
        public static bool SrvTcpRead(out byte[] recvBytesBuffer, out int recvBytesStartingIdx, out int recvBytesCount, TcpSessionContext ctx)
        {
            try
            {
                if (ctx.IsSocketConnected() == false)
                {
                    MyLoggers.AvLog2Warn("SrvTcpRead() on disconnected socket");
                    recvBytesBuffer = null;
                    recvBytesStartingIdx = 0;
                    recvBytesCount = 0;
                    return false;
                }

                int totalBytesRead = 0;
                // Leftover bytes from the previous call are moved to the front of their own array
                // and parsed before the socket is touched, so a frame already received is returned
                // without any socket read.
                if (ctx.UnprocessedReceivedBytes != null)
                {
                    recvBytesBuffer = ctx.UnprocessedReceivedBytes;
                    Buffer.BlockCopy(recvBytesBuffer, ctx.UnprocessedReceivedBytesIdx,
                        recvBytesBuffer, 0, ctx.UnprocessedReceivedBytesCount);
                    totalBytesRead = ctx.UnprocessedReceivedBytesCount;
                    ctx.UnprocessedReceivedBytes = null; ctx.UnprocessedReceivedBytesIdx = 0; ctx.UnprocessedReceivedBytesCount = 0;
                }
                else
                {
                    // No leftover bytes: starts with a fresh buffer of TcpBufferByteSize bytes,
                    // which may be replaced by a larger one below.
                    recvBytesBuffer = new byte[Variables.TcpBufferByteSize];
                }
                // exCtr counts consecutive socket errors. mustRead starts true only when leftover
                // bytes exist, so parsing runs first; otherwise the loop goes straight to the
                // socket read.
                int exCtr = 0;

                // define msg boundaries
                bool mustRead = totalBytesRead > 0;
                bool msgBoundariesFound = false;
                int msgSize = 0;
                int msgProtocolHeadersize = 0;

                while (true)
                {
                    if (mustRead)
                    {

                        if (msgBoundariesFound == false)
                        {
                            // get msg size
                            msgSize = recvBytesBuffer[0];
                            // A nonzero first byte is itself the payload length (1 to 255) after a
                            // 1-byte header: 03 41 42 43 is a 3-byte payload at offset 1. A zero
                            // first byte means the length follows as 4 little-endian bytes, for a
                            // 5-byte header.
                            if (msgSize > 0)             // small msg on 1 byte
                            {
                                msgBoundariesFound = true;
                                msgProtocolHeadersize = 1;
                            }
                            else if (totalBytesRead >= 5)      // large msg on 4+1
                            {
                                // Example: 00 2C 01 00 00 gives 0x2C + (0x01 << 8) = 300. Until 5
                                // bytes are in, the size stays unknown and the loop reads more.
                                msgSize = (
                                        recvBytesBuffer[1]
                                    + (recvBytesBuffer[2] << 8)
                                    + (recvBytesBuffer[3] << 16)
                                    + (recvBytesBuffer[4] << 24)
                                    );
                                msgBoundariesFound = true;
                                msgProtocolHeadersize = 1 + 4;
                            }  // if (recvBytesBuffer[0] > 0)

                            // A top byte of 0x80 or more makes the sum negative; for example, 00
                            // 00 00 00 80 gives int.MinValue. Such sizes, and sizes whose header
                            // plus payload would overflow an int, end the read as failed.
                            if (msgBoundariesFound && (msgSize < 0 || msgSize > int.MaxValue - msgProtocolHeadersize))
                            {
                                MyLoggers.AvLog2Error(String.Format("Invalid msg size in SrvTcpRead: {0}", msgSize));
                                recvBytesBuffer = null;
                                recvBytesStartingIdx = 0;
                                recvBytesCount = 0;
                                return false;
                            }
                        }

                        // check buffer realloc: grow only as data actually arrives
                        if (msgBoundariesFound)
                        {
                            int neededBufferSize = msgProtocolHeadersize + msgSize;
                            // The buffer grows only when it is full and the frame needs more room,
                            // and at most doubles each time, so memory follows the bytes actually
                            // received rather than the size the header claims. Example: a
                            // 4096-byte buffer and a frame needing 10 000 bytes grows to 8192 once
                            // 4096 bytes are in, then to 10 000 once 8192 are in.
                            if (neededBufferSize > recvBytesBuffer.Length && totalBytesRead >= recvBytesBuffer.Length)
                            {
                                int newBufferSize = (int)Math.Min((long)neededBufferSize, (long)recvBytesBuffer.Length * 2);
                                String allocError = String.Empty;
                                byte[] tmp = null;
                                // An allocation failure becomes a logged error and a false result
                                // instead of an exception.
                                try
                                {
                                    tmp = new byte[newBufferSize];
                                }
                                catch (Exception allocEx)
                                {
                                    allocError = "Exception: " + allocEx.Message;
                                }
                                if (tmp == null)
                                {
                                    allocError = String.Format("Could not allocate {0} bytes", newBufferSize);
                                }
                                if (!String.IsNullOrEmpty(allocError))
                                {
                                    MyLoggers.AvLog2Error("Alloc in SrvTcpRead: " + allocError);
                                    recvBytesBuffer = null;
                                    recvBytesStartingIdx = 0;
                                    recvBytesCount = 0;
                                    return false;
                                }
                                // Only the totalBytesRead valid bytes are copied; later reads fill
                                // the rest of the new buffer.
                                Buffer.BlockCopy(recvBytesBuffer, 0, tmp, 0, totalBytesRead);
                                recvBytesBuffer = tmp;
                            }
                        }

                        // The frame is complete once the bytes after the header reach msgSize.
                        // Example: with a 1-byte header, msgSize 3 and 6 bytes read, the payload
                        // is bytes 1 to 3 and bytes 4 to 5 are surplus.
                        if (msgBoundariesFound && ((totalBytesRead - msgProtocolHeadersize) >= msgSize))  // read buffer complete
                        {
                            // store spares
                            if (totalBytesRead - msgProtocolHeadersize > msgSize)
                            {
                                // Surplus bytes belong to the next frame; the same array is kept
                                // and only the offset and count are recorded. In the example, Idx
                                // = 1 + 3 = 4 and Count = 6 - 4 = 2.
                                ctx.UnprocessedReceivedBytes = recvBytesBuffer;
                                ctx.UnprocessedReceivedBytesIdx = msgProtocolHeadersize + msgSize;
                                ctx.UnprocessedReceivedBytesCount = totalBytesRead - ctx.UnprocessedReceivedBytesIdx;
                            }

                            recvBytesStartingIdx = msgProtocolHeadersize;
                            recvBytesCount = msgSize;

                            // A received frame advances the same counter as a sent one;
                            // SrvTcpReadMsg decrypts with the value after this increment.
                            Interlocked.Increment(ref ctx.ServerMsgCounter);
                            Interlocked.Increment(ref Variables.TcpServerStats.ReceivedMsgsEx);
                            return true;
                        }  // if (totalBytesRead >= (msgSize + msgProtocolHeadersize)) // read buffer complete

                        // need to read more data
                        mustRead = false;
                    }  // if (mustRead)

                    // The peek waits up to TcpTimeout for data without removing it, and the
                    // Receive that follows takes the bytes. Both fill the buffer from
                    // totalBytesRead to its end, so a full buffer must grow before the next read.
                    try
                    {
                        // peek for any available data
                        IAsyncResult ar1 = ctx.socket.BeginReceive(recvBytesBuffer, totalBytesRead,
                            recvBytesBuffer.Length - totalBytesRead, SocketFlags.Peek, null, null);
                        // A timeout throws a plain Exception, which bypasses the SocketException
                        // retries and ends the read as failed through the outer catch.
                        if (!ar1.AsyncWaitHandle.WaitOne(Variables.TcpTimeout))
                        {
                            throw new Exception(String.Format("Read Socket operation has timed out after {0:F0} ms", Variables.TcpTimeout.TotalMilliseconds));
                        }
                        int peekedBytesCount = ctx.socket.EndReceive(ar1);

                        // retrieve the peeked data
                        int readBytesCount = ctx.socket.Receive(recvBytesBuffer, totalBytesRead,
                            recvBytesBuffer.Length - totalBytesRead, SocketFlags.None);

                        // Any data resets the error count and sends the loop back to parsing,
                        // which retries the header and completeness checks with the new total.
                        if (readBytesCount > 0)
                        {
                            totalBytesRead += readBytesCount;
                            mustRead = true;
                            exCtr = 0;
                        }
                        else
                        {
                            // A zero-byte read means the peer closed the connection: the message
                            // can never be completed, so the read ends as failed.
                            throw new Exception("SrvTcpRead: connection closed by the peer");
                        }

                    }
                    catch (SocketException ex)
                    {
                        MyLoggers.AvLog2Warn("ServiceManagers.TCP.StaticSocket.TcpRead()", ex);
                        // Uses the same three-way split as SrvTcpWrite, with SrvTcpRead_MaxRetries
                        // and SrvTcpRead_MaxRetries2 as the limits; a retried error loops back to
                        // the peek because mustRead is still false.
                        switch (ex.SocketErrorCode)
                        {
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
                                throw new Exception(String.Format("SrvTcpRead Exception {0}-{1}-{2} {3}", ex.ErrorCode, ex.SocketErrorCode, ex.NativeErrorCode, ex.Message));
                            case SocketError.IOPending:
                            case SocketError.TooManyOpenSockets:
                            case SocketError.WouldBlock:
                            case SocketError.InProgress:
                            case SocketError.AlreadyInProgress:
                            case SocketError.NoBufferSpaceAvailable:
                            case SocketError.TimedOut:
                            case SocketError.ProcessLimit:
                            case SocketError.TryAgain:
                                // temporary problems
                                MyLoggers.AvLog2Warn(String.Format("SrvTcpRead {0}-{1}-{2}", ex.ErrorCode, ex.SocketErrorCode, ex.NativeErrorCode), ex);
                                if (++exCtr > Variables.SrvTcpRead_MaxRetries)
                                {
                                    throw new Exception(String.Format("SrvTcpRead abort after {0} errors", Variables.SrvTcpRead_MaxRetries));
                                }

                                // delay before retrying
                                Thread.Sleep(5);
                                break;
                            default:
                                MyLoggers.OnInternalError(String.Format("SrvTcpRead() --> {0}-{1}-{2}",
                                    ex.ErrorCode, ex.SocketErrorCode, ex.NativeErrorCode), ex);
                                if (++exCtr > Variables.SrvTcpRead_MaxRetries2)
                                {
                                    throw new Exception(String.Format("SrvTcpRead abort after {0} errors", Variables.SrvTcpRead_MaxRetries2));
                                }

                                // delay before retrying
                                Thread.Sleep(5);
                                break;
                        }  // switch (ex.SocketErrorCode)
                    }  // catch (SocketException ex)
                }  // while (true) 
            }
            catch (Exception ex)
            {
                // Every thrown failure ends here, including timeouts, a closed peer and aborted
                // retries: it is logged, the outs are cleared and false is returned.
                MyLoggers.AvLog2Error("SrvTcpRead()", ex);
                recvBytesBuffer = null;
                recvBytesStartingIdx = 0;
                recvBytesCount = 0;
                return false;
            }
        }

        /// <summary>
        /// Returns the decrypted payload as text, or null when no frame could be read or decryption
        /// threw.
        /// </summary>
        public static string SrvTcpReadMsg(TcpSessionContext ctx)
        {
            try
            {
                if (SrvTcpRead(out var recvBytesBuffer, out var recvBytesStartingIdx, out var recvBytesCount, ctx))
                {
                    // Called with the counter already advanced by SrvTcpRead for this frame, and
                    // only on the payload range of the buffer.
                    OffuscationManager.DecryptTcpMsg(ctx.ServerMsgCounter, ctx.TcpEncryptionKey, recvBytesBuffer, recvBytesStartingIdx, recvBytesCount);
                    // ASCII decoding maps any byte above 0x7F to '?'.
                    return System.Text.Encoding.ASCII.GetString(recvBytesBuffer, recvBytesStartingIdx, recvBytesCount);
                }
                else
                    return null;

            }
            catch (Exception ex)
            {
                MyLoggers.OnInternalError("SrvTcpReadMsg()", ex);
                return null;
            }
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// False for a null context or a null socket; otherwise it returns Socket.Connected, which
        /// reflects the state seen by the last socket operation, so a later send or read can still
        /// fail.
        /// </summary>
        public static bool IsSocketConnected(this StaticSocket.TcpSessionContext ctx)
        {
            return ctx != null && ctx.socket != null && ctx.socket.Connected;
        }
    }
}
