// Starts the host stand-in with the scripting engine module: dotnet run -- WORKSPACE.json [--urls URL]
using FendaVia.Influx.Host;
using FendaVia.Influx.ScriptingEngine;

await InfluxHost.RunAsync(args, new ScriptingEngineModule());
