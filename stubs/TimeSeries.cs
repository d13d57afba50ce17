// Stand-in for the host platform: in-memory time series and their data samples.
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Em2s.TimeSeries
{
    public enum DataSampleStatus
    {
        Raw,
        Estimated,
        Reconstructed,
        User,
    }

    public enum DataSampleQuality
    {
        Good,
        Uncertain,
        Bad,
    }

    [Flags]
    public enum TimeSeriesExtensionQueryFlags
    {
        None = 0,
        IncludeTags = 1,
        IncludeStatus = 2,
    }

    public sealed class DataSampleTag
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public interface IDataSample<T>
    {
        DateTime Time { get; }
        T Value { get; }
        bool IsMissing { get; }
        bool IsValid { get; }
        DataSampleStatus Status { get; }
        DataSampleQuality? Quality { get; }
        IReadOnlyList<DataSampleTag> Tags { get; }
    }

    /// <summary>What one status holds of a sample.</summary>
    public sealed class DataSampleRecord<T> : IDataSample<T>
    {
        public DateTime Time { get; set; }
        public DateTime? ForecastTime { get; set; }
        public T Value { get; set; }
        public bool IsMissing { get; set; }
        public bool IsValid { get; set; } = true;
        public DataSampleStatus Status { get; set; }
        public DataSampleQuality? Quality { get; set; }
        public List<DataSampleTag> Tags { get; set; } = new();
        public DateTime UpdatedTime { get; set; }

        IReadOnlyList<DataSampleTag> IDataSample<T>.Tags => Tags;

        public DateTime GetForecastStartTime() => ForecastTime ?? Time;
    }

    /// <summary>A sample at one time; an observed one has no forecast time.</summary>
    public abstract class DataSample
    {
        public DateTime Time { get; set; }
        public DateTime? ForecastTime { get; set; }
        public bool IsMissing { get; set; }
        public bool IsValid { get; set; } = true;
        public DateTime UpdatedTime { get; set; }

        public DateTime GetForecastStartTime() => ForecastTime ?? Time;

        public bool IsNotMissing() => !IsMissing;
    }

    /// <summary>The sample shows the record saved last; RecordByStatus holds one record per status.</summary>
    public class DataSample<T> : DataSample, IDataSample<T>
    {
        public T Value { get; set; }
        public DataSampleStatus Status { get; set; }
        public DataSampleQuality? Quality { get; set; }
        public List<DataSampleTag> Tags { get; set; } = new();
        [JsonProperty] private List<DataSampleRecord<T>> Records { get; set; } = new();

        IReadOnlyList<DataSampleTag> IDataSample<T>.Tags => Tags;

        [JsonIgnore]
        public DataSampleRecordCollection<T> RecordByStatus => new(Records.Count > 0 ? Records : [ToRecord()]);

        /// <summary>Takes the newer sample's fields and its record, in place of the record of the same status.</summary>
        public void Update(DataSample<T> newer)
        {
            var records = RecordByStatus.Where(r => r.Status != newer.Status).Append(newer.ToRecord()).ToList();
            (Value, Status, Quality, Tags, IsMissing, IsValid, UpdatedTime) =
                (newer.Value, newer.Status, newer.Quality, newer.Tags, newer.IsMissing, newer.IsValid, newer.UpdatedTime);
            Records = records;
        }

        private DataSampleRecord<T> ToRecord() => new()
        {
            Time = Time, ForecastTime = ForecastTime, Value = Value, IsMissing = IsMissing, IsValid = IsValid,
            Status = Status, Quality = Quality, Tags = Tags, UpdatedTime = UpdatedTime,
        };
    }

    public sealed class DataSampleRecordCollection<T> : ReadOnlyCollection<DataSampleRecord<T>>
    {
        public DataSampleRecordCollection(IList<DataSampleRecord<T>> records) : base(records)
        {
        }

        public DataSampleRecord<T> this[DataSampleStatus status] => this.Single(r => r.Status == status);

        public bool Contains(DataSampleStatus status) => this.Any(r => r.Status == status);
    }

    public sealed class TableField
    {
        public List<TableRow> Rows { get; set; } = new();
    }

    public sealed class TableRow
    {
        public object[] ColumnRawData { get; set; }
    }

    public interface ITimeSeriesBase : IEntityBase
    {
    }

    public abstract class TimeSeriesBase : EntityBase, ITimeSeriesBase
    {
    }

    /// <summary>A series holding its samples: observed ones, and forecast ones by the time they were issued.</summary>
    public abstract class TimeSeries<T> : TimeSeriesBase
    {
        [JsonProperty] public List<DataSample<T>> Samples { get; set; } = new();

        /// <summary>The observed samples in [start, end].</summary>
        public DataSample<T>[] GetDataSamples(DateTime start, DateTime end, bool includeMissing, TimeSeriesExtensionQueryFlags queryFlags = TimeSeriesExtensionQueryFlags.None, Func<DataSample<T>, bool>? predicate = null) =>
            InRange(Samples.Where(s => s.ForecastTime is null), start, end, includeMissing).Where(s => predicate?.Invoke(s) ?? true).ToArray();

        /// <summary>The observed samples and, at times with none, the last forecast's.</summary>
        public DataSample<T>[] GetBestDataSamples(DateTime start, DateTime end, bool includeMissing, bool includeForecast, TimeSeriesExtensionQueryFlags queryFlags = TimeSeriesExtensionQueryFlags.None)
        {
            var observed = GetDataSamples(start, end, includeMissing, queryFlags);
            if (!includeForecast)
            {
                return observed;
            }

            var forecast = GetLastForecastDataSamples(start, end, DateTime.MaxValue).Where(f => observed.All(o => o.Time != f.Time));
            return observed.Concat(forecast).OrderBy(s => s.Time).ToArray();
        }

        /// <summary>The samples of the latest forecast issued at or before the forecast time.</summary>
        public DataSample<T>[] GetLastForecastDataSamples(DateTime start, DateTime end, DateTime forecastTime)
        {
            var last = Samples.Where(s => s.ForecastTime <= forecastTime).Max(s => s.ForecastTime);
            return InRange(Samples.Where(s => last != null && s.ForecastTime == last), start, end, true).ToArray();
        }

        /// <summary>Stores the samples, each replacing the one of the same time and forecast.</summary>
        public void Write(IEnumerable<DataSample<T>> samples)
        {
            lock (Samples)
            {
                foreach (var sample in samples)
                {
                    var existing = Samples.Find(s => s.Time == sample.Time && s.ForecastTime == sample.ForecastTime);
                    if (existing is null)
                    {
                        Samples.Add(sample);
                    }
                    else
                    {
                        existing.Update(sample);
                    }
                }

                Samples.Sort((a, b) => a.Time.CompareTo(b.Time));
            }
        }

        /// <summary>An end left unset (the first day of year 1, after any time zone shift) leaves the range open.</summary>
        private static IEnumerable<DataSample<T>> InRange(IEnumerable<DataSample<T>> samples, DateTime start, DateTime end, bool includeMissing) =>
            samples.Where(s => s.Time >= start && (s.Time <= end || end < new DateTime(1, 1, 2)) && (includeMissing || !s.IsMissing)).OrderBy(s => s.Time);
    }

    public class ScalarTimeSeries : TimeSeries<double>
    {
        private TimeSource source;

        /// <summary>The source that saves samples; null for a series without time source.</summary>
        [JsonProperty]
        public TimeSource Source
        {
            get => source;
            set
            {
                source = value;
                if (value != null)
                {
                    value.Series = this;
                }
            }
        }
    }

    public class TableTimeSeries : TimeSeries<TableField>
    {
    }

    public class TimeSource
    {
        internal ScalarTimeSeries Series { get; set; }

        /// <summary>Samples after the forecast time belong to the forecast issued then; the others are observed.</summary>
        public Task SaveDataSamplesAsync(IEnumerable<DataSample<double>> samples, DateTime forecastTime)
        {
            var now = DateTime.UtcNow;
            foreach (var sample in samples)
            {
                sample.ForecastTime = sample.Time > forecastTime ? forecastTime : null;
                sample.UpdatedTime = now;
            }

            Series.Write(samples);
            return Task.CompletedTask;
        }
    }

    /// <summary>A change of samples between two times.</summary>
    public sealed class TimeSeriesDataSamplesChange
    {
        public TimeSeriesDataSamplesChange(ITimeSeriesBase timeSeries, DateTime start, DateTime end)
        {
            TimeSeries = timeSeries;
            Start = start;
            End = end;
        }

        public ITimeSeriesBase TimeSeries { get; }
        public DateTime Start { get; }
        public DateTime End { get; }
    }
}

namespace FendaVia.Influx.TimeSeries
{
    public enum DataSamplesTypes
    {
        Observed,
        Best,
        LastForecast,
    }

    public static class InfluxDataSampleHelper
    {
        public static DataSampleBuilder<double> CreateRawBuilder(DateTime time, double value, bool isValid) =>
            new(new DataSample<double> { Time = time, Value = value, IsValid = isValid, Status = DataSampleStatus.Raw });

        public static DataSampleBuilder<T> CreateMissingBuilder<T>(DateTime time) =>
            new(new DataSample<T> { Time = time, IsMissing = true, Status = DataSampleStatus.Raw });
    }

    public sealed class DataSampleBuilder<T>
    {
        private readonly DataSample<T> sample;

        internal DataSampleBuilder(DataSample<T> sample) => this.sample = sample;

        public DataSampleBuilder<T> WithValidity(bool isValid) { sample.IsValid = isValid; return this; }
        public DataSampleBuilder<T> WithStatus(DataSampleStatus status) { sample.Status = status; return this; }
        public DataSampleBuilder<T> WithQuality(DataSampleQuality quality) { sample.Quality = quality; return this; }

        /// <summary>A tag "name:value", or a name alone.</summary>
        public DataSampleBuilder<T> WithTag(string tag)
        {
            var parts = tag.Split(':', 2);
            sample.Tags.Add(new DataSampleTag { Name = parts[0], Value = parts.Length > 1 ? parts[1] : null });
            return this;
        }

        public static implicit operator DataSample<T>(DataSampleBuilder<T> builder) => builder.sample;
    }
}
