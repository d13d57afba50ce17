/*
 * Abstract data contract for samples sent to scripts, with the fields shared by every sample type:
 * time, forecast start, offset from that start, and validity. Known-type attributes let the
 * serializer write the two derived types where this base type is declared.
 */
namespace FendaVia.Influx.ScriptingEngine;

using System.Runtime.Serialization;
using FendaVia.Em2s.TimeSeries;

[DataContract(Name = "DataSample", Namespace = "http://schemas.fendavia.com/influx/scripting/1.0.0")]
[KnownType(typeof(ApiDoubleDataSample))]
[KnownType(typeof(AdvancedApiDoubleDataSample))]
public abstract class ApiDataSample
{
    /// <summary>
    /// Parameterless construction marks the sample valid, and the other fields keep their defaults.
    /// </summary>
    public ApiDataSample()
    {
        IsValid = true;
    }

    /// <summary>
    /// Both constructors fill the fields the same way and differ only in the source type.
    /// </summary>
    protected ApiDataSample(DataSample dataSample)
    {
        var forecastTime = dataSample.GetForecastStartTime();
        Time = dataSample.Time;
        ForecastTime = forecastTime;
        // Offset is measured in seconds from the forecast start. For example, time 12:30 with
        // forecast start 12:00 gives 1800, and a time before the start gives a negative value.
        Offset = (dataSample.Time - forecastTime).TotalSeconds;
        IsValid = dataSample.IsValid;
    }

    protected ApiDataSample(DataSampleRecord<double> dataSampleRecord)
    {
        var forecastTime = dataSampleRecord.GetForecastStartTime();
        Time = dataSampleRecord.Time;
        ForecastTime = forecastTime;
        Offset = (dataSampleRecord.Time - forecastTime).TotalSeconds;
        IsValid = dataSampleRecord.IsValid;
    }

    [DataMember(Name = "forecastTime")]
    public DateTime ForecastTime { get; set; }

    [DataMember(Name = "forecastOffsetSeconds")]
    public double Offset { get; set; }

    [DataMember(Name = "time")]
    public DateTime Time { get; set; }

    [DataMember(Name = "isValid")]
    public bool IsValid { get; set; }
}
