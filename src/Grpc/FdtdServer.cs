using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Extensions.Logging;

namespace Melmedex.Artemis.Proxy.Dalbero.Grpc
{
    /// <summary>
    /// Starts the Dalbero server program that the environment variable <see cref="ServerPathVariable"/> names, learns the
    /// loopback address that it listens on from the first line it writes, and connects to it.
    /// </summary>
    public sealed class FdtdServer : IFdtdServer
    {
        public const string ServerPathVariable = "DALBERO_SERVER";

        private const string ListeningPrefix = "listening on ";

        private readonly ILogger<IFdtdServer> _logger;
        private readonly Process _process;
        private readonly Task<Channel> _channel;

        public FdtdServer(ILogger<IFdtdServer> logger, FdtdServerLaunchArgs launchArgs)
        {
            _logger = logger;

            var path = Environment.GetEnvironmentVariable(ServerPathVariable);
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException($"Set {ServerPathVariable} to the path of the Dalbero server program.");
            }

            // Standard input stays open for the server's lifetime: the server ends when it closes.
            var startInfo = new ProcessStartInfo(path) { RedirectStandardInput = true, RedirectStandardOutput = true };
            // A null log directory is passed as an empty argument so that "--log-directory" still
            // takes a value and the flag/value pairs stay aligned.
            foreach (var argument in new[] { "--type", launchArgs.ServerType.ToString(), "--log-directory", launchArgs.LogDirectory ?? string.Empty, "--cores", launchArgs.NumberOfCores.ToString() })
            {
                startInfo.ArgumentList.Add(argument);
            }

            if (launchArgs.ShowUi)
            {
                startInfo.ArgumentList.Add("--show-ui");
            }

            _process = Process.Start(startInfo);
            _logger.LogDebug($"Started Dalbero {launchArgs.ServerType} server, process {_process.Id}.");
            // Connecting starts in the constructor, and GetChannel returns this same task each
            // time. A failure to connect only shows when the task is awaited.
            _channel = ConnectAsync();
        }

        /// <inheritdoc />
        public Task<Channel> GetChannel() => _channel;

        /// <inheritdoc />
        public void Kill()
        {
            if (!_process.HasExited)
            {
                _logger.LogWarning($"Killing Dalbero server process {_process.Id}.");
                // The whole process tree is killed, not just the direct child.
                _process.Kill(entireProcessTree: true);
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Unlike Kill, this kills without logging. It then waits for exit before disposing the
            // Process object.
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
            }

            _process.WaitForExit();
            _process.Dispose();

            // Grpc.Core can take seconds to release its environment after the last channel; the process is gone already.
            if (_channel.IsCompletedSuccessfully)
            {
                _ = _channel.Result.ShutdownAsync();
            }
        }

        private async Task<Channel> ConnectAsync()
        {
            string line;
            // Lines before the prefix are skipped. If standard output ends first, the loop exits
            // and the exception below is thrown.
            while ((line = await _process.StandardOutput.ReadLineAsync()) is not null)
            {
                var at = line.IndexOf(ListeningPrefix, StringComparison.Ordinal);
                if (at >= 0)
                {
                    // The address is the trimmed text after the prefix, wherever the prefix
                    // appears in the line.
                    var channel = new Channel(line[(at + ListeningPrefix.Length)..].Trim(), ChannelCredentials.Insecure);
                    // The connection must succeed within 30 seconds of now, or this await throws.
                    await channel.ConnectAsync(DateTime.UtcNow.AddSeconds(30));
                    return channel;
                }
            }

            throw new InvalidOperationException($"The Dalbero server process {_process.Id} ended before it listened.");
        }
    }
}
