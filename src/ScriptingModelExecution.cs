/*
 * Stores each scripting model run in files under DataDirectory/ScriptModels/sanitized model
 * name/Id padded to eight digits; for example, Id 42 gives folder 00000042.
 */
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using FendaVia.Em2s;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.ScriptingEngine
{
    public class ScriptingModelExecution : ModelExecution<ScriptingModel>
    {
        public override bool UseFileStorage => true;

        public override string RunDirectory =>
            Path.Combine(
                InfluxEnvironment.DataDirectory,
                "ScriptModels",
                PathHelper.GetValidStringForFileName(Model.Name),
                string.Format(CultureInfo.InvariantCulture, "{0:00000000}", Id));
    }
}
