using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Velritix.App.Services
{
    /// <summary>
    /// The running copy listens on a named pipe of the current user; a second copy sends it one
    /// JSON IpcCommand per connection and exits.
    /// </summary>
    public sealed class SingleInstanceIpc : IDisposable
    {
        private static readonly string PipeName = "DalleVia_Ipc_" + Environment.UserName;
        private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
        private readonly CancellationTokenSource _cts = new();

        public event Action<IpcCommand>? CommandReceived;

        public void StartServer()
        {
            _ = Task.Run(() => ServeAsync(_cts.Token));
        }

        private async Task ServeAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    using var reader = new StreamReader(server);
                    string json = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
                    var cmd = JsonSerializer.Deserialize<IpcCommand>(json, JsonOpts);
                    if (cmd != null) CommandReceived?.Invoke(cmd);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
                {
                    // A broken or malformed message is dropped; the next connection is served.
                }
            }
        }

        /// <summary>Returns false when no running copy answers within two seconds.</summary>
        public static bool TrySendToExisting(IpcCommand command)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
                client.Connect(2000);
                JsonSerializer.Serialize(client, command);
                client.Flush();
                return true;
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _cts.Cancel();
            _cts.Dispose();
        }
    }
}
