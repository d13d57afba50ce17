/*
 * Adds one non-hierarchical container node for scripting models under the models node of the
 * configurator tree. The same localized label serves as both display name and node name.
 */
using FendaVia.Em2s;
using FendaVia.Influx.Configuration;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;

namespace FendaVia.Influx.ScriptingEngine;

public class ScriptingEngineConfigurationTreeBuilder : IConfigurationTreeServiceBuilder
{
    public void Configure(IConfigurationTreeService treeService)
    {
        ValidationHelper.IsNotNull(treeService);

        var models = treeService.GetModelsNode();

        var scriptingModelNodeContainer =
            EntityContainerNode.Create<ScriptingModel>()
                               .WithHierarchicalMode(false)
                               .WithDisplayName(LocalizableString.FromResource(() => ScriptingEngineResourcesUI.LabelScriptingModel))
                               .WithName(ScriptingEngineResourcesUI.LabelScriptingModel)
                               .Build();

        // The node is attached by its parent's id, taken from the models node fetched above.
        treeService.AddNode(scriptingModelNodeContainer, models.Id);
    }
}
