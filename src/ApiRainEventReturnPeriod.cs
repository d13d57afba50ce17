/*
 * Wraps one return period of a rain event as a contract holding its accumulation period, its
 * accumulation and its label.
 */
namespace FendaVia.Influx.ScriptingEngine;

using System.Runtime.Serialization;
using SpecializedRepositories;

[DataContract(Name = "RainEventReturnPeriod", Namespace = "http://schemas.fendavia.com/influx/scripting/1.0.0")]
public class ApiRainEventReturnPeriod
{
    public ApiRainEventReturnPeriod(ReturnPeriod returnPeriod)
    {
        AccumulationPeriod = returnPeriod.AccumulationPeriod;
        Accumulation = returnPeriod.Accumulation;
        // The return period's Label is exposed as Name and serialized as "name".
        Name = returnPeriod.Label;
    }

    [DataMember(Name = "accumulationPeriod")]
    public TimeSpan AccumulationPeriod { get; set; }

    [DataMember(Name = "accumulation")]
    public double Accumulation { get; set; }

    [DataMember(Name = "name")]
    public string Name { get; set; }
}
