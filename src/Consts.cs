namespace FendaVia.Influx.ScriptingEngine
{
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;

    using FendaVia.Em2s;

    /// <summary>
    /// Defines a set of constants for module scripting engine
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static class Consts
    {
        /// <summary>
        /// The namespace constant used as reference for contract data members
        /// </summary>
        public const string DataContractNamespace = "http://schemas.example/influx/scripting/1.0.0";

        /// <summary>
        /// The scripting engine API base url.
        /// </summary>
        public const string ApiDataBaseUrl = "api/models";

        /// <summary>
        /// The setting that names the development API key; with no such setting there is none.
        /// </summary>
        public const string DevelopmentApiKeySetting = "ScriptingEngine:DevelopmentApiKey";

        /// <summary>
        /// Creates the trace source.
        /// </summary>
        /// <returns>A <see cref="TraceSource" />.</returns>
        public static TraceSource CreateTraceSource()
        {
            // The trace source is named after this namespace, so every caller of this method gets
            // the same source name.
            return typeof(Consts).Namespace.Create();
        }
    }
}
