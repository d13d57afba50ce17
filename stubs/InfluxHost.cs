// Stand-in for the host platform: the runtime that loads a workspace and a module, serves the module's
// API on Kestrel and runs its model tasks on typed commands.
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.OfflineSimulation;
using FendaVia.Em2s.Runtime;
using FendaVia.Influx.Em2sExtensions.Hierarchies;
using FendaVia.Influx.Events;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Execution.TasksManagement;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.Module;
using FendaVia.Influx.OfflineSimulation;
using FendaVia.Influx.SpecializedRepositories;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Application.TimeSeries;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;
using Lordetro.Em2s.ExtensibilityModel;

namespace FendaVia.Influx.Host;

/// <summary>The workspace file: the entities of the store and the rain events, as Newtonsoft JSON where a
/// $type names a class and a $ref points at an object written before.</summary>
public sealed class Workspace
{
    public static readonly JsonSerializerSettings Settings = new()
    {
        TypeNameHandling = TypeNameHandling.Auto,
        PreserveReferencesHandling = PreserveReferencesHandling.Objects,
    };

    public List<EntityBase> Entities { get; set; } = new();
    public List<RainEvent> RainEvents { get; set; } = new();

    public static Workspace Load(string path) => JsonConvert.DeserializeObject<Workspace>(File.ReadAllText(path), Settings);
}

public sealed class InfluxHost
{
    private readonly WebApplication app;
    private readonly TextWriter output;

    private InfluxHost(WebApplication app, TextWriter output)
    {
        this.app = app;
        this.output = output;
        ComputeDispatchers = new ComputeDispatcherFactory(output.WriteLine);
    }

    public IServiceProvider Services => app.Services;
    public string BaseUrl => InfluxEnvironment.ApplicationConfiguration.BaseUrl;
    public ModelExecutionRepository Executions { get; } = new();
    public ComputeDispatcherFactory ComputeDispatchers { get; }

    /// <summary>Starts the host with the workspace of args[0], runs the typed commands of standard input,
    /// then serves until it is stopped.</summary>
    public static async Task RunAsync(string[] args, InfluxModule module)
    {
        var host = await StartAsync(args[0], args[1..], module, Console.Out);
        for (var line = Console.ReadLine(); line != null; line = Console.ReadLine())
        {
            host.Command(line);
        }

        await host.app.WaitForShutdownAsync();
    }

    /// <summary>Loads the workspace, runs the module's lifecycle, starts serving and tells what the module set up.</summary>
    public static async Task<InfluxHost> StartAsync(string workspacePath, string[] args, InfluxModule module, TextWriter output)
    {
        var workspace = Workspace.Load(workspacePath);
        var store = new EntityStore(workspace.Entities);
        var metadata = new ModelMetadata();
        workspace.Entities.Select(e => e.GetType()).Distinct().ToList().ForEach(metadata.Register);
        store.GetEntities<FendaVia.Influx.Entities.UserEventConfiguration>().ToList().ForEach(e => EventDefinition.Register(new EventDefinition(e.Id, e.Name)));

        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        if (builder.Configuration["DataDirectory"] is { } dataDirectory)
        {
            InfluxEnvironment.DataDirectory = Path.GetFullPath(dataDirectory);
        }

        InfluxEnvironment.ExecutingDirectory = AppContext.BaseDirectory;
        var eventRepository = new EventRepository();
        builder.Services
            .AddSingleton<IEntityStore>(store)
            .AddSingleton<IExecutionEntityStore>(store)
            .AddSingleton<IModelMetadata>(metadata)
            .AddSingleton<IHierarchyService>(new HierarchyService(store))
            .AddSingleton<IHierarchyGroupProvider, HierarchyGroupProvider>()
            .AddSingleton<IInfluxContext, InfluxContext>()
            .AddSingleton<IEventRepository>(eventRepository)
            .AddSingleton<IEventManager>(new EventManager(eventRepository))
            .AddSingleton<IEventManagerConfiguration, EventManagerConfiguration>()
            .AddSingleton<IEventWorkflowManager, EventWorkflowManager>()
            .AddSingleton<IRainEventRepository>(new RainEventRepository(workspace.RainEvents));

        module.Setup(new ExecutionApplicationModuleSetup(builder.Services));

        var initialization = new RuntimeInitializationContext();
        module.Initialize(initialization);
        var configurator = initialization.Features.Get<ConfiguratorOptions>();
        configurator.ObjectTypes.ForEach(metadata.Register);
        var forms = new FormMetadataService();
        configurator.FormMetadataBuilders.ForEach(t => ((IFormMetadataBuilder)Activator.CreateInstance(t)).Configure(forms));
        var tree = new ConfigurationTreeService();
        tree.AddNode(new ConfigurationTreeNode { Id = StandardNodes.ModelsNodeId, Name = "Models" }, Guid.Empty);
        configurator.TreeBuilders.ForEach(t => ((IConfigurationTreeServiceBuilder)Activator.CreateInstance(t)).Configure(tree));

        module.ConfigureMvc(builder.Services.AddControllers().AddNewtonsoftJson());

        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (Exception e)
            {
                context.Response.StatusCode = e is BadHttpRequestException bad ? bad.StatusCode : StatusCodes.Status500InternalServerError;
                await context.Response.WriteAsync(e.GetType().Name + ": " + e.Message);
            }
        });
        app.MapControllers();

        var moduleContext = new ExecutionApplicationModuleContext(app.Services);
        module.Starting(moduleContext);
        await app.StartAsync();
        InfluxEnvironment.ApplicationConfiguration = new ApplicationConfiguration
        {
            BaseUrl = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First(),
        };
        module.Started(moduleContext);

        var host = new InfluxHost(app, output);
        host.Tell(tree, forms, store, metadata);
        foreach (var model in store.GetEntities<Model>().Where(m => m.GetType().GetProperty("RunImmediatelyAfterStartup")?.GetValue(m) is true))
        {
            host.Run(model, null, null);
        }

        return host;
    }

    public Task StopAsync() => app.StopAsync();

    /// <summary>`run NAME [ARGUMENTS]` or `offline NAME TIME`.</summary>
    public void Command(string line)
    {
        var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || (parts[0] != "run" && parts[0] != "offline") || (parts[0] == "offline" && parts.Length < 3))
        {
            output.WriteLine("commands: run NAME [ARGUMENTS] | offline NAME TIME");
            return;
        }

        var model = Services.GetRequiredService<IEntityStore>().GetEntities<Model>().FirstOrDefault(m => m.Name == parts[1]);
        if (model is null)
        {
            output.WriteLine($"unknown model '{parts[1]}'");
            return;
        }

        var offlineTime = parts[0] == "offline"
            ? DateTime.Parse(parts[2], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
            : (DateTime?)null;
        Run(model, parts[0] == "run" && parts.Length > 2 ? parts[2] : null, offlineTime);
    }

    /// <summary>Runs a model task through Execute, or ExecuteOffline at the offline time; manual arguments
    /// go into the model's default run options.</summary>
    public ModelExecution Run(Model model, string? arguments, DateTime? offlineTime)
    {
        TaskUserParameters parameters = null;
        if (arguments != null && model is ITaskWithUserOptions withOptions)
        {
            parameters = withOptions.GetUserRunDefaultOptions();
            parameters.GetType().GetProperty("CommandLineArguments")?.SetValue(parameters, arguments);
        }

        var context = new TaskContext(this, offlineTime ?? DateTime.Now, parameters);
        try
        {
            if (offlineTime is null)
            {
                ((IInfluxTask)model).Execute(context);
            }
            else
            {
                ((IOfflineSimulationTask)model).ExecuteOffline(context);
            }
        }
        catch (Exception e)
        {
            output.WriteLine($"run {model.Name} failed: {e.GetType().Name}: {e.Message}");
        }

        var execution = Executions.Executions.LastOrDefault(e => e.Owner == model);
        output.WriteLine($"execution {execution?.Id} of {model.Name}: folder {execution?.RunDirectory}, success {execution?.Success}, errors {execution?.Errors?.Split('\n')[0]}");
        return execution;
    }

    private void Tell(ConfigurationTreeService tree, FormMetadataService forms, EntityStore store, ModelMetadata metadata)
    {
        output.WriteLine("Configuration tree:");
        foreach (var node in tree.Nodes)
        {
            var parent = tree.Nodes.FirstOrDefault(n => n.Id == node.ParentId)?.Name ?? "(root)";
            var container = node is EntityContainerNode c ? $", container of {c.EntityType.Name}, hierarchical {c.HierarchicalMode}" : "";
            output.WriteLine($"  {parent} > {node.DisplayName?.ToString() ?? node.Name}{container}");
        }

        output.WriteLine("Forms:");
        foreach (var (type, fields) in forms.Forms)
        {
            output.WriteLine($"  {type.Name}: " + string.Join(", ", fields.Where(f => f.Visible).Select(f => f.Group is null ? f.DisplayName : $"{f.Group}/{f.DisplayName}")));
        }

        output.WriteLine("System hierarchy:");
        var hierarchies = Services.GetRequiredService<IHierarchyService>();
        TellNodes(hierarchies.Build(StandardHierarchies.System).RootNodes, "  ");

        foreach (var model in store.GetEntities<Model>())
        {
            var validation = new ObjectValidationContext(metadata);
            model.Validate(validation);
            output.WriteLine($"Model {model.Name}: " + (validation.Errors.Count == 0 ? "valid" : string.Join("; ", validation.Errors)));
        }
    }

    private void TellNodes(IEnumerable<HierarchyNodeView> nodes, string indent)
    {
        foreach (var node in nodes)
        {
            output.WriteLine(indent + node.DisplayName);
            TellNodes(node.Children, indent + "  ");
        }
    }

    /// <summary>The context of one task run.</summary>
    private sealed class TaskContext(InfluxHost host, DateTime currentTime, TaskUserParameters parameters) : IOfflineSimulationExecutionContext, ITaskProgress
    {
        public DateTime CurrentTime => currentTime;
        public IServiceProvider ServiceProvider => host.Services;
        public IModelExecutionRepository ModelExecutionRepository => host.Executions;
        public IComputeDispatcherFactory ComputeDispatcherFactory => host.ComputeDispatchers;
        public ITaskProgress Progress => this;
        public CancellationToken CancellationToken => host.app.Lifetime.ApplicationStopping;
        public TaskUserParameters Parameters => parameters;

        public void ReportProgress(double progress) => host.output.WriteLine($"progress {progress:0.#}%");
    }
}
