/*
 * Wraps one System.Net.Sockets.Socket behind the IMySocket interface, and nearly every member
 * forwards straight to that inner socket. The inner socket comes either from the constructor that
 * takes an existing Socket or from a parameterless construction followed by one of the Init
 * overloads. Accept and the Task-based AcceptAsync overloads wrap each accepted connection in a
 * new MySocket, so callers only deal with IMySocket. Dispose and the finalizer release the inner
 * socket, so the wrapper owns whatever socket it holds, including one handed to its constructor.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace LibUtils.Sockets
{
    public class MySocket : IMySocket
    {
        /// <summary>
        /// Leaves m_socket null, so Init must run before any member other than Dispose; until then
        /// those members throw NullReferenceException on the null field.
        /// </summary>
        public MySocket()
        {
        }

        /// <summary>
        /// Takes ownership of the given socket: disposing or finalizing this wrapper disposes it
        /// too. Accept and AcceptAsync use this constructor for each connection they return.
        /// </summary>
        public MySocket(Socket pParentSocket)
        {
            m_socket = pParentSocket;
        }

        /// <summary>
        /// Leaves the address family to the Socket(SocketType, ProtocolType) constructor. Although
        /// the method is async, it has no await, so the socket is created synchronously and the
        /// returned task is already complete; a constructor exception is stored in that task rather
        /// than thrown at the call.
        /// </summary>
        public async Task Init(SocketType socketType,
            ProtocolType protocolType)
        {
            m_socket = new Socket(socketType, protocolType);

            return;
        }

        /// <summary>
        /// Same synchronous, already-completed pattern as the other Init overload, with the address
        /// family given explicitly. Calling Init again replaces m_socket without disposing the
        /// socket it held before.
        /// </summary>
        public async Task Init(AddressFamily addressFamily, SocketType socketType,
            ProtocolType protocolType)
        {
            m_socket = new Socket(addressFamily, socketType, protocolType);

            return;
        }

        /// <summary>
        /// Runs Dispose when the wrapper is collected, closing the inner socket.
        /// </summary>
        ~MySocket()
        {
            Dispose();
        }

        public int Available
        {
            get { return m_socket.Available; }
        }

        public bool Blocking
        {
            get { return m_socket.Blocking; }
            set { m_socket.Blocking = value; }
        }

        public bool Connected
        {
            get
            {
                return m_socket.Connected;
            }
        }

        public bool DontFragment
        {
            get { return m_socket.DontFragment; }
            set { m_socket.DontFragment = value; }
        }

        public bool DualMode
        {
            get { return m_socket.DualMode; }
            set { m_socket.DualMode = value; }
        }

        public bool EnableBroadcast
        {
            get { return m_socket.EnableBroadcast; }
            set { m_socket.EnableBroadcast = value; }
        }

        public bool ExclusiveAddressUse
        {
            get { return m_socket.ExclusiveAddressUse; }
            set { m_socket.ExclusiveAddressUse = value; }
        }

        public bool IsBound
        {
            get { return m_socket.IsBound; }
        }

        public EndPoint LocalEndPoint
        {
            get
            {
                return m_socket.LocalEndPoint;
            }
        }

        public AddressFamily AddressFamily
        {
            get
            {
                return m_socket.AddressFamily;
            }
        }

        public bool MulticastLoopback
        {
            get { return m_socket.MulticastLoopback; }
            set { m_socket.MulticastLoopback = value; }
        }

        public bool NoDelay
        {
            get { return m_socket.NoDelay; }
            set { m_socket.NoDelay = value; }
        }

        public ProtocolType ProtocolType
        {
            get
            {
                return m_socket.ProtocolType;
            }
        }

        public int ReceiveBufferSize
        {
            get { return m_socket.ReceiveBufferSize; }
            set { m_socket.ReceiveBufferSize = value; }
        }

        /// <summary>
        /// Value is in milliseconds and is passed through unchanged to the inner socket.
        /// </summary>
        public int ReceiveTimeout
        {
            get { return m_socket.ReceiveTimeout; }
            set { m_socket.ReceiveTimeout = value; }
        }

        public EndPoint RemoteEndPoint
        {
            get
            {
                return m_socket.RemoteEndPoint;
            }
        }

        public int SendBufferSize
        {
            get { return m_socket.SendBufferSize; }
            set { m_socket.SendBufferSize = value; }
        }

        public int SendTimeout
        {
            get { return m_socket.SendTimeout; }
            set { m_socket.SendTimeout = value; }
        }

        /// <summary>
        /// Returns and accepts the LingerOption object directly, with no copy made here.
        /// </summary>
        public LingerOption LingerState
        {
            get { return m_socket.LingerState; }
            set { m_socket.LingerState = value; }
        }

        public SocketType SocketType
        {
            get
            {
                return m_socket.SocketType;
            }
        }

        /// <summary>
        /// Time-to-live for outgoing IP packets, forwarded as a short.
        /// </summary>
        public short Ttl
        {
            get { return m_socket.Ttl; }
            set { m_socket.Ttl = value; }
        }

        /// <summary>
        /// Blocks until a connection arrives, then wraps the new socket in its own MySocket, which
        /// becomes responsible for disposing it.
        /// </summary>
        public IMySocket Accept()
        {
            return new MySocket(m_socket.Accept());
        }

        /// <summary>
        /// Event-args form: a true result means the operation is pending and the Completed event of
        /// e will fire; false means it finished synchronously and e already holds the result.
        /// </summary>
        public bool AcceptAsync(SocketAsyncEventArgs e)
        {
            return m_socket.AcceptAsync(e);
        }

        /// <summary>
        /// Async in signature only: Bind runs synchronously and any exception ends up in the
        /// returned completed task, so callers must await it to observe a failure.
        /// </summary>
        public async Task Bind(EndPoint localEP)
        {
            m_socket.Bind(localEP);

            return;
        }

        /// <summary>
        /// The Connect overloads block until the connection is made or fails, and only choose which
        /// inner Connect overload to call.
        /// </summary>
        public void Connect(IPAddress[] addresses, int port)
        {
            m_socket.Connect(addresses, port);
        }

        public void Connect(string host, int port)
        {
            m_socket.Connect(host, port);
        }

        public void Connect(EndPoint remoteEP)
        {
            m_socket.Connect(remoteEP);
        }

        public void Connect(IPAddress address, int port)
        {
            m_socket.Connect(address, port);
        }

        public bool ConnectAsync(SocketAsyncEventArgs e)
        {
            return m_socket.ConnectAsync(e);
        }

        /// <summary>
        /// Fills the caller's optionValue array in place, while the next two overloads return a new
        /// array or a boxed value.
        /// </summary>
        public void GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, Byte[] optionValue)
        {
            m_socket.GetSocketOption(optionLevel, optionName, optionValue);
        }

        public byte[] GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionLength)
        {
            return m_socket.GetSocketOption(optionLevel, optionName, optionLength);
        }

        public object GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName)
        {
            return m_socket.GetSocketOption(optionLevel, optionName);
        }

        /// <summary>
        /// Returns the byte count of optionOutValue written by the inner IOControl; the next
        /// overload takes the enum form of the control code.
        /// </summary>
        public int IOControl(int ioControlCode, byte[] optionInValue, byte[] optionOutValue)
        {
            return m_socket.IOControl(ioControlCode, optionInValue, optionOutValue);
        }

        public int IOControl(IOControlCode ioControlCode, byte[] optionInValue, byte[] optionOutValue)
        {
            return m_socket.IOControl(ioControlCode, optionInValue, optionOutValue);
        }

        /// <summary>
        /// Runs synchronously despite returning a Task, so the socket is already listening when the
        /// call returns, before any await.
        /// </summary>
        public async Task Listen(int backlog)
        {
            m_socket.Listen(backlog);

            return;
        }

        /// <summary>
        /// A negative microSeconds value waits indefinitely; mode selects whether readability,
        /// writability or an error is tested.
        /// </summary>
        public bool Poll(int microSeconds, SelectMode mode)
        {
            return m_socket.Poll(microSeconds, mode);
        }

        /// <summary>
        /// Uses the Socket.Receive overload with an out SocketError, which reports socket-level
        /// failures in Item2 instead of throwing SocketException; Item1 is the byte count. The
        /// receive itself blocks before the completed task is returned, e.g. a read of 512 bytes
        /// that succeeds yields (512, Success).
        /// </summary>
        public async Task<Tuple<int, SocketError>> Receive(byte[] buffer, int offset, int size,
            SocketFlags socketFlags)
        {
            SocketError socketError;

            return new Tuple<int, SocketError>(m_socket.Receive(buffer, offset,
                size,
                socketFlags,
                out socketError),
                socketError);
        }

        public int Receive(byte[] buffer, int size, SocketFlags socketFlags)
        {
            return m_socket.Receive(buffer, size, socketFlags);
        }

        public int Receive(byte[] buffer, SocketFlags socketFlags)
        {
            return m_socket.Receive(buffer, socketFlags);
        }

        /// <summary>
        /// Like the tuple-returning Receive, this reports failures through errorCode rather than by
        /// exception, but returns the count directly.
        /// </summary>
        public int Receive(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags,
            out SocketError errorCode)
        {
            return m_socket.Receive(buffers, socketFlags, out errorCode);
        }

        public int Receive(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags)
        {
            return m_socket.Receive(buffers, socketFlags);
        }

        public int Receive(IList<ArraySegment<byte>> buffers)
        {
            return m_socket.Receive(buffers);
        }

        public int Receive(byte[] buffer)
        {
            return m_socket.Receive(buffer);
        }

        public bool ReceiveAsync(SocketAsyncEventArgs e)
        {
            return m_socket.ReceiveAsync(e);
        }

        /// <summary>
        /// On return, remoteEP is replaced with the endpoint the datagram came from; the same holds
        /// for each ReceiveFrom overload.
        /// </summary>
        public int ReceiveFrom(byte[] buffer, SocketFlags socketFlags, ref EndPoint remoteEP)
        {
            return m_socket.ReceiveFrom(buffer, socketFlags, ref remoteEP);
        }

        public int ReceiveFrom(byte[] buffer, ref EndPoint remoteEP)
        {
            return m_socket.ReceiveFrom(buffer, ref remoteEP);
        }

        public int ReceiveFrom(byte[] buffer, int size, SocketFlags socketFlags, ref EndPoint remoteEP)
        {
            return m_socket.ReceiveFrom(buffer, size, socketFlags, ref remoteEP);
        }

        public int ReceiveFrom(byte[] buffer, int offset, int size,
            SocketFlags socketFlags, ref EndPoint remoteEP)
        {
            return m_socket.ReceiveFrom(buffer, offset, size,
                socketFlags, ref remoteEP);
        }

        public bool ReceiveFromAsync(SocketAsyncEventArgs e)
        {
            return m_socket.ReceiveFromAsync(e);
        }

        /// <summary>
        /// Both socketFlags and remoteEP are updated by the inner call, and ipPacketInformation
        /// carries the destination address and interface of the packet.
        /// </summary>
        public int ReceiveMessageFrom(byte[] buffer, int offset, int size,
            ref SocketFlags socketFlags, ref EndPoint remoteEP,
            out IPPacketInformation ipPacketInformation)
        {
            return m_socket.ReceiveMessageFrom(buffer, offset, size,
                ref socketFlags, ref remoteEP,
                out ipPacketInformation);
        }

        public bool ReceiveMessageFromAsync(SocketAsyncEventArgs e)
        {
            return m_socket.ReceiveMessageFromAsync(e);
        }

        public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            return m_socket.Send(buffer, offset, size, socketFlags);
        }

        /// <summary>
        /// The only Send exposed as a Task; the send still blocks in the call and the count is
        /// wrapped in an already-completed task.
        /// </summary>
        public async Task<int> Send(byte[] buffer)
        {
            return m_socket.Send(buffer);
        }

        /// <summary>
        /// Failures come back through errorCode instead of an exception, matching the
        /// tuple-returning Receive.
        /// </summary>
        public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags,
            out SocketError errorCode)
        {
            return m_socket.Send(buffer, offset, size, socketFlags,
                out errorCode);
        }

        public int Send(byte[] buffer, int size, SocketFlags socketFlags)
        {
            return m_socket.Send(buffer, size, socketFlags);
        }

        public int Send(byte[] buffer, SocketFlags socketFlags)
        {
            return m_socket.Send(buffer, socketFlags);
        }

        public int Send(IList<ArraySegment<byte>> buffers)
        {
            return m_socket.Send(buffers);
        }

        /// <summary>
        /// Gathers all segments in buffers into one send; errors are reported through errorCode.
        /// </summary>
        public int Send(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags,
            out SocketError errorCode)
        {
            return m_socket.Send(buffers, socketFlags,
                out errorCode);
        }

        public int Send(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags)
        {
            return m_socket.Send(buffers, socketFlags);
        }

        public bool SendAsync(SocketAsyncEventArgs e)
        {
            return m_socket.SendAsync(e);
        }

        /// <summary>
        /// Uses the SendPacketsElements of e, which can mix buffers and files; the bool means the
        /// same as for the other event-args methods.
        /// </summary>
        public bool SendPacketsAsync(SocketAsyncEventArgs e)
        {
            return m_socket.SendPacketsAsync(e);
        }

        /// <summary>
        /// The SendTo overloads address each datagram to remoteEP and return the number of bytes
        /// sent.
        /// </summary>
        public int SendTo(byte[] buffer, SocketFlags socketFlags, EndPoint remoteEP)
        {
            return m_socket.SendTo(buffer, socketFlags, remoteEP);
        }

        public int SendTo(byte[] buffer, EndPoint remoteEP)
        {
            return m_socket.SendTo(buffer, remoteEP);
        }

        public int SendTo(byte[] buffer, int size, SocketFlags socketFlags, EndPoint remoteEP)
        {
            return m_socket.SendTo(buffer, size, socketFlags,
                remoteEP);
        }

        public int SendTo(byte[] buffer, int offset, int size,
            SocketFlags socketFlags, EndPoint remoteEP)
        {
            return m_socket.SendTo(buffer, offset, size, socketFlags,
                remoteEP);
        }

        public bool SendToAsync(SocketAsyncEventArgs e)
        {
            return m_socket.SendToAsync(e);
        }

        /// <summary>
        /// The four SetSocketOption overloads differ only in how the option value is typed before
        /// it reaches the inner socket.
        /// </summary>
        public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, bool optionValue)
        {
            m_socket.SetSocketOption(optionLevel, optionName, optionValue);
        }

        public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, Byte[] optionValue)
        {
            m_socket.SetSocketOption(optionLevel, optionName, optionValue);
        }

        public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, Int32 optionValue)
        {
            m_socket.SetSocketOption(optionLevel, optionName, optionValue);
        }

        public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, Object optionValue)
        {
            m_socket.SetSocketOption(optionLevel, optionName, optionValue);
        }

        /// <summary>
        /// Stops sending, receiving or both, without releasing the socket; Dispose is still needed
        /// afterwards.
        /// </summary>
        public void Shutdown(SocketShutdown how)
        {
            m_socket.Shutdown(how);
        }

        /// <summary>
        /// The null-conditional call makes this harmless on a wrapper that was never initialised.
        /// m_socket is not cleared, so later calls reach the same, already disposed socket.
        /// </summary>
        public void Dispose()
        {
            m_socket?.Dispose();
        }

        /// <summary>
        /// Awaits the inner accept, then wraps the new connection, so the returned task yields an
        /// IMySocket that owns it.
        /// </summary>
        public async Task<IMySocket> AcceptAsync()
        {
            return new MySocket(await m_socket.AcceptAsync());
        }

        /// <summary>
        /// Passes acceptSocket to the inner accept, and the accepted connection comes back wrapped
        /// in a new MySocket.
        /// </summary>
        public async Task<IMySocket> AcceptAsync(Socket acceptSocket)
        {
            return new MySocket(await m_socket.AcceptAsync(acceptSocket));
        }

        /// <summary>
        /// Unlike the async-marked methods, the Task-based ConnectAsync overloads return the inner
        /// task directly, so an exception thrown before that task exists reaches the caller at
        /// once.
        /// </summary>
        public Task ConnectAsync(EndPoint remoteEP)
        {
            return m_socket.ConnectAsync(remoteEP);
        }

        public Task ConnectAsync(IPAddress address, int port)
        {
            return m_socket.ConnectAsync(address, port);
        }

        public Task ConnectAsync(IPAddress[] addresses, int port)
        {
            return m_socket.ConnectAsync(addresses, port);
        }

        public Task ConnectAsync(string host, int port)
        {
            return m_socket.ConnectAsync(host, port);
        }

        /// <summary>
        /// Reads into the segment's range of its array; the task yields the byte count.
        /// </summary>
        public Task<int> ReceiveAsync(ArraySegment<byte> buffer,
            SocketFlags socketFlags)
        {
            return m_socket.ReceiveAsync(buffer, socketFlags);
        }

        public Task<int> ReceiveAsync(IList<ArraySegment<byte>> buffers,
            SocketFlags socketFlags)
        {
            return m_socket.ReceiveAsync(buffers, socketFlags);
        }

        /// <summary>
        /// The result carries both the byte count and the sender's endpoint, since no ref parameter
        /// is possible on a Task method.
        /// </summary>
        public Task<SocketReceiveFromResult> ReceiveFromAsync(ArraySegment<byte> buffer,
            SocketFlags socketFlags, EndPoint remoteEndPoint)
        {
            return m_socket.ReceiveFromAsync(buffer, socketFlags, remoteEndPoint);
        }

        public Task<SocketReceiveMessageFromResult> ReceiveMessageFromAsync(ArraySegment<byte> buffer,
            SocketFlags socketFlags, EndPoint remoteEndPoint)
        {
            return m_socket.ReceiveMessageFromAsync(buffer, socketFlags, remoteEndPoint);
        }

        /// <summary>
        /// Sends the bytes in the segment's range; the task yields the number of bytes sent.
        /// </summary>
        public Task<int> SendAsync(ArraySegment<byte> buffer, SocketFlags socketFlags)
        {
            return m_socket.SendAsync(buffer, socketFlags);
        }

        public Task<int> SendAsync(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags)
        {
            return m_socket.SendAsync(buffers, socketFlags);
        }

        /// <summary>
        /// Sends one datagram from the segment to remoteEP, returning the inner task unchanged.
        /// </summary>
        public Task<int> SendToAsync(ArraySegment<byte> buffer, SocketFlags socketFlags,
            EndPoint remoteEP)
        {
            return m_socket.SendToAsync(buffer, socketFlags, remoteEP);
        }

        /// <summary>
        /// The single inner socket that all members forward to; null between the parameterless
        /// constructor and the first Init.
        /// </summary>
        private Socket m_socket;
    }
}
