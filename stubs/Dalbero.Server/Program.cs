// Stand-in for the Dalbero FDTD server program: serves Dalbero's API on 127.0.0.1, on a port that the system picks,
// and writes "listening on 127.0.0.1:<port>" as its first line. It ends when its standard input closes.
using System;
using System.IO;
using System.Linq;
using Dalbero.Server;
using Google.LongRunning;
using Grpc.Core;
using Melmedex.Api.Fdtd.V0;

string Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

var type = Option("--type") ?? "NonLicensed";
var engine = new EngineService();
var server = new Server
{
    Services =
    {
        FdtdService.BindService(new ProjectService()),
        FdtdConfigService.BindService(new ConfigService()),
        FdtdEngineService.BindService(engine),
        Operations.BindService(engine.Operations),
    },
    Ports = { new ServerPort("127.0.0.1", 0, ServerCredentials.Insecure) },
};
server.Start();

var address = $"127.0.0.1:{server.Ports.Single().BoundPort}";
var logDirectory = Option("--log-directory");
if (!string.IsNullOrEmpty(logDirectory))
{
    Directory.CreateDirectory(logDirectory);
    File.AppendAllText(Path.Combine(logDirectory, $"dalbero-{type}-{Environment.ProcessId}.log"),
        $"{DateTime.UtcNow:O} {type} server on {address}, {Option("--cores")} cores{(args.Contains("--show-ui") ? ", with UI" : "")}{Environment.NewLine}");
}

Console.WriteLine($"Dalbero stand-in {type} server listening on {address}");
await Console.In.ReadToEndAsync();
await server.ShutdownAsync();

namespace Dalbero.Server
{
    internal class ConfigService : FdtdConfigService.FdtdConfigServiceBase
    {
    }
}
