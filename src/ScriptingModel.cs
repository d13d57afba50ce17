/*
 * Runs a configured external command as a scheduled or offline model and records each run as a
 * ScriptingModelExecution. Execute hands ExecuteTask to a helper that saves execution and fault
 * time series. ExecuteTask prunes old run history and then calls ExecuteModel; ExecuteOffline
 * calls ExecuteModel directly, with no pruning. ExecuteModel saves an execution record and
 * prepares its run directory with readme.md, parameters.json and progress.json. It then starts the
 * command, polls it until it exits, times out or is cancelled, computes dependencies through a
 * script data session, and saves success or failure. Validation rejects duplicate parameter names
 * and entity type names that are unknown to the model metadata.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.OfflineSimulation;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Execution.TasksManagement;
using FendaVia.Influx.OfflineSimulation;
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.ScriptingEngine
{
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/scripting/1.0.0")]
    [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(ScriptingEngineResourcesUI.ScriptingModel))]
    [ExcludeFromCodeCoverage]
    public class ScriptingModel : Model,
        IOfflineSimulationTask,
        ITaskWithUserOptions
    {
        private static readonly TraceSource TraceSource = Consts.CreateTraceSource();

        /// <summary>
        /// Gets or sets if the model needs to be executed immediately after the Influx startup.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(ScriptingEngineResourcesUI.RunImmediatelyAfterStartup))]
        public bool RunImmediatelyAfterStartup { get; set; }

        /// <summary>
        /// Gets or sets Scheduler configuration
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(ScriptingEngineResourcesUI.Scheduler))]
        [Required]
        public InfluxSchedulerConfiguration InfluxScheduler { get; set; }

        /// <summary>
        /// Gets or sets the time-series trigger.
        /// </summary>
        /// <value>
        /// The time-series trigger.
        /// </value>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(ScriptingEngineResourcesUI.TimeSeriesTrigger))]
        public TimeSeriesTriggerConfiguration TimeSeriesTrigger { get; set; }

        /// <summary>The retention days of the commands history</summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(ScriptingEngineResourcesUI.RunHistoryRetentionDays))]
        [Range(1, 10000)]
        public int RunHistoryRetentionDays { get; set; }

        /// <summary>
        /// Each parameter becomes one entry of the options object in parameters.json, keyed by
        /// ParameterName, so names must be distinct.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(ScriptingEngineResourcesUI.Parameters))]
        public Collection<ScriptingModelParameter> Parameters { get; set; }

        /// <summary>
        /// Gives a new model a non-null scheduler, trigger and empty parameter list, so validation
        /// and serialization can enumerate them directly.
        /// </summary>
        public ScriptingModel()
        {
            InfluxScheduler = new InfluxSchedulerConfiguration();
            TimeSeriesTrigger = new TimeSeriesTriggerConfiguration();
            Parameters = new Collection<ScriptingModelParameter>();
        }

        /// <summary>
        /// Gets or sets the scripting command line.
        /// </summary>
        /// <value>
        /// The scripting command line.
        /// </value>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(ScriptingEngineResourcesUI.CommandLine))]
        [Required]
        public string CommandLine { get; set; }
 
        /// <summary>
        /// Gets or sets the scripting command line arguments.
        /// </summary>
        /// <value>
        /// The scripting command line arguments.
        /// </value>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(ScriptingEngineResourcesUI.CommandLineArguments))]
        public string CommandLineArguments { get; set; }
 
        /// <summary>
        /// Gets or sets the scripting command line timeout.
        /// </summary>
        /// <value>
        /// The scripting command line timeout
        /// </value>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(ScriptingEngineResourcesUI.ExecutionTimeout))]
        [PositiveValue(false)]
        public TimeSpan ExecutionTimeout { get; set; }

        public void Execute(IInfluxTaskExecutionContext context)
        {
            TaskExecutionHelper.ExecuteModelAndSaveExecutionAndFaultTimeSeries(
                this,
                context,
                c => { ExecuteTask(context); });
        }

        /// <summary>
        /// Old history is deleted before the new execution is created, so the run being started is
        /// never removed by the same call's cleanup.
        /// </summary>
        public void ExecuteTask(IInfluxTaskExecutionContext context)
        {
            CleanupHistory(context);

            // The forecast time is taken from the context time through RoundDate with a one-minute
            // step, so the same instant feeds the execution record, the run directory and
            // parameters.json.
            var currentTime = context.CurrentTime.RoundDate(TimeSpan.FromMinutes(1));
            ExecuteModel(context, currentTime);
        }

        /// <summary>
        /// Offline simulation runs the same pipeline but skips CleanupHistory, so simulated runs
        /// never prune stored history.
        /// </summary>
        public void ExecuteOffline(IOfflineSimulationExecutionContext context)
        {
            var currentTime = context.CurrentTime.RoundDate(TimeSpan.FromMinutes(1));
            ExecuteModel(context, currentTime);
        }

        /// <summary>
        /// Pre-fills the user run options with the configured arguments; when these options come
        /// back as context.Parameters, ExecuteModel uses their CommandLineArguments in place of the
        /// model's.
        /// </summary>
        public TaskUserParameters GetUserRunDefaultOptions()
        {
            return new ScriptingModelCommandLineParameters
            {
                CommandLineArguments = CommandLineArguments
            };
        }

        /// <summary>
        /// The model declares no output time series; a new empty list is returned on each call.
        /// </summary>
        public override IReadOnlyList<ITimeSeriesBase> GetOutputTimeSeries(IExecutionEntityStore entityStore)
        {
            return new List<ITimeSeriesBase>();
        }

        protected override void OnValidate(IObjectValidationContext context)
        {
            base.OnValidate(context);

            ValidateParameters(context);
        }

        /// <summary>
        /// Entity types are checked per parameter while names are collected, and name uniqueness is
        /// checked once afterwards over the full list.
        /// </summary>
        private void ValidateParameters(IObjectValidationContext context)
        {
            var allParametersNames = new List<string>();
            foreach (var parameter in Parameters)
            {
                allParametersNames.Add(parameter.ParameterName);

                ValidateParameterEntityTypes(parameter, context.ModelMetadata, context);
            }

            ValidateParametersNames(allParametersNames, context);
        }

        private void ValidateParametersNames(List<string> allParametersNames, IObjectValidationContext context)
        {
            // Groups identical names with case-sensitive string equality, so names a, b, a, a
            // produce a single group for a and therefore one error, not two.
            var duplicateNamesGroup =
                allParametersNames.GroupBy(name => name).Where(group => group.Count() > 1);
            foreach (var duplicateName in duplicateNamesGroup)
            {
                context.AddPropertyError(() => Parameters,
                    StringHelper.FormatCurrentUICulture(ScriptingEngineResourcesUI.ErrorParameterNameUnicity,
                        duplicateName.Key));
            }
        }

        private void ValidateParameterEntityTypes(ScriptingModelParameter parameter, IModelMetadata metadata,
            IObjectValidationContext context)
        {
            // Only entity parameters carry entity types, so other parameter kinds pass this check
            // unconditionally.
            if (parameter is ScriptingModelEntityParameter entityParameter)
            {
                var types = entityParameter.EntityTypes.Select(entityType => entityType.TypeName);
                foreach (var type in types)
                {
                    // Matches by exact metadata type Name and adds one error per unknown name, so
                    // two unknown types on one parameter give two errors.
                    if (metadata.Types.FirstOrDefault(t => t.Name == type) == null)
                    {
                        context.AddPropertyError(() => Parameters,
                            StringHelper.FormatCurrentUICulture(ScriptingEngineResourcesUI.ErrorEntityTypeDoesntExist,
                                type));
                    }
                }
            }
        }

        /// <summary>Cleanup History relative to this model. </summary>
        private void CleanupHistory(IInfluxTaskExecutionContext context)
        {
            // Passes a cutoff of current time minus RunHistoryRetentionDays; with 30 days and a
            // current time of noon on the tenth of a month, the cutoff is noon thirty days
            // earlier. The Range(1, 10000) attribute keeps the offset at least one day.
            context.ModelExecutionRepository.DeleteHistory<ScriptingModelExecution>(
                context.CurrentTime.AddDays(-RunHistoryRetentionDays), this);
        }
        
        private void ExecuteModel(IInfluxTaskExecutionContext context, DateTime timeOfForecast)
        {
            TraceSource.TraceInformation(ScriptingModelResources.StartingModel.FormatCurrentCulture(Name));

            // The execution is created and saved before any file or process work, so a record
            // exists before the script starts.
            var execution = context.ModelExecutionRepository.CreateNewModelExecution<ScriptingModelExecution>(this, Name, timeOfForecast);
            
            context.ModelExecutionRepository.Save(execution);

            if (!Directory.Exists(execution.RunDirectory))
            {
                Directory.CreateDirectory(execution.RunDirectory);
            }

            // A fresh data session per run carries the forecast time and the data service URLs;
            // both must be set before Serialize, which copies them into parameters.json.
            var scriptDataSessionManager = context.ServiceProvider.GetService<IScriptDataSessionManager>();
            var scriptDataSession = scriptDataSessionManager.CreateNewDataSession();
            scriptDataSession.ForecastTime = timeOfForecast;
            scriptDataSession.AssignDataServiceUrls();

            try
            {
                var instanceDirectory = execution.RunDirectory;
                File.WriteAllBytes(Path.Combine(instanceDirectory, "readme.md"), ScriptingModelResources.ScriptingEngineReadme);

                var serializer = new ScriptingModelParametersSerializer(this);
                var json = serializer.Serialize(context, scriptDataSession);
                File.WriteAllText(Path.Combine(instanceDirectory, "parameters.json"), json);

                var progressFilePath = Path.Combine(instanceDirectory, "progress.json");
                // Seeding the progress file with zero gives the polling loop a readable value
                // before the script writes its own.
                File.WriteAllText(progressFilePath, "{\"progress\":0}");

                // A relative command is resolved against the executing directory of the
                // application, not the run directory.
                var command = Path.IsPathRooted(CommandLine)
                    ? CommandLine
                    : Path.Combine(InfluxEnvironment.ExecutingDirectory, CommandLine);

                // User run options replace the configured arguments only when the context
                // parameters are of this type; otherwise CommandLineArguments stays in force.
                var customUserOptions = context.Parameters as ScriptingModelCommandLineParameters;
                var commandLineArguments = CommandLineArguments;
                if (customUserOptions != null)
                {
                    commandLineArguments = customUserOptions.CommandLineArguments;
                }
                
                // The working directory is the run directory, so relative paths in the script
                // resolve next to parameters.json and progress.json.
                using var process = Process.Start(new ProcessStartInfo(command, commandLineArguments)
                {
                    WorkingDirectory = execution.RunDirectory,
                    UseShellExecute = true,
                    CreateNoWindow = false
                });

                // The deadline uses wall-clock time; with a ten-minute ExecutionTimeout and a
                // half-second sleep, the loop polls progress about 1200 times at most.
                var endTime = DateTime.Now + ExecutionTimeout;
                while (endTime > DateTime.Now)
                {
                    if (process.HasExited)
                    {
                        break;
                    }

                    if (context.CancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // Each pass sleeps before reading progress, and a null result from an
                    // unreadable file leaves the last reported progress unchanged.
                    Thread.Sleep(500);
                    // not doing async I/O here, since no benefit gained and complicates cancellation handling throughout threads
                    var progress = ScriptingModelProgressReader.ReadProgress(progressFilePath);
                    if (progress != null)
                    {
                        context.Progress.ReportProgress(progress.Value);
                    }
                }

                // A running process here means the deadline passed or cancellation was requested.
                // After the kill, cancellation raises OperationCanceledException and a timeout
                // raises TimeoutException; either reaches the catch block.
                if (!process.HasExited)
                {
                    process.Kill();
                    context.CancellationToken.ThrowIfCancellationRequested();
                    throw new TimeoutException();
                }

                var exitCode = process.ExitCode;
                // Any non-zero exit code fails the run with a message that names the model and the
                // code.
                if (exitCode != 0)
                {
                    throw new InvalidProgramException(ScriptingModelResources.ExitCodeError.FormatCurrentCulture(Name, exitCode));
                }

                // Dependencies are computed only after a successful exit, and the dispatcher is
                // disposed once they are done.
                using (var computeDispatcher = context.ComputeDispatcherFactory.Create(Name))
                {
                    scriptDataSession.ComputeDependencies(computeDispatcher);
                }

                // Success is recorded before the fault time series is saved as false.
                execution.ExecutionEnd(true);
                context.ModelExecutionRepository.Save(execution);
                SaveModelFaultTimeSeries(timeOfForecast, false, context.ComputeDispatcherFactory);
            }
            catch (Exception e)
            {
                // Every failure, including timeout and cancellation, marks the fault time series,
                // stores the full exception text on the execution, saves it, and rethrows to the
                // caller.
                SaveModelFaultTimeSeries(timeOfForecast, true, context.ComputeDispatcherFactory);

                execution.Errors = e.ToString();
                execution.ExecutionEnd(false);
                context.ModelExecutionRepository.Save(execution);

                throw;
            }
            finally
            {
                // The session is removed on success and on failure alike, so finished runs do not
                // leave sessions registered with the manager.
                scriptDataSessionManager.RemoveSession(scriptDataSession);
            }
        }
    }
}
