namespace FendaVia.Influx.ScriptingEngine
{
    using System.Linq;
    using System.Runtime.Serialization;

    using FendaVia.Em2s.TimeSeries;

    /// <summary>
    /// Defines the tabular input timeseries data sample
    /// </summary>
    [DataContract(Namespace = Consts.DataContractNamespace)]
    public class ApiTableFieldDataSample : ApiDataSample
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ApiTableFieldDataSample"/> class.
        /// </summary>
        /// <param name="dataSample">The data sample.</param>
        public ApiTableFieldDataSample(DataSample<TableField> dataSample)
            : base(dataSample)
        {
            // The base constructor has already run. Missing samples and null tables leave Value
            // null.
            if (dataSample.IsNotMissing() && dataSample.Value != null)
            {
                // Each row gives one inner array of its raw column data, in row order. Two rows
                // give an array of length 2.
                this.Value = dataSample.Value.Rows.Select(r => r.ColumnRawData).ToArray();
            }
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        [DataMember(Name = "value")] 
        public object[][] Value { get; set; }
    }
}
