/*
 * Tracks the progress of one render from repeated RenderProgress calls and derives speed,
 * remaining-time and output-size figures from them. The constructor reads the render dialog to
 * choose between counting frames and counting percent, and sizes two ring buffers: one for recent
 * frame timestamps and one for recent finish-time estimates. Each RenderProgress call stamps the
 * time with pauses removed, advances Value, and then recomputes figures through
 * UpdateRenderMetrics and UpdateOutputFileMetrics. Finish does one last update. PauseStart and
 * PauseEnd are called in pairs so that the accumulated pause time shifts both the timestamps and
 * the remaining-time readouts.
 */
using System;
using System.IO;

using ScriptPortal.Vegas;

namespace Draverix.Extensions.RenderProgress
{
  class RenderData
  {
    /// <summary>
    /// Circular store of the latest values, holding either doubles or DateTimes; each instance
    /// keeps to one type, because GetAverage picks its mode from the type found in slot 0.
    /// </summary>
    class RingBuffer
    {
      const int defaultSize = 50;

      int position = 0;
      int count = 0;
      int size = defaultSize;
      /// <summary>
      /// The array always has 50 slots; Size only limits how many are used, so the usable size
      /// stays at or below 50.
      /// </summary>
      object[] buffer = new object[defaultSize];

      void Put(object value)
      {
        // Once full, each put overwrites the oldest slot: after 60 puts into a 50-slot buffer,
        // count is 50 and position is 10.
        buffer[position] = value;
        position = (position + 1) % size;
        if (count < size)
          ++count;
      }

      public void Clear()
      {
        // Only the indices are reset; old slot contents stay until later puts overwrite them.
        position = 0;
        count = 0;
      }
      public void Put(double value)
      {
        Put((object)value);
      }
      public void Put(DateTime value)
      {
        Put((object)value);
      }

      public double GetAverage()
      {
        if (count == 0)
          return 0d;

        // For doubles, returns the mean of the stored values and ignores NaN. Infinities are left
        // out of the mean, so {10, +inf, 20} gives 15, while {+inf} alone gives +inf.
        if (buffer[0] is double)
        {
          double average = 0;
          int divisor = 0;
          bool hasInfinity = false;
          for (int ii = 0; ii < count; ++ii)
          {
            // Walks backwards from the newest entry; adding size before subtracting keeps the
            // index non-negative.
            double value = (double)buffer[(position + size - ii - 1) % size];
            if (Double.IsInfinity(value))
              hasInfinity = true;
            else if (!Double.IsNaN(value))
            {
              average += value;
              ++divisor;
            }
          }
          if (divisor > 0)
            return average / divisor;
          else if (hasInfinity)
            return Double.PositiveInfinity;
          else
            return 0d;
        }
        else if (count < 2)
        {
          // A rate needs at least two timestamps.
          return 0d;
        }
        else
        {
          // Returns entries per second across the stored span: 5 stamps spanning 2 seconds give (5
          // - 1) / 2 = 2 per second.
          int latest = (position + size - 1) % size;
          int earliest = (position + size - count) % size;
          TimeSpan duration = (DateTime)buffer[latest] - (DateTime)buffer[earliest];
          return (count - 1) / duration.TotalSeconds;
        }
      }

      public object GetLatest()
      {
        if (count == 0)
          return null;

        // Newest entry.
        return buffer[(position + size - 1) % size];
      }

      public int Size
      {
        get { return size; }
        set {
          // Wraps position and clamps count so that later reads stay inside the new size.
          size = value;
          position = position % size;
          if (count > size)
            count = size;
        }
      }
    }

    #region Metric catalog

    /// <summary>
    /// Frames adds one step per progress call, up to OutputFrameLength; Percent takes the reported
    /// percentage against a Maximum of 100.
    /// </summary>
    public enum ProgressMode
    {
      Frames,
      Percent,
    };

    public long Maximum { get; private set; }
    public long Value { get; private set; }
    public double Progress { get; private set; }

    public string ProjectName { get; private set; }
    public string ActualFilename { get; private set; }
    public string OutputFilename { get; private set; }
    public double FrameRate { get; private set; }
    public Timecode OutputLength { get; private set; }
    public long OutputFrameLength { get; private set; }
    public Guid RendererId { get; private set; }
    public ProgressMode Mode { get; private set; }
    public bool IsPrerender { get; private set; }

    public double AverageRenderSpeed { get; private set; }
    public double CurrentRenderSpeed { get; private set; }
    public TimeSpan AverageRemainingTime
    {
      get
      {
        // averageEstimate is the number of seconds from renderStart to the projected finish on the
        // pause-free clock. Adding pauseDuration maps it back to wall-clock time before now is
        // subtracted. A negative result becomes zero; an infinite result, or one over maxSeconds,
        // becomes TimeSpan.MaxValue.
        double estimate = averageEstimate;
        if (Double.IsInfinity(estimate))
          return TimeSpan.MaxValue;

        double seconds = (renderStart.AddSeconds(estimate) + pauseDuration - DateTime.Now).TotalSeconds;
        if (seconds < 0)
          return TimeSpan.Zero;
        if (seconds > maxSeconds)
          return TimeSpan.MaxValue;
        return TimeSpan.FromSeconds(seconds);
      }
    }
    public TimeSpan CurrentRemainingTime
    {
      get
      {
        // Same conversion as AverageRemainingTime, but it uses the mean of the recent estimates,
        // so it follows short-term speed changes.
        double estimate = timeEstimates.GetAverage();
        if (Double.IsInfinity(estimate))
          return TimeSpan.MaxValue;

        double seconds = (renderStart.AddSeconds(estimate) + pauseDuration - DateTime.Now).TotalSeconds;
        if (seconds < 0)
          return TimeSpan.Zero;
        if (seconds > maxSeconds)
          return TimeSpan.MaxValue;
        return TimeSpan.FromSeconds(seconds);
      }
    }

    public long CurrentOutputSize { get; private set; }
    public bool HaveOutputFile { get; private set; }
    public long ProjectedOutputSize { get; private set; }
    public bool TwoPass { get; private set; }

    #endregion

    #region Data accumulation

    const double maxSeconds = 2592000; // 30 days = 30 * 24 * 3600 seconds

    bool firstFrame = true;
    /// <summary>
    /// Pause-free time of the first progress call.
    /// </summary>
    DateTime renderStart;
    DateTime pauseStart;
    /// <summary>
    /// Total paused time, removed from every timestamp.
    /// </summary>
    TimeSpan pauseDuration;
    RingBuffer frameStartTimes = new RingBuffer();
    /// <summary>
    /// Projected finish times, in seconds after renderStart, averaged for CurrentRemainingTime.
    /// </summary>
    RingBuffer timeEstimates = new RingBuffer();
    double averageEstimate;

    public RenderData()
      : this(null)
    {
    }

    public RenderData(RenderAsDialogInterface dialog)
    {
      if (Module.Vegas.Project.IsUntitled)
      {
        ProjectName = null;
      }
      else
      {
        ProjectName = Path.GetFileNameWithoutExtension(
          Module.Vegas.Project.FilePath);
      }
      
      Value = 0;
      Maximum = 100;
      Mode = ProgressMode.Percent;
      RendererId = Guid.Empty;

      // Without a confirmed dialog, the object stays in Percent mode and has no output file to
      // measure.
      if (dialog != null &&
          true.Equals(dialog.DialogResult))
      {
        if (dialog.IsVideoPrerender)
        {
          // A prerender returns before output details are read, so it also skips the buffer
          // resizing at the end.
          IsPrerender = true;
          return;
        }

        OutputFilename = dialog.OutputFile;
        if (dialog.IsVideo)
        {
          FrameRate = dialog.VideoFrameRate;
          if (FrameRate == 0)
            FrameRate = Module.Vegas.Project.Video.FrameRate;
        }

        if (dialog.RenderLoopRegion)
        {
          OutputLength = Module.Vegas.Transport.LoopRegionLength;
        }
        else
        {
          OutputLength = Module.Vegas.Project.Length;
        }
        // Seconds times frame rate, rounded: 10 seconds at 29.97 fps gives 299.7 + 0.5, truncated
        // to 300.
        OutputFrameLength = (long)(
          OutputLength.ToMilliseconds() / 1000 * FrameRate + 0.5);

        Guid rendererId = dialog.RendererClassId;
        if (!Object.Equals(rendererId, Guid.Empty))
        {
          RendererId = rendererId;
        }

        // Frames are counted only when the frame rate is known and there are at least 100 frames;
        // otherwise progress comes from percentages.
        if (FrameRate > 0 && OutputFrameLength >= 100)
        {
          Mode = ProgressMode.Frames;
          Maximum = OutputFrameLength;
        }

        if (Renderer.CLSID_CSfQT7RenderFileClass.Equals(RendererId))
        {
          // For this renderer, the size is read from a file with .tmp appended until Finish
          // reports completion.
          ActualFilename = OutputFilename + ".tmp";
        }
        else
        {
          ActualFilename = OutputFilename;
        }
      }

      if (Mode == ProgressMode.Percent)
      {
        // Percent mode keeps only the last 5 samples, so its current speed and estimate rest on
        // fewer updates than in Frames mode.
        frameStartTimes.Size = 5;
        timeEstimates.Size = 5;
      }
    }

    void UpdateRenderMetrics(DateTime frameStartTime)
    {
      // In two-pass mode, Value runs up to twice Maximum, so the remaining work covers both
      // passes: Maximum 1000 and Value 1500 give 500 frames left and progress 0.75.
      long remainingFrames = Maximum - Value;
      double progress = (double)Value / (double)Maximum;
      if (TwoPass)
      {
        remainingFrames += Maximum;
        progress *= 0.5;
      }
      Progress = Math.Min(1, progress);

      // In Frames mode this is frames per second; in Percent mode it is percent per second. Only
      // Frames mode publishes it as CurrentRenderSpeed.
      double latestRenderSpeed = frameStartTimes.GetAverage();
      if (Mode == ProgressMode.Frames)
      {
        CurrentRenderSpeed = latestRenderSpeed;
      }
      if (latestRenderSpeed > 0)
      {
        // The projected finish is stored as seconds after renderStart, so estimates from different
        // calls can be averaged.
        double timeToFinish = remainingFrames / latestRenderSpeed;
        timeEstimates.Put((frameStartTime.AddSeconds(timeToFinish) - renderStart).TotalSeconds);
      }
      else
      {
        timeEstimates.Put(Double.PositiveInfinity);
      }

      // GetLatest returns the newest timestamp, so the overall speed is Value divided by the
      // pause-free time elapsed since renderStart.
      object earliestStartTime = frameStartTimes.GetLatest();
      if (earliestStartTime != null)
      {
        // On the first call the newest stamp equals renderStart, so this is 0/0 = NaN; that is
        // reported as speed 0 and leaves the estimate infinite.
        double averageRenderSpeed = Value / ((DateTime)earliestStartTime - renderStart).TotalSeconds;
        if (Mode == ProgressMode.Frames)
        {
          if (Double.IsNaN(averageRenderSpeed))
            AverageRenderSpeed = 0;
          else
            AverageRenderSpeed = averageRenderSpeed;
        }
        if (averageRenderSpeed > 0)
        {
          double timeToFinish = remainingFrames / averageRenderSpeed;
          averageEstimate = (frameStartTime.AddSeconds(timeToFinish) - renderStart).TotalSeconds;
        }
        else
        {
          averageEstimate = Double.PositiveInfinity;
        }
      }
      else
      {
        averageEstimate = Double.PositiveInfinity;
      }
    }

    void UpdateOutputFileMetrics()
    {
      // The size is read only when the file exists; otherwise the previous figures remain.
      if (ActualFilename != null && File.Exists(ActualFilename))
      {
        HaveOutputFile = true;
        CurrentOutputSize = new FileInfo(ActualFilename).Length;
        if (!TwoPass)
        {
          // Linear extrapolation: 30 MB at Progress 0.25 projects 120 MB.
          if (Progress > 0)
            ProjectedOutputSize = (long)(CurrentOutputSize / Progress + 0.5);
        }
        else
        {
          // In two-pass mode only the second half of progress counts toward the file: Progress
          // 0.75 maps to 0.5, so 40 MB projects 80 MB. Before the halfway point, no projection is
          // made.
          if (Progress > 0.5)
            ProjectedOutputSize = (long)(CurrentOutputSize / (2 * (Progress - 0.5)) + 0.5);
          else
            ProjectedOutputSize = 0;
        }
      }
    }

    public void Finish(RenderStatus status)
    {
      if (status == RenderStatus.Complete)
      {
        // A completed render is measured under its final name instead of the temporary one.
        ActualFilename = OutputFilename;
      }

      // Dropping the recent estimates makes CurrentRemainingTime rest on the single final update.
      timeEstimates.Clear();
      UpdateRenderMetrics(DateTime.Now);
      UpdateOutputFileMetrics();
    }

    public void RenderProgress(int progressPercent)
    {
      // Timestamps exclude paused time, so speeds ignore pauses.
      DateTime frameStartTime = DateTime.Now - pauseDuration;
      if (firstFrame)
        renderStart = frameStartTime;

      if (Mode == ProgressMode.Frames)
      {
        frameStartTimes.Put(frameStartTime);
        // The first call marks the start of frame 0, so Value advances only from the second call
        // on.
        if (!firstFrame)
        {
          if (!TwoPass)
            Value = Math.Min(Value + 1, Maximum);
          else
            Value = Math.Min(Value + 1, 2 * Maximum);
        }
        UpdateRenderMetrics(frameStartTime);

        if (progressPercent > 0)
        {
          // Progress is a fraction and progressPercent a percentage, so a single pass gives about
          // 0.01. When frames arrive twice per percentage point, the ratio nears 0.02 (for
          // example, Progress 0.4 at 20 percent). The gap between the 0.019 and 0.008 thresholds
          // keeps the mode from flipping back and forth, and metrics are recomputed after each
          // switch.
          double timeRatio = Progress / progressPercent;
          if (!TwoPass)
          {
            if (timeRatio >= 0.019 && // 1 / 51
                progressPercent > 1)
            {
              TwoPass = true;
              UpdateRenderMetrics(frameStartTime);
            }
          }
          else
          {
            if (timeRatio <= 0.008) // 1 / 125
            {
              TwoPass = false;
              UpdateRenderMetrics(frameStartTime);
            }
          }
        }
      }
      else if (firstFrame || progressPercent > Value)
      {
        // Percent mode records a sample only when the reported percentage rises, or on the first
        // call, so a repeated value does not count as progress.
        frameStartTimes.Put(frameStartTime);
        Value = progressPercent;
        UpdateRenderMetrics(frameStartTime);
      }

      firstFrame = false;
      // Output size is refreshed on every call, even when no sample was taken.
      UpdateOutputFileMetrics();
    }

    public void PauseStart()
    {
      pauseStart = DateTime.Now;
    }

    public void PauseEnd()
    {
      // Adds one pause interval; a PauseEnd without a matching PauseStart uses whatever pauseStart
      // last held.
      pauseDuration += DateTime.Now - pauseStart;
    }

    #endregion
  }
}
