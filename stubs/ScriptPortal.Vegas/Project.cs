// Stand-in for the Vegas Pro project model (ScriptPortal.Vegas): tracks, events, takes, groups and
// selection are kept for real; media is a name with stream counts, not a decoded file.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ScriptPortal.Vegas
{
    public class Project
    {
        public string FilePath { get; set; }
        public bool IsModified { get; set; }
        public bool IsUntitled => string.IsNullOrEmpty(FilePath);
        public Tracks Tracks { get; } = new Tracks();
        public List<TrackEventGroup> Groups { get; } = new List<TrackEventGroup>();
        public VideoProperties Video { get; } = new VideoProperties();
        public Ruler Ruler { get; } = new Ruler();
        public VideoBus VideoBus { get; } = new VideoBus();

        public Timecode Length
        {
            get
            {
                long end = Tracks.SelectMany(t => t.Events).Select(e => e.End.Nanos).DefaultIfEmpty(0).Max();
                return new Timecode(end);
            }
        }
    }

    public class VideoProperties
    {
        /// <summary>
        /// The rate starts at a fixed 29.97 in this stub, whereas in the host it comes from the
        /// project's video settings.
        /// </summary>
        public double FrameRate { get; set; } = 29.97;
    }

    public class Ruler
    {
        public RulerFormat Format { get; set; } = RulerFormat.Time;
    }

    public class Tracks : List<Track>
    {
        /// <summary>
        /// A track goes in at the index it was made for.
        /// </summary>
        public new void Add(Track track)
        {
            Insert(Math.Min(Math.Max(track.RequestedIndex, 0), Count), track);
        }
    }

    public abstract class Track
    {
        protected Track(int index)
        {
            RequestedIndex = index;
            Events = new TrackEvents(this);
        }

        internal int RequestedIndex { get; private set; }
        public bool Selected { get; set; }
        public TrackEvents Events { get; private set; }
    }

    public class VideoTrack : Track
    {
        public VideoTrack(int index) : base(index) { }

        public VideoEvent AddVideoEvent(Timecode start, Timecode length)
        {
            var e = new VideoEvent(start, length);
            Events.Add(e);
            return e;
        }
    }

    public class AudioTrack : Track
    {
        public AudioTrack(int index) : base(index) { }

        public AudioEvent AddAudioEvent(Timecode start, Timecode length)
        {
            var e = new AudioEvent(start, length);
            Events.Add(e);
            return e;
        }
    }

    /// <summary>
    /// A track's events, kept in order of their start.
    /// </summary>
    public class TrackEvents : IEnumerable<TrackEvent>
    {
        private readonly Track track;
        private readonly List<TrackEvent> events = new List<TrackEvent>();

        internal TrackEvents(Track track)
        {
            this.track = track;
        }

        public int Count => events.Count;
        public TrackEvent this[int index] => events[index];

        internal void Add(TrackEvent trackEvent)
        {
            trackEvent.Track = track;
            events.Add(trackEvent);
            Sort();
        }

        internal void Sort()
        {
            List<TrackEvent> sorted = events.OrderBy(e => e.Start.Nanos).ToList();
            events.Clear();
            events.AddRange(sorted);
        }

        public void Remove(TrackEvent trackEvent)
        {
            if (events.Remove(trackEvent))
            {
                trackEvent.Group?.Remove(trackEvent);
                trackEvent.Track = null;
            }
        }

        public IEnumerator<TrackEvent> GetEnumerator() => events.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class TrackEvent
    {
        private Timecode start;

        protected TrackEvent(Timecode start, Timecode length)
        {
            this.start = start;
            Length = length;
        }

        public Track Track { get; internal set; }
        public bool Locked { get; set; }
        public bool Selected { get; set; }
        public TrackEventGroup Group { get; internal set; }
        public bool IsGrouped => Group != null;
        public List<Take> Takes { get; } = new List<Take>();
        public Take ActiveTake { get; set; }
        public Timecode Length { get; set; }

        public Timecode Start
        {
            get { return start; }
            set
            {
                start = value;
                Track?.Events.Sort();
            }
        }

        public Timecode End
        {
            get { return Start + Length; }
            set { Length = value - Start; }
        }

        public Take AddTake(MediaStream stream)
        {
            var take = new Take(stream);
            Takes.Add(take);
            ActiveTake = take;
            return take;
        }

        /// <summary>
        /// Cuts the event at offset from its start; this event keeps the left part and the new
        /// event, returned, holds the right part on the same track and in the same group.
        /// </summary>
        public TrackEvent Split(Timecode offset)
        {
            TrackEvent right = CreateSame(Start + offset, Length - offset);
            right.Locked = Locked;
            foreach (Take take in Takes)
            {
                Take copy = right.AddTake(take.MediaStream);
                copy.Offset = take.Offset + offset;
            }
            right.ActiveTake = ActiveTake == null ? null : right.Takes[Takes.IndexOf(ActiveTake)];
            Length = offset;
            Track.Events.Add(right);
            Group?.Add(right);
            return right;
        }

        protected abstract TrackEvent CreateSame(Timecode start, Timecode length);
    }

    public class VideoEvent : TrackEvent
    {
        public VideoEvent(Timecode start, Timecode length) : base(start, length) { }
        protected override TrackEvent CreateSame(Timecode start, Timecode length) => new VideoEvent(start, length);
    }

    public class AudioEvent : TrackEvent
    {
        public AudioEvent(Timecode start, Timecode length) : base(start, length) { }
        protected override TrackEvent CreateSame(Timecode start, Timecode length) => new AudioEvent(start, length);
    }

    /// <summary>
    /// Events that move together. An event is in one group at most.
    /// </summary>
    public class TrackEventGroup : IEnumerable<TrackEvent>
    {
        private readonly List<TrackEvent> events = new List<TrackEvent>();

        public int Count => events.Count;
        public TrackEvent this[int index] => events[index];

        public void Add(TrackEvent trackEvent)
        {
            if (trackEvent.Group == this)
                return;
            trackEvent.Group?.Remove(trackEvent);
            events.Add(trackEvent);
            trackEvent.Group = this;
        }

        public void Remove(TrackEvent trackEvent)
        {
            if (events.Remove(trackEvent))
                trackEvent.Group = null;
        }

        public IEnumerator<TrackEvent> GetEnumerator() => events.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Take
    {
        internal Take(MediaStream stream)
        {
            MediaStream = stream;
        }

        public MediaStream MediaStream { get; private set; }
        public Media Media => MediaStream?.Media;
        public Timecode Offset { get; set; } = new Timecode();
    }

    /// <summary>
    /// A media file as the project knows it: its video and audio streams.
    /// </summary>
    public class Media
    {
        private readonly MediaStream[] videoStreams;
        private readonly MediaStream[] audioStreams;

        /// <summary>
        /// The file path is ignored and no file is read here; the stream counts come from the
        /// arguments instead, whereas the host's Media opens the file at that path to learn its
        /// streams.
        /// </summary>
        public Media(string filePath, int videoStreamCount, int audioStreamCount)
        {
            videoStreams = Enumerable.Range(0, videoStreamCount).Select(i => new MediaStream(this)).ToArray();
            audioStreams = Enumerable.Range(0, audioStreamCount).Select(i => new MediaStream(this)).ToArray();
        }

        public bool HasVideo() => videoStreams.Length > 0;
        public bool HasAudio() => audioStreams.Length > 0;
        public MediaStream GetVideoStreamByIndex(int index) => index < videoStreams.Length ? videoStreams[index] : null;
        public MediaStream GetAudioStreamByIndex(int index) => index < audioStreams.Length ? audioStreams[index] : null;
    }

    public class MediaStream
    {
        internal MediaStream(Media media)
        {
            Media = media;
        }

        public Media Media { get; private set; }
    }
}
