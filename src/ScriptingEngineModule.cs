/*
 * Wires the scripting engine into the host across its lifecycle. Setup registers the session and
 * API service managers, and Starting adds a scripting-model hierarchy group. Started attaches a
 * hierarchy extender to the system hierarchy, and the MVC hook exposes the controller assembly.
 * Initialization registers configurator entities, form metadata and the tree builder. The module
 * depends on the core module.
 */
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Execution.Entity;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.Module;
using Microsoft.Extensions.DependencyInjection;
using Lordetro.Em2s.ExtensibilityModel;
using FendaVia.Influx.ScriptingEngine.Entities;

namespace FendaVia.Influx.ScriptingEngine;

/// <summary>
/// ScriptingEngine module definition.
/// </summary>
[ModuleDependency(typeof(InfluxCoreModule))]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
public class ScriptingEngineModule : InfluxModule
{
    /// <summary>
    /// Setup the module.
    /// </summary>
    /// <param name="setup">The module setup.</param>
    public override void Setup(ExecutionApplicationModuleSetup setup)
    {
        base.Setup(setup);

        // Binds the interfaces used by script sessions and the API service to their
        // implementations.
        setup.RegisterEntityStoreService<IScriptDataSessionManager, ScriptDataSessionManager>();
        setup.RegisterEntityStoreService<IApiServiceManager, ApiServiceManager>();
    }

    /// <summary>
    /// The module is starting.
    /// </summary>
    /// <param name="context">The context.</param>
    public override void Starting(IExecutionApplicationModuleStartingContext context)
    {
        base.Starting(context);
        // Groups ScriptingModel entities in hierarchies under a localized label, resolved from the
        // resource type and key name.
        context.GetService<FendaVia.Influx.Em2sExtensions.Hierarchies.IHierarchyGroupProvider>().RegisterGroup(
            LocalizableString.FromResource(typeof(ScriptingEngineResourcesUI), nameof(ScriptingEngineResourcesUI.ScriptingModel)), typeof(ScriptingModel));
    }

    /// <summary>
    /// The module has started: registers the hierarchy extender.
    /// </summary>
    /// <param name="context">The context.</param>
    public override void Started(IExecutionApplicationModuleStartedContext context)
    {
        base.Started(context);

        // The extender is built on this context's entity store and attached to the standard system
        // hierarchy.
        context.GetService<IHierarchyService>().RegisterHierarchyExtender(StandardHierarchies.System, new HierarchyBuilder(context.EntityStore));
    }

    /// <summary>
    /// Configure MVC for the module.
    /// </summary>
    /// <param name="builder">The builder.</param>
    protected override void OnConfigureMvc(IMvcBuilder builder)
    {
        // Adds the assembly containing ApiServiceController so that MVC discovers its controllers.
        builder.AddApplicationPart(typeof(ApiServiceController).Assembly);
    }

    /// <summary>
    /// Initialize the module.
    /// </summary>
    /// <param name="context">Runtime initialization.</param>
    protected override void OnInitialize(RuntimeInitializationContext context)
    {
        base.OnInitialize(context);

        context.Features.Configurator(
            options =>
            {
                // Registration for the whole assembly is followed by explicit registration of the
                // parameter and property types, then by the form and tree builders.
                options.RegisterObjectEntitiesFromAssembly(this.GetType().Assembly);
                options.RegisterObject<ScriptingModelEntityParameter>();
                options.RegisterObject<EntityProperty>();
                options.RegisterObject<ScriptingModelEntitiesByPropertiesAndHierarchyParameter>();
                options.RegisterConfiguratorFormMetadataBuilder<ScriptingEngineConfigurationFormBuilder>();

                options.RegisterConfiguratorTreeBuilder<ScriptingEngineConfigurationTreeBuilder>();
            });
    }
}
