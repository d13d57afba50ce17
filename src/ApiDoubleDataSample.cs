/*
 * Carries a double sample's lower-cased status, quality, flattened tags and optional value for
 * serialization. Both constructors let the base fill the time fields and then share one
 * initializer, so a full sample and a single record map the same way.
 */
namespace FendaVia.Influx.ScriptingEngine;

using System.Linq;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;
using FendaVia.Em2s.TimeSeries;

[DataContract(Namespace = "http://schemas.fendavia.com/influx/scripting/1.0.0")]
public class ApiDoubleDataSample : ApiDataSample
{
    public ApiDoubleDataSample()
    {
    }

    public ApiDoubleDataSample(DataSample<double> dataSample) : base(dataSample)
    {
        InitDataSample(dataSample);
    }

    public ApiDoubleDataSample(DataSampleRecord<double> dataSampleRecord) : base(dataSampleRecord)
    {
        InitDataSample(dataSampleRecord);
    }

    [DataMember(Name = "status")]
    public string Status { get; set; }

    [DataMember(Name = "value")]
    public double? Value { get; set; }

    /// <summary>
    /// Newtonsoft writes quality as the enum member name instead of its number.
    /// </summary>
    [DataMember(Name = "quality")]
    [Newtonsoft.Json.JsonConverter(typeof (StringEnumConverter))]
    public DataSampleQuality? Quality { get; set; }

    [DataMember(Name = "tags")]
    public string[] Tags { get; set; }

    private void InitDataSample(IDataSample<double> dataSample)
    {
        // The status is the enum name in lower case, so a member named Raw is sent as "raw".
        Status = dataSample.Status.ToString().ToLower();
        Quality = dataSample.Quality;
        // A tag named "site" with value "north" becomes "site:north". When the value is null or
        // equal to the name, only "site" is kept.
        var tags = dataSample.Tags.Select(t => t.Name == t.Value || t.Value == null
                ? t.Name
                : t.Name + ":" + t.Value);
        
        Tags = tags.ToArray();

        // Value stays null for missing samples, so they serialize without a number.
        if (!dataSample.IsMissing)
        {
            Value = dataSample.Value;
        }
    }
}
