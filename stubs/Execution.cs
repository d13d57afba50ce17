// Stand-in for the host platform: the entity store, models, their executions and task contexts.
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Execution.TasksManagement;
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Em2s.Execution
{
    public interface IEntityStore
    {
        IEnumerable<EntityBase> Entities { get; }

        /// <summary>The entity of that id; throws InvalidOperationException when the store lacks it.</summary>
        EntityBase GetEntity(Guid id);

        /// <summary>The entity of that id, or null when it is of another type.</summary>
        T GetEntity<T>(Guid id) where T : class;

        /// <summary>The entity of that id and type, or null.</summary>
        T TryGetEntity<T>(Guid id) where T : class;

        IEnumerable<T> GetChildren<T>(EntityBase entity);

        IEnumerable<T> GetEntities<T>();
    }

    public interface IExecutionEntityStore : IEntityStore
    {
    }

    /// <summary>Holds the workspace's entities in memory.</summary>
    public sealed class EntityStore : IExecutionEntityStore
    {
        private readonly Dictionary<Guid, EntityBase> entities;

        public EntityStore(IEnumerable<EntityBase> entities) => this.entities = entities.ToDictionary(e => e.Id);

        public IEnumerable<EntityBase> Entities => entities.Values;

        public EntityBase GetEntity(Guid id) =>
            entities.TryGetValue(id, out var entity) ? entity : throw new InvalidOperationException($"Entity '{id}' not found.");

        public T GetEntity<T>(Guid id) where T : class => GetEntity(id) as T;

        public T TryGetEntity<T>(Guid id) where T : class => entities.GetValueOrDefault(id) as T;

        public IEnumerable<T> GetChildren<T>(EntityBase entity) => entities.Values.Where(e => e.Parent == entity).OfType<T>();

        public IEnumerable<T> GetEntities<T>() => entities.Values.OfType<T>();
    }

    /// <summary>A model of the workspace, with the series where its runs are recorded.</summary>
    [DataContract(Namespace = "http://schemas.example/em2s")]
    public abstract class Model : EntityBase
    {
        [DataMember] public ScalarTimeSeries PerformanceTimeSeries { get; set; }
        [DataMember] public ScalarTimeSeries ExecutionFaultTimeSeries { get; set; }

        public virtual IReadOnlyList<ITimeSeriesBase> GetOutputTimeSeries(IExecutionEntityStore entityStore) => [];

        public void Validate(IObjectValidationContext context) => OnValidate(context);

        protected virtual void OnValidate(IObjectValidationContext context)
        {
        }

        /// <summary>Writes 1 for a fault, else 0, at that time into ExecutionFaultTimeSeries when one is set.</summary>
        public void SaveModelFaultTimeSeries(DateTime time, bool fault, IComputeDispatcherFactory computeDispatcherFactory)
        {
            if (ExecutionFaultTimeSeries is null)
            {
                return;
            }

            DataSample<double>[] samples = [new() { Time = time, Value = fault ? 1 : 0, UpdatedTime = DateTime.UtcNow }];
            ExecutionFaultTimeSeries.Write(samples);
            using var dispatcher = computeDispatcherFactory.Create(Name);
            dispatcher.AppendObservedAndForecastCompute(samples, time, ExecutionFaultTimeSeries);
        }
    }
}

namespace FendaVia.Influx.Execution
{
    public interface IInfluxContext
    {
        InfluxExecutionSimulation Simulation { get; }
    }

    /// <summary>The simulation that the host runs in; Id null for the live one.</summary>
    public sealed class InfluxExecutionSimulation
    {
        public int? Id { get; init; }
    }

    public sealed class InfluxContext : IInfluxContext
    {
        public InfluxExecutionSimulation Simulation { get; } = new();
    }

    public static class InfluxAsyncQueryOptions
    {
        private static readonly AsyncLocal<int?> simulationId = new();

        public static int? SimulationId => simulationId.Value;

        public static void SetSimulation(int? id) => simulationId.Value = id;
    }

    public sealed class ApplicationConfiguration
    {
        public string BaseUrl { get; set; }
    }

    public static class InfluxEnvironment
    {
        public static string DataDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "data");
        public static string ExecutingDirectory { get; set; } = AppContext.BaseDirectory;
        public static ApplicationConfiguration ApplicationConfiguration { get; set; } = new();
    }

    public static class WebServicesUriBuilder
    {
        /// <summary>The absolute URL of a path on the host's base URL.</summary>
        public static string GetWebServiceUrl(ApplicationConfiguration configuration, InfluxExecutionSimulation simulation, string path) =>
            new Uri(new Uri(configuration.BaseUrl.TrimEnd('/') + "/"), path).ToString();
    }

    public interface ITaskProgress
    {
        void ReportProgress(double progress);
    }

    public interface IInfluxTaskExecutionContext
    {
        DateTime CurrentTime { get; }
        IServiceProvider ServiceProvider { get; }
        IModelExecutionRepository ModelExecutionRepository { get; }
        IComputeDispatcherFactory ComputeDispatcherFactory { get; }
        ITaskProgress Progress { get; }
        CancellationToken CancellationToken { get; }
        TaskUserParameters Parameters { get; }
    }

    public abstract class ModelExecution
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public DateTime ForecastTime { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public bool? Success { get; set; }
        public string Errors { get; set; }
        public virtual bool UseFileStorage => false;
        public virtual string RunDirectory => null;
        internal Model Owner { get; set; }

        public void ExecutionEnd(bool success)
        {
            EndTime = DateTime.UtcNow;
            Success = success;
        }
    }

    public class ModelExecution<T> : ModelExecution where T : Model
    {
        public T Model => (T)Owner;
    }

    public interface IModelExecutionRepository
    {
        T CreateNewModelExecution<T>(Model model, string name, DateTime forecastTime) where T : ModelExecution, new();

        void Save(ModelExecution execution);

        void DeleteHistory<T>(DateTime cutoff, Model model) where T : ModelExecution;
    }

    /// <summary>Keeps the executions in memory.</summary>
    public sealed class ModelExecutionRepository : IModelExecutionRepository
    {
        private readonly List<ModelExecution> saved = new();
        private long lastId;

        public IReadOnlyList<ModelExecution> Executions { get { lock (saved) { return saved.ToList(); } } }

        public T CreateNewModelExecution<T>(Model model, string name, DateTime forecastTime) where T : ModelExecution, new() =>
            new() { Id = Interlocked.Increment(ref lastId), Owner = model, Name = name, ForecastTime = forecastTime, StartTime = DateTime.UtcNow };

        public void Save(ModelExecution execution)
        {
            lock (saved)
            {
                if (!saved.Contains(execution))
                {
                    saved.Add(execution);
                }
            }
        }

        public void DeleteHistory<T>(DateTime cutoff, Model model) where T : ModelExecution
        {
            lock (saved)
            {
                saved.RemoveAll(e => e is T && e.Owner == model && e.ForecastTime < cutoff);
            }
        }
    }

    public static class TaskExecutionHelper
    {
        public static void ExecuteModelAndSaveExecutionAndFaultTimeSeries(Model model, IInfluxTaskExecutionContext context, Action<IInfluxTaskExecutionContext> action) =>
            action(context);
    }

    [DataContract(Namespace = "http://schemas.example/influx")]
    public sealed class InfluxSchedulerConfiguration
    {
    }

    [DataContract(Namespace = "http://schemas.example/influx")]
    public sealed class TimeSeriesTriggerConfiguration
    {
    }
}

namespace FendaVia.Influx.Execution.TasksManagement
{
    using FendaVia.Influx.Execution;

    public interface IInfluxTask
    {
        void Execute(IInfluxTaskExecutionContext context);
    }

    public interface ITaskWithUserOptions
    {
        TaskUserParameters GetUserRunDefaultOptions();
    }

    /// <summary>Options of a manual run.</summary>
    public abstract class TaskUserParameters
    {
    }
}

namespace FendaVia.Em2s.OfflineSimulation
{
    using FendaVia.Influx.Execution;

    public interface IOfflineSimulationExecutionContext : IInfluxTaskExecutionContext
    {
    }
}

namespace FendaVia.Influx.OfflineSimulation
{
    using FendaVia.Em2s.OfflineSimulation;
    using FendaVia.Influx.Execution.TasksManagement;

    public interface IOfflineSimulationTask : IInfluxTask
    {
        void ExecuteOffline(IOfflineSimulationExecutionContext context);
    }
}

namespace Lordetro.Em2s.Application.TimeSeries
{
    public interface IComputeDispatcherFactory
    {
        IComputeDispatcher Create(string name);
    }

    public interface IComputeDispatcher : IDisposable
    {
        void AppendObservedAndForecastCompute(DataSample<double>[] dataSamples, DateTime forecastTime, TimeSeriesBase timeSeries);
    }

    /// <summary>Records each batch of dependent computations and tells them to the host's log.</summary>
    public sealed class ComputeDispatcherFactory : IComputeDispatcherFactory
    {
        private readonly Action<string> log;

        public ComputeDispatcherFactory(Action<string> log) => this.log = log;

        public List<string> Lines { get; } = new();

        public IComputeDispatcher Create(string name) => new Dispatcher(name, Write);

        private void Write(string line)
        {
            lock (Lines)
            {
                Lines.Add(line);
            }

            log(line);
        }

        private sealed class Dispatcher(string name, Action<string> write) : IComputeDispatcher
        {
            public void AppendObservedAndForecastCompute(DataSample<double>[] dataSamples, DateTime forecastTime, TimeSeriesBase timeSeries) =>
                write($"compute [{name}] {timeSeries.Name} ({timeSeries.Id}): {dataSamples.Length} samples, forecast time {forecastTime:O}");

            public void Dispose() => write($"compute [{name}] batch end");
        }
    }
}
