/*
 * Declares the contract for an SSH agent: a name, a list of identities, and signing data with a
 * chosen identity and flags, and the two agents that speak it: the OpenSSH agent (a Unix socket, or
 * the Windows service's named pipe) and Pageant (WM_COPYDATA over shared memory, Windows only).
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.IO.Pipes;
using System.Security.Cryptography;

namespace UnderFTP.Protocols;

/// <summary>
/// Defines an SSH agent by a display name, a list of the identities it holds, and signing data with
/// one of them under caller-chosen flags. SshAgentClientBase builds and parses the agent messages
/// and leaves a single Exchange of bytes to each transport. OpenSshAgentClient uses a Unix socket,
/// or the Windows named pipe, and PageantAgentClient goes through a shared memory map. Every
/// Exchange opens a new connection or map, so calls keep no state between them. A wrong reply type
/// becomes an InvalidOperationException that names the agent.
/// </summary>
internal interface ISshAgentClient
{
    string Name { get; }
    IReadOnlyList<SshAgentIdentity> ListIdentities();
    byte[] Sign(SshAgentIdentity identity, byte[] data, uint flags);
}

/// <summary>The agent protocol's messages, framed as a big-endian length and a type byte.</summary>
internal abstract class SshAgentClientBase : ISshAgentClient
{
    private const byte Failure = 5;
    private const byte RequestIdentities = 11;
    private const byte IdentitiesAnswer = 12;
    private const byte SignRequest = 13;
    private const byte SignResponse = 14;

    public abstract string Name { get; }

    /// <summary>Sends one framed request and returns the framed reply.</summary>
    protected abstract byte[] Exchange(byte[] request);

    public IReadOnlyList<SshAgentIdentity> ListIdentities()
    {
        // The reader returned by Call already sits past the type byte, so the reply body starts
        // with the identity count.
        var reader = Call([RequestIdentities], IdentitiesAnswer);
        var count = reader.ReadUInt32();
        var identities = new List<SshAgentIdentity>();
        // Each identity is a key blob followed by a UTF-8 comment, and the reader moves through
        // them in order. If the count is larger than the data, the span read throws instead of
        // running past the end.
        for (var i = 0; i < count; i++)
        {
            var blob = reader.ReadString();
            var comment = Encoding.UTF8.GetString(reader.ReadString());
            // The first string inside a public key blob is its algorithm name, which gives the key
            // type without parsing the rest of the key.
            var keyType = Encoding.ASCII.GetString(new AgentReader(blob).ReadString());
            identities.Add(new SshAgentIdentity { PublicKeyBlob = blob, KeyType = keyType, Comment = comment, Client = this });
        }

        return identities;
    }

    public byte[] Sign(SshAgentIdentity identity, byte[] data, uint flags)
    {
        // The sign request body is the type byte, the key blob, the data to sign and the flags, in
        // that order, so the agent can find the key by its blob.
        var body = new MemoryStream();
        body.WriteByte(SignRequest);
        WriteString(body, identity.PublicKeyBlob);
        WriteString(body, data);
        WriteUInt32(body, flags);
        // The reply's first string is the signature blob, returned as the agent sent it.
        return Call(body.ToArray(), SignResponse).ReadString();
    }

    private AgentReader Call(byte[] body, byte expected)
    {
        var request = new MemoryStream();
        // The body gets its four-byte length prefix here, so Exchange receives a complete frame.
        WriteString(request, body);
        var reply = new AgentReader(Exchange(request.ToArray()));
        // ReadFramed gives back the header with the body, so reading one string unwraps the frame
        // and leaves a reader that covers only the message.
        var message = new AgentReader(reply.ReadString());
        var type = message.ReadByte();
        if (type != expected)
        {
            // A Failure reply means the agent declined, for example a key it does not hold. Any
            // other type is reported with its number.
            throw new InvalidOperationException(type == Failure
                ? $"{Name} refused the request."
                : $"{Name} sent an unexpected reply ({type}).");
        }

        return message;
    }

    private static void WriteUInt32(Stream stream, uint value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(buffer, value);
        stream.Write(buffer);
    }

    private static void WriteString(Stream stream, byte[] value)
    {
        // For example, a 3-byte value is written as 00 00 00 03 followed by its three bytes.
        WriteUInt32(stream, (uint)value.Length);
        stream.Write(value);
    }

    /// <summary>
    /// Reads one reply frame and keeps the four-byte header in front of the body. With a header of
    /// 00 00 00 05 it reads 5 more bytes and returns 9. ReadExactly throws EndOfStreamException if
    /// the stream ends before the frame is complete.
    /// </summary>
    protected static byte[] ReadFramed(Stream stream)
    {
        var header = new byte[4];
        stream.ReadExactly(header);
        var body = new byte[BinaryPrimitives.ReadUInt32BigEndian(header)];
        stream.ReadExactly(body);
        return [.. header, .. body];
    }

    /// <summary>
    /// Reads big-endian fields one after another from a single offset, so the fields must be read
    /// in the order they were written.
    /// </summary>
    private sealed class AgentReader(byte[] data)
    {
        private int _offset;

        public byte ReadByte() => data[_offset++];

        public uint ReadUInt32()
        {
            var value = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(_offset, 4));
            _offset += 4;
            return value;
        }

        public byte[] ReadString()
        {
            // A length above int.MaxValue turns negative in this cast, and the AsSpan call then
            // throws.
            var length = (int)ReadUInt32();
            var value = data.AsSpan(_offset, length).ToArray();
            _offset += length;
            return value;
        }
    }
}

/// <summary>
/// The OpenSSH agent: the socket named by SSH_AUTH_SOCK, else the Windows service's pipe.
/// </summary>
internal sealed class OpenSshAgentClient : SshAgentClientBase
{
    public override string Name => "OpenSSH agent";

    protected override byte[] Exchange(byte[] request)
    {
        var socketPath = Environment.GetEnvironmentVariable("SSH_AUTH_SOCK");
        // On Windows the named pipe is used even when SSH_AUTH_SOCK is set.
        if (!string.IsNullOrEmpty(socketPath) && !OperatingSystem.IsWindows())
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Connect(new UnixDomainSocketEndPoint(socketPath));
            using var stream = new NetworkStream(socket);
            stream.Write(request);
            return ReadFramed(stream);
        }

        using var pipe = new NamedPipeClientStream(".", "openssh-ssh-agent", PipeDirection.InOut);
        // Waits up to 2000 ms and throws TimeoutException if the agent's pipe is not there.
        pipe.Connect(2000);
        pipe.Write(request);
        return ReadFramed(pipe);
    }
}

/// <summary>
/// Pageant: the request goes through a named memory map whose name is sent to Pageant's window
/// with WM_COPYDATA, and the reply is read back from the same map. Windows only.
/// </summary>
internal sealed class PageantAgentClient : SshAgentClientBase
{
    private const int CopyData = 0x004A;
    private const int AgentCopyDataId = unchecked((int)0x804e50ba);
    private const int MaxMessageLength = 8192;

    public override string Name => "Pageant";

    protected override byte[] Exchange(byte[] request)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Pageant runs only on Windows.");
        }

        // The window is matched by both its class name and its title.
        var window = FindWindow("Pageant", "Pageant");
        if (window == IntPtr.Zero)
        {
            throw new InvalidOperationException("Pageant is not running.");
        }

        // Putting the managed thread id in the name gives threads that run at the same time
        // separate maps.
        var mapName = $"PageantRequest{Environment.CurrentManagedThreadId:x8}";
        // The map's fixed size limits both the request and the reply, since the reply is written
        // back into the same map.
        using var map = MemoryMappedFile.CreateNew(mapName, MaxMessageLength);
        using var view = map.CreateViewStream();
        view.Write(request);
        // The map name is sent as a null-terminated ASCII string.
        var nameBytes = Encoding.ASCII.GetBytes(mapName + "\0");
        var name = Marshal.AllocHGlobal(nameBytes.Length);
        try
        {
            Marshal.Copy(nameBytes, 0, name, nameBytes.Length);
            var copy = new CopyDataStruct { Data = (IntPtr)AgentCopyDataId, Length = nameBytes.Length, Pointer = name };
            // SendMessage returns only after Pageant has handled the message, so the reply is
            // already in the map. A zero result is treated as a refusal.
            if (SendMessage(window, CopyData, IntPtr.Zero, ref copy) == IntPtr.Zero)
            {
                throw new InvalidOperationException("Pageant refused the request.");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(name);
        }

        // The reply overwrites the request from offset 0, so the stream is rewound before the
        // frame is read.
        view.Position = 0;
        return ReadFramed(view);
    }

    /// <summary>
    /// Sequential layout matches the Win32 COPYDATASTRUCT: a pointer-sized value, a byte count,
    /// then a pointer to the data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CopyDataStruct
    {
        public IntPtr Data;
        public int Length;
        public IntPtr Pointer;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string className, string windowName);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, ref CopyDataStruct data);
}
