// Starts the host stand-in with the scripting engine module: dotnet run -- WORKSPACE.json [--urls URL]
// The example sets the development API key to "development"; a later --ScriptingEngine:DevelopmentApiKey overrides it.
using FendaVia.Influx.Host;
using FendaVia.Influx.ScriptingEngine;

await InfluxHost.RunAsync([args[0], "--ScriptingEngine:DevelopmentApiKey", "development", .. args[1..]], new ScriptingEngineModule());
