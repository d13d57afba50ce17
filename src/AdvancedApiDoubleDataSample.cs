/*
 * Turns a time-series double sample into a serializable contract that adds, beside the base value,
 * its last update time and one nested sample for each of the raw, user, reconstructed and
 * estimated records it holds. The sample-based constructor fills all of these; the record-based
 * one fills only the inherited fields.
 */
namespace FendaVia.Influx.ScriptingEngine;

using System.Runtime.Serialization;
using FendaVia.Em2s.TimeSeries;

[DataContract(Namespace = "http://schemas.fendavia.com/influx/scripting/1.0.0")]
public class AdvancedApiDoubleDataSample : ApiDoubleDataSample
{
    public AdvancedApiDoubleDataSample()
    {
    }

    public AdvancedApiDoubleDataSample(DataSample<double> dataSample) : base(dataSample)
    {
        UpdatedTime = dataSample.UpdatedTime;

        // Each status is converted only when the sample holds a record for it, so a status the
        // sample lacks leaves its property null instead of failing the indexer lookup.
        if (dataSample.RecordByStatus.Contains(DataSampleStatus.Raw))
        {
            Raw = new ApiDoubleDataSample(dataSample.RecordByStatus[DataSampleStatus.Raw]);
        }

        if (dataSample.RecordByStatus.Contains(DataSampleStatus.User))
        {
            User = new ApiDoubleDataSample(dataSample.RecordByStatus[DataSampleStatus.User]);
        }

        if (dataSample.RecordByStatus.Contains(DataSampleStatus.Reconstructed))
        {
            Reconstructed = new ApiDoubleDataSample(dataSample.RecordByStatus[DataSampleStatus.Reconstructed]);
        }

        if (dataSample.RecordByStatus.Contains(DataSampleStatus.Estimated))
        {
            Estimated = new ApiDoubleDataSample(dataSample.RecordByStatus[DataSampleStatus.Estimated]);
        }
    }

    /// <summary>
    /// A single record carries no per-status history, so UpdatedTime keeps its default and the four
    /// nested samples stay null.
    /// </summary>
    public AdvancedApiDoubleDataSample(DataSampleRecord<double> dataSampleRecord) : base(dataSampleRecord)
    {
    }

    [DataMember(Name = "updatedTime")]
    public DateTime UpdatedTime { get; private set; }

    [DataMember(Name = "raw")]
    public ApiDoubleDataSample Raw { get; set; }

    [DataMember(Name = "estimated")]
    public ApiDoubleDataSample Estimated { get; set; }

    [DataMember(Name = "reconstructed")]
    public ApiDoubleDataSample Reconstructed { get; set; }

    [DataMember(Name = "user")]
    public ApiDoubleDataSample User { get; set; }
}
