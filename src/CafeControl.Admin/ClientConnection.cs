/*
 * Wraps one accepted TCP connection as a line-based UTF-8 text channel. ReadLoopAsync hands each
 * received line to the caller's callback in order. When the peer closes, the token is cancelled or
 * reading throws, it calls onClosed and closes the socket. SendAsync serializes through Protocol
 * and writes under a one-slot semaphore, so concurrent calls never interleave lines.
 */
using System.Net.Sockets;
using System.Text;
using CafeControl.Shared;

namespace CafeControl.Admin;

public sealed class ClientConnection
{
    private readonly TcpClient _tcpClient;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public ClientConnection(TcpClient tcpClient)
    {
        _tcpClient = tcpClient;
        var stream = tcpClient.GetStream();
        // leaveOpen keeps the shared network stream open for the other wrapper, and the socket is
        // closed through the TcpClient instead.
        _reader = new StreamReader(stream, Encoding.UTF8, true, 1024, leaveOpen: true);
        // No byte-order mark is written, and AutoFlush sends each line at once.
        _writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, leaveOpen: true)
        {
            AutoFlush = true,
            NewLine = "\n"
        };
    }

    public string? DeviceId { get; set; }
    public string IpAddress => _tcpClient.Client.RemoteEndPoint?.ToString() ?? "";
    public bool Authorized { get; set; }

    public async Task ReadLoopAsync(Func<ClientConnection, string, Task> onMessage, Action<ClientConnection> onClosed, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var line = await _reader.ReadLineAsync(cancellationToken);
                if (line is null)
                {
                    break;
                }

                // The next line is read only after the callback finishes, so a slow handler stalls
                // reads on this connection.
                await onMessage(this, line);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
        finally
        {
            // onClosed runs on every exit path, always before the socket closes.
            onClosed(this);
            _tcpClient.Close();
        }
    }

    public async Task SendAsync<T>(string type, T payload, CancellationToken cancellationToken)
    {
        var json = Protocol.Serialize(type, payload);
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            await _writer.WriteLineAsync(json.AsMemory(), cancellationToken);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public void Close() => _tcpClient.Close();
}
