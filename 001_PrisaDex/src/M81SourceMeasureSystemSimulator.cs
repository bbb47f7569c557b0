/*
 * Simulates an instrument's data streaming and sweep control without hardware. Each timer tick
 * builds rows of random bytes from the configured stream items and appends them, under a lock, to
 * a fixed-size ring buffer. GetAllStreamDataAsB64 drains that buffer as Base64 and resets the
 * stream once the timer has stopped and nothing is left unread. AddStreamItems must be called
 * before StartStream. RateInHz sets both the tick interval and the number of rows each tick
 * produces. Sweep calls are forwarded to hosted drivers that implement IM81SourceSweepApi, and
 * those drivers share one cancellation source so SweepAbort can stop them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using PrisaDex.MCSPlatform.Scripting.Scripting;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.Sources;
using MCSPlatformCommon.Drivers;
using Prism.Ioc;
using RingByteBuffer;
using ITimer = PrisaDex.MLInfrastructure.Interfaces.ITimer;

namespace PrisaDex;

public class M81SourceMeasureSystemSimulator
{
    /// <summary>
    /// Drives row generation; its Tick handler is attached once in the constructor, and
    /// Stop/IsEnabled decide whether ticks still produce data.
    /// </summary>
    private readonly ITimer streamingTimer;
    private readonly Random random;
    /// <summary>
    /// Items that make up one row, in the order their bytes are laid out inside each row.
    /// </summary>
    private readonly List<StreamDataItem> streamingRowItems;
    /// <summary>
    /// Guards the ring buffer between timer-tick writes and the drain in GetAllStreamDataAsB64 and
    /// the clear in ResetStream.
    /// </summary>
    private readonly object lockObject;

    /// <summary>
    /// Not readonly because ForceBufferSize swaps in a buffer of a different capacity.
    /// </summary>
    private SequentialRingBuffer streamingBuffer;
    /// <summary>
    /// rowLimit is the total number of rows to produce and numberRows is how many have been
    /// produced so far; the tick stops the timer when the two are equal.
    /// </summary>
    private int rowLimit;
    private int numberRows;
    private int rowsPerTick;
    private double rateInHz;
    private DataAcquisitionApi api;
    private CancellationTokenSource cancellationTokenSource;
    private DateTime streamStartTime;

    public M81SourceMeasureSystemSimulator(ITimer streamingTimer)
    {
        this.streamingTimer = streamingTimer;
        this.streamingTimer.Tick += this.StreamingTimer_Tick;
        // These defaults agree with each other: 1 Hz means one row every 1 second.
        this.streamingTimer.Interval = TimeSpan.FromSeconds(1);
        this.rowsPerTick = 1;
        this.rateInHz = 1;
        this.random = new Random();
        // Default capacity is 100000 bytes until ForceBufferSize replaces the buffer.
        this.streamingBuffer = new SequentialRingBuffer(100000);
        this.streamingRowItems = new List<StreamDataItem>();
        this.StreamingRowLength = 0;
        this.BufferOverflow = false;
        this.lockObject = new object();
        this.api = null;
        this.cancellationTokenSource = null;
    }

    /// <summary>
    /// When streaming we can send a maximum of 50 rows per second (could be limited by Ethernet speed 
    /// for large buffer sizes).  Attempt to set the timer interval to fulfill the desired rate.
    /// Then calculate the rows per tick to keep it within the M81's max of 50 ticks.
    /// </summary>
    public double RateInHz
    {
        get
        {
            return this.rateInHz;
        }

        set
        {
            // Above 50 Hz, each tick carries several rows so that ticks stay at or below 50 per
            // second. For example, 120 Hz gives rowsPerTick = ceil(2.4) = 3 and a tick rate of 40
            // Hz (a 25 ms interval), which still yields 120 rows per second. A value of 20 gives a
            // 50 ms interval with 1 row per tick.
            double requestedRate = value;
            int rowsPerTick = 1;

            if (value > 50.0)
            {
                rowsPerTick = (int) Math.Ceiling(value / 50.0);
                requestedRate = value / rowsPerTick;
            }

            // The getter returns the rate the caller asked for, not the per-tick rate.
            this.rateInHz = value;
            this.streamingTimer.Interval = TimeSpan.FromSeconds(1.0 / requestedRate);
            this.rowsPerTick = rowsPerTick;
        }
    }

    /// <summary>
    /// Stays true after the timer stops while unread bytes remain, so a caller keeps draining until
    /// the buffer is empty.
    /// </summary>
    public bool IsStreaming => this.streamingTimer.IsEnabled || this.streamingBuffer.CurrentLength > 0;

    public bool BufferOverflow { get; private set; }

    public int StreamingRowLength { get; private set; }

    public int BufferCurrentLength => this.streamingBuffer.CurrentLength;

    public int DigitalInput => 0;

    public int DigitalOutput { get; set; }

    public double LineFrequency => 60;

    public bool LineFrequencyError => false;

    /// <summary>
    /// Must be set before SweepInitiate or SweepReset, because both enumerate it.
    /// </summary>
    public IReadOnlyCollection<HostedDriverBase> HostedDriverCollection { private get; set; }

    public bool SweepInitiateOnStream { get; set; }

    public bool SweepAbortRequested { get; private set; }

    public bool SweepResetRequested { get; private set; }

    public bool SweepInitiateRequested { get; private set; }

    public bool ReadRunning => false;

    public bool ReadStarted { get; set; }

    /// <summary>
    /// Any unread data in the old buffer is discarded.
    /// </summary>
    public void ForceBufferSize(int sizeInBytes)
    {
        this.streamingBuffer = new SequentialRingBuffer(sizeInBytes);
    }

    /// <summary>
    /// After the timer is stopped, later ticks return early on the IsEnabled check. The item list
    /// and row length are cleared as well, so AddStreamItems must be called again before the next
    /// StartStream.
    /// </summary>
    public void ResetStream()
    {
        this.streamingTimer.Stop();
        lock (this.lockObject)
        {
            this.streamingBuffer.Reset();
            this.streamingRowItems.Clear();
            this.StreamingRowLength = 0;
            this.rowLimit = 0;
            this.numberRows = 0;
            this.BufferOverflow = false;
        }
    }

    /// <summary>
    /// Row length accumulates the items' byte sizes. For example, an 8-byte item and a 4-byte item
    /// give 12 bytes. Adding the same items twice repeats those columns in every row.
    /// </summary>
    public void AddStreamItems(ICollection<StreamDataItem> newItems)
    {
        this.streamingRowItems.AddRange(newItems);
        this.StreamingRowLength += newItems.Select(item => item.NumberOfBytes).Sum();
    }

    public void StartStream(int rowsToCollect = 0)
    {
        if (this.streamingRowItems.Count == 0)
        {
            throw new InvalidOperationException("Nothing to stream");
        }

        if (this.streamingTimer.IsEnabled)
        {
            throw new InvalidOperationException("Stream is already in progress");
        }

        // Zero or less means collect without limit until the stream is stopped or reset.
        this.rowLimit = rowsToCollect <= 0 ? int.MaxValue : rowsToCollect;

        if (this.SweepInitiateOnStream)
        {
            this.SweepInitiate();
        }

        // Baseline for the elapsed-seconds value produced for RTI items.
        this.streamStartTime = DateTime.Now;
        this.streamingTimer.Start();
    }

    /// <summary>
    /// The whole buffer is taken at once under the lock. The buffer is then empty, so IsStreaming
    /// reduces to whether the timer runs, and ResetStream runs only after the final rows have been
    /// delivered.
    /// </summary>
    public string GetAllStreamDataAsB64()
    {
        byte[] buffer;
        lock (this.lockObject)
        {
            buffer = new byte[this.streamingBuffer.CurrentLength];
            this.streamingBuffer.Take(buffer);
        }

        string streamDataAsB64 = Convert.ToBase64String(buffer);
        if (!this.IsStreaming)
        {
            this.ResetStream();
        }

        return streamDataAsB64;
    }

    /// <summary>
    /// Returns one comma-separated value per item: "1" or "0" for bool items, and a random double
    /// in [0,1) formatted with the invariant culture otherwise.
    /// </summary>
    public string SimulateMultipleFetch(IEnumerable<StreamDataItem> fetchDataItems)
    {
        return string.Join(",", fetchDataItems.Select(this.GenerateRandomStringData));
    }

    public string SimulateMultipleRead(IEnumerable<StreamDataItem> readDataItems)
    {
        return string.Join(",", readDataItems.Select(this.GenerateRandomStringData));
    }

    /// <summary>
    /// DataAcquisitionApi is resolved from the Prism container only on the first call. Each call
    /// creates a new cancellation source, and only SweepAbort cancels it.
    /// </summary>
    public void SweepInitiate()
    {
        GetApiIfFirstTime();

        this.cancellationTokenSource = new CancellationTokenSource();
        this.SweepInitiateRequested = true;
        // A sweep is only started for an amplitude sweep that is not at a fixed level, or for a
        // frequency sweep that is not at a fixed frequency.
        foreach (IM81SourceSweepApi api in this.HostedDriverCollection.Where(h => h is IM81SourceSweepApi).Cast<IM81SourceSweepApi>())
        {
            // && binds tighter than ||, so this is two alternatives: a non-Level amplitude sweep,
            // or a non-Fixed frequency sweep.
            if (api.SweepType == SweepType.Amplitude && api.AmplitudeSweepMode != AmplitudeSweepMode.Level
                || api.SweepType == SweepType.Frequency && api.FrequencySweepMode != FrequencySweepMode.Fixed)
            {
                api.StartSimulatedSweep(this.api, this.cancellationTokenSource.Token);
            }
        }

        void GetApiIfFirstTime()
        {
            if (this.api == null)
            {
                this.api = ContainerLocator.Container.Resolve<DataAcquisitionApi>();
            }
        }
    }

    public void SweepAbort()
    {
        this.SweepAbortRequested = true;
        // The null-conditional call makes this a no-op if no sweep was ever initiated.
        this.cancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Aborts any running sweep first, then resets every sweep driver whatever its sweep type.
    /// </summary>
    public void SweepReset()
    {
        this.SweepAbort();
        this.SweepResetRequested = true;
        foreach (IM81SourceSweepApi api in this.HostedDriverCollection.Where(h => h is IM81SourceSweepApi).Cast<IM81SourceSweepApi>())
        {
            api.ResetSimulatedSweep();
        }
    }

    public void ReadStart()
    {
        this.ReadStarted = true;
    }

    public void ReadAbort()
    {
        this.ReadStarted = false;
    }

    /// <summary>
    /// Rows are laid out back to back, with items in list order within each row. For example, 2
    /// rows of [8-byte double, 4-byte float] fill 24 bytes at offsets 0, 8, 12 and 20. Zero rows
    /// give an empty array.
    /// </summary>
    private byte[] GenerateRowsOfData(int numberOfRows)
    {
        byte[] data = new byte[this.StreamingRowLength * numberOfRows];
        int i = 0;
        for (int j = 0; j < numberOfRows; j++)
        {
            foreach (StreamDataItem item in this.streamingRowItems)
            {
                this.GenerateRandomData(item).CopyTo(data, i);
                i += item.NumberOfBytes;
            }
        }
        return data;
    }

    private byte[] GenerateRandomData(StreamDataItem item)
    {
        // A case-insensitive "RTI" prefix yields the seconds since StartStream as an 8-byte
        // double. Otherwise a bool becomes 1 byte chosen by clock-tick parity, a float becomes 4
        // bytes, and anything else becomes an 8-byte double in [0,1). The byte order is that of
        // the platform's BitConverter.
        if (item.DataItem.StartsWith("RTI", true, CultureInfo.InvariantCulture))
        {
            return BitConverter.GetBytes((DateTime.Now - this.streamStartTime).TotalSeconds);
        }

        if (item.DataItemType == typeof(bool))
        {
            return BitConverter.GetBytes(DateTime.Now.Ticks % 2 == 0);
        }

        double result = this.random.NextDouble();
        if (item.DataItemType == typeof(float))
        {
            return BitConverter.GetBytes((float) result);
        }
        return BitConverter.GetBytes(result);
    }

    private string GenerateRandomStringData(StreamDataItem item)
    {
        if (item.DataItemType == typeof(bool))
        {
            bool result = DateTime.Now.Ticks % 2 == 0;
            return result ? "1" : "0";
        }

        double result2 = this.random.NextDouble();
        return result2.ToString(CultureInfo.InvariantCulture);
    }

    private void StreamingTimer_Tick(object sender, EventArgs e)
    {
        // Ticks that arrive after Stop are ignored.
        if (!this.streamingTimer.IsEnabled)
        {
            return;
        }

        // The last tick is clipped to the remaining rows. For example, rowLimit 10, rowsPerTick 3
        // and numberRows 9 give 1 row, after which numberRows reaches 10 and the timer stops.
        int remainingRows = this.rowLimit - this.numberRows;
        int amountToGenerate = this.rowsPerTick > remainingRows ? remainingRows : this.rowsPerTick;

        byte[] newRow = this.GenerateRowsOfData(amountToGenerate);
        lock (this.lockObject)
        {
            // When the buffer is full, the oldest bytes are taken off to make room. BufferOverflow
            // then stays true until ResetStream.
            if (this.streamingBuffer.Spare < newRow.Length)
            {
                this.BufferOverflow = true;
                this.streamingBuffer.Take(this.StreamingRowLength * this.rowsPerTick);
            }
            this.streamingBuffer.Put(newRow);
        }

        this.numberRows += amountToGenerate;

        // Equality is enough because the clipping above never lets numberRows pass rowLimit.
        if (this.numberRows == this.rowLimit)
        {
            this.streamingTimer.Stop();
        }
    }
}
