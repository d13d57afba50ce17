/*
 * User-supplied run options carrying command-line arguments that replace the model's configured
 * arguments for one run.
 */
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Execution.TasksManagement;

namespace FendaVia.Influx.ScriptingEngine
{
    public class ScriptingModelCommandLineParameters : TaskUserParameters
    {
        [DataMember]
        public string CommandLineArguments { get; set; }
    }
}
