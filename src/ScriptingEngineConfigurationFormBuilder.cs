/*
 * Declares which properties the configurator form shows for the scripting model, its two parameter
 * types and the entity property and type definition helpers. Each ForType call chains Show and
 * Hide rules in display order. A second ScriptingModel chain wraps the performance and
 * execution-fault time series in a labelled group after the general fields.
 */
using FendaVia.Em2s;
using FendaVia.Influx.ScriptingEngine.Entities;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Configuration.Services;

namespace FendaVia.Influx.ScriptingEngine;

/// <summary>
/// ScriptingEngine configuration form builder.
/// </summary>
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
public class ScriptingEngineConfigurationFormBuilder : IFormMetadataBuilder
{
    /// <summary>
    /// All rules are registered in this single pass. InspectionDepth and AddChildren are hidden for
    /// the by-properties parameter but shown for the single-entity parameter.
    /// </summary>
    public void Configure(IFormMetadataService metadataService)
    {
        // Fails fast on a missing service before any rule is registered.
        ValidationHelper.IsNotNull(metadataService);

        // Setup model form
        metadataService.ForType<ScriptingModel>()
                       .Show(e => e.InfluxScheduler)
                       .Show(e => e.RunImmediatelyAfterStartup)
                       .Show(e => e.TimeSeriesTrigger)
                       .Show(e => e.Parameters)
                       .Show(e => e.CommandLine)
                       .Show(e => e.CommandLineArguments)
                       .Show(e => e.ExecutionTimeout);

        // This is a second chain on the same type. The group is opened and closed explicitly, so
        // only these two properties fall inside it.
        metadataService.ForType<ScriptingModel>()
                       .BeginGroup(ScriptingEngineResourcesUI.LabelScriptingModel)
                       .Show(e => e.PerformanceTimeSeries)
                       .Show(e => e.ExecutionFaultTimeSeries)
                       .EndGroup();

        // Setup entity parameter
        metadataService.ForType<ScriptingModelEntityParameter>()
                       .Show(e => e.ParameterName)
                       .Show(e => e.InspectionDepth)
                       .Show(e => e.AddChildren)
                       .Show(e => e.Entity)
                       .Show(e => e.EntityTypes);

        // Setup entity by properties and hierarchy parameter
        metadataService.ForType<ScriptingModelEntitiesByPropertiesAndHierarchyParameter>()
                       .Show(e => e.ParameterName)
                       .Hide(e => e.InspectionDepth)
                       .Hide(e => e.AddChildren)
                       .Show(e => e.RootEntity)
                       .Show(e => e.TruncateIntermediateNodes)
                       .Show(e => e.Properties);

        // Entity property
        metadataService.ForType<EntityProperty>()
                       .Show(e => e.Name)
                       .Show(e => e.Value)
                       .Show(e => e.Properties);

        // Entity type definition
        metadataService.ForType<EntityTypeDefinition>()
                       .Show(e => e.TypeName)
                       .Show(e => e.Properties);
    }
}
