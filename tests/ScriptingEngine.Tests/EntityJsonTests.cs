/*
 * Covers how entities become JSON for scripts: the entity endpoint, the entity and hierarchy
 * parameters written into a run's parameters.json, and the filter classes those parameters are
 * built from. RunOptions runs a model whose command is /bin/true, so the only output read is the
 * "options" object that the run wrote. FilterFactory.BuildFilters returns chains whose links are
 * joined through NextLevelFilter. HierarchyEntitySerializer takes those chains together with root
 * entities and produces nested name/children JSON.
 */
using System.Collections.ObjectModel;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Metadata;
using FendaVia.Influx.Entities;
using FendaVia.Influx.ScriptingEngine.Entities;
using FendaVia.Influx.ScriptingEngine.Entities.Filter;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaVia.Influx.ScriptingEngine.Tests;

[Collection("host")]
public class EntityJsonTests(HostFixture host)
{
    /// <summary>
    /// At depth 0 the rain reference is absent, so the ?. lookup gives null; at depth 2 it is
    /// expanded with its name.
    /// </summary>
    [Theory]
    [InlineData(0, null)]
    [InlineData(2, "North rain")]
    public async Task GetEntityAnswersItsJson(int queryDepth, string? rainName)
    {
        var entity = (await host.GetJson($"api/models/development/entity?entity={HostFixture.North}&queryDepth={queryDepth}")).Single();

        Assert.Equal(("FendaVia.Influx.Entities.Area", "North", "N", 12.5), ((string)entity["type"], (string)entity["name"], (string)entity["code"], (double)entity["surface"]));
        Assert.Equal(rainName, (string)entity["rain"]?["name"]);
    }

    [Fact]
    public void EntityParameterWritesTheEntitiesOfItsTypes()
    {
        // Depth 1 with children, limited to Asset, yields Overflow then Pump station. The second
        // one's level reference is written with the Level series id.
        var parameter = new ScriptingModelEntityParameter
        {
            ParameterName = "assets", Entity = host.Entity<EntityBase>(HostFixture.North), InspectionDepth = 1, AddChildren = true,
            EntityTypes = new Collection<EntityTypeDefinition> { new() { TypeName = nameof(Asset) } },
        };

        var assets = RunOptions(parameter)["assets"];

        Assert.Equal(["Overflow", "Pump station"], assets.Select(a => (string)a["name"]));
        Assert.Equal(HostFixture.Level, (string)assets[1]["level"]["id"]);
    }

    [Fact]
    public void HierarchyParameterWritesTheMatchesOrAnErrorForARootOutsideTheHierarchy()
    {
        // Both parameters share the Zone filter "North*" and differ only in their root.
        ScriptingModelEntitiesByPropertiesAndHierarchyParameter Parameter(string name, string root) => new()
        {
            ParameterName = name, RootEntity = new() { Instance = host.Entity<EntityBase>(root) },
            Properties = [new EntityProperty("Zone", "North*")],
        };

        // The Rain root is not in the workspace hierarchy, so its option holds an error object
        // instead of matches, and the other option is unaffected.
        var options = RunOptions(Parameter("zone", HostFixture.North), Parameter("outside", HostFixture.Rain));

        Assert.Equal("Pump station", (string)options["zone"].Single()["children"].Single()["name"]);
        Assert.Equal("The root node[North rain] in the configuration is not found in the WorkspaceHierarchy hierarchy", (string)options["outside"]["error"]);
    }

    /// <summary>
    /// Runs a model built around the given parameters and returns the options object of its
    /// parameters.json. At least one parameter is required, because parameters[0] names the model.
    /// </summary>
    private JObject RunOptions(params ScriptingModelParameter[] parameters)
    {
        var model = new ScriptingModel { Name = "options-" + parameters[0].ParameterName, CommandLine = "/bin/true", ExecutionTimeout = TimeSpan.FromSeconds(30) };
        parameters.ToList().ForEach(model.Parameters.Add);

        // No argument override and no offline time.
        var execution = host.Host.Run(model, null, null);

        // Errors is passed as the assertion message, so a failed run shows why.
        Assert.True(execution.Success, execution.Errors);
        return (JObject)JObject.Parse(File.ReadAllText(Path.Combine(execution.RunDirectory, "parameters.json")))["options"];
    }
}

/// <summary>The filter rules that the entity parameters rest on, over the example workspace's entities.</summary>
[Collection("host")]
public class EntityFilterTests(HostFixture host)
{
    /// <summary>
    /// Exists only to show that EntityTypeFilter rejects derived types.
    /// </summary>
    private sealed class SpecialAsset : Asset
    {
    }

    private IModelMetadata Metadata => host.Host.Services.GetRequiredService<IModelMetadata>();

    [Fact]
    public void FilterFactoryMakesOneChainPerPathAndDropsUnknownTypes()
    {
        // Zone holds two nested entries, a Name property and an Asset type. That gives two chains,
        // each starting with the Zone PropertyFilter and followed by the filter of one nested
        // entry.
        var zone = new EntityProperty("Zone", "*") { Properties = [new EntityProperty("Name", "A"), new EntityTypeDefinition { TypeName = nameof(Asset) }] };

        var chains = FilterFactory.BuildFilters(zone, null, Metadata);

        Assert.Equal(2, chains.Count);
        Assert.All(chains, c => Assert.IsType<PropertyFilter>(c));
        Assert.Equal([typeof(PropertyFilter), typeof(EntityTypeFilter)], chains.Select(c => c.NextLevelFilter.GetType()));
        // An unknown type name gives no chain at all rather than an error.
        Assert.Empty(FilterFactory.BuildFilters(new EntityTypeDefinition { TypeName = "NoSuchType" }, null, Metadata));
    }

    /// <summary>
    /// The cases show that "*" matches any run of characters but the rest must match from the start
    /// ("orth*" fails), that "?" is not a wildcard ("Nor?h" fails), and that dotted names follow a
    /// reference (Parent.Name).
    /// </summary>
    [Theory]
    [InlineData("Zone", "North*", "Pump station", true)]
    [InlineData("Zone", "orth*", "Pump station", false)]
    [InlineData("Zone", "*-2", "Overflow", true)]
    [InlineData("Parent.Name", "Nor?h", "Pump station", false)]
    [InlineData("Parent.Name", "No*", "Pump station", true)]
    [InlineData("Code", "PS1", "Pump station", true)]
    [InlineData("InService", "True", "Pump station", false)]
    public void PropertyFilterMatchesWildcardsDottedNamesAndExtendedProperties(string name, string value, string entity, bool accepted)
    {
        var target = host.Host.Services.GetRequiredService<IEntityStore>().Entities.Single(e => e.Name == entity);

        Assert.Equal(accepted, new PropertyFilter(new EntityProperty(name, value)).IsAccepted(target));
    }

    [Fact]
    public void EntityTypeFilterMatchesTheExactType()
    {
        // Only the exact type passes: the subclass and Area are rejected.
        var filter = new EntityTypeFilter(typeof(Asset));

        Assert.True(filter.IsAccepted(new Asset()));
        Assert.False(filter.IsAccepted(new SpecialAsset()));
        Assert.False(filter.IsAccepted(new Area()));
    }

    [Fact]
    public void OrFilterCloneKeepsItsPlainMembers()
    {
        // A clone of nested Or and And wrappers still applies the inner type filter.
        var clone = (IEntityFilter)new OrFilters(new AndFilters(new EntityTypeFilter(typeof(Asset)))).Clone();

        Assert.True(clone.IsAccepted(new Asset()));
        Assert.False(clone.IsAccepted(new Area()));
    }

    /// <summary>
    /// With only the code filter, North is kept above Pump station unless truncating drops it. When
    /// Area is the first level, North matches that level and stays even when truncating. When Asset
    /// is the first level, North fails it and nothing is written.
    /// </summary>
    [Theory]
    [InlineData(null, false, "North>Pump station")]
    [InlineData(null, true, "Pump station")]
    [InlineData(nameof(Area), true, "North>Pump station")]
    [InlineData(nameof(Asset), false, "")]
    public void FilterLevelsKeepOrTruncateIntermediateNodes(string? firstLevelType, bool truncate, string expected)
    {
        var serializer = new HierarchyEntitySerializer(Metadata, host.Host.Services.GetRequiredService<IEntityStore>(),
            host.Host.Services.GetRequiredService<IHierarchyService>(), truncate);
        var code = new EntityProperty("Code", "PS*");
        var filters = FilterFactory.BuildFilters(firstLevelType is null ? code : new EntityTypeDefinition { TypeName = firstLevelType, Properties = [code] }, null, Metadata);

        // 9999 is a depth large enough not to cut the walk.
        var json = JArray.Parse(serializer.SerializeEntities([host.Entity<EntityBase>(HostFixture.North)], true, filters, 9999));

        Assert.Equal(expected, string.Join(";", json.Select(Path)));
    }

    /// <summary>
    /// Renders a node as its name, or as name followed by "&gt;" and its children joined by commas;
    /// for example, North with one child gives "North&gt;Pump station".
    /// </summary>
    private static string Path(JToken node) =>
        node["children"] is JArray children ? node["name"] + ">" + string.Join(",", children.Select(Path)) : (string)node["name"];
}
