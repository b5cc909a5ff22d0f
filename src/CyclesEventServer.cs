/*
 * Creates a one-client local endpoint that Cycles connects to, then exposes the connection as a
 * stream. On Windows it is a current-user-only named pipe that already serves as the stream.
 * Elsewhere it is a Unix socket in a private temporary directory, and Stream only works after
 * WaitForConnectionAsync completes. Dispose tears down either path.
 */
using System.Net.Sockets;
using System.IO.Pipes;

namespace Teltazo.Rendering;

public sealed class CyclesEventServer : IDisposable
{
	private readonly object gate = new();
	private bool disposed;
	private NamedPipeServerStream? windowsPipe;
	private Socket? listener;
	private Stream? stream;
	private string? socketPath;
	private string? directory;

	public string Endpoint { get; private set; } = "";
	/// <summary>
	/// On Unix, stream stays null until a client is accepted, so non-null means connected.
	/// </summary>
	public bool IsConnected => windowsPipe?.IsConnected ?? stream is not null;
	public Stream Stream => stream ?? throw new InvalidOperationException("Cycles has not connected.");

	public CyclesEventServer()
	{
		if (OperatingSystem.IsWindows())
		{
			Endpoint = "VPGA.Cycles." + Guid.NewGuid().ToString("N");
			windowsPipe = new NamedPipeServerStream(Endpoint, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, 64 * 1024, 64 * 1024);
			stream = windowsPipe;
			return;
		}
		try
		{
			directory = Directory.CreateTempSubdirectory("psc-").FullName;
			File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
			socketPath = Path.Combine(directory, "events");
			// Measures UTF-8 bytes, not characters, against the 104-byte bound.
			if (System.Text.Encoding.UTF8.GetByteCount(socketPath) >= 104)
				throw new IOException("Temporary directory path is too long for a Cycles Unix socket.");
			listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
			listener.Bind(new UnixDomainSocketEndPoint(socketPath));
			listener.Listen(1);
			Endpoint = "unix:" + socketPath;
		}
		catch
		{
			// Releases the listener and deletes the created directory before the exception
			// propagates.
			Dispose();
			throw;
		}
	}

	public async Task WaitForConnectionAsync(CancellationToken token)
	{
		if (windowsPipe is not null)
		{
			await windowsPipe.WaitForConnectionAsync(token);
			return;
		}
		Socket server;
		lock (gate)
		{
			ObjectDisposedException.ThrowIf(disposed, this);
			server = listener!;
		}
		var client = await server.AcceptAsync(token);
		lock (gate)
		{
			// Dispose may run while AcceptAsync is pending, so the accepted client is closed here.
			if (disposed)
			{
				client.Dispose();
				throw new ObjectDisposedException(nameof(CyclesEventServer));
			}
			stream = new NetworkStream(client, ownsSocket: true);
			// Only one client is served, so the listener is closed once a client is accepted.
			listener?.Dispose();
			listener = null;
		}
	}

	public void Dispose()
	{
		lock (gate)
		{
			if (disposed)
				return;
			disposed = true;
			stream?.Dispose();
			listener?.Dispose();
			stream = null;
			listener = null;
			// The pipe is the same object as stream, so it was already disposed above.
			windowsPipe = null;
			// Deleting the socket file first leaves the directory empty, so the non-recursive
			// Directory.Delete can remove it.
			try
			{
				if (socketPath is not null)
					File.Delete(socketPath);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			try
			{
				if (directory is not null)
					Directory.Delete(directory);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			socketPath = null;
			directory = null;
		}
	}
}
