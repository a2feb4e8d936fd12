/*
 * Adds four Tools commands that edit events at the cursor or merge selected events. The split,
 * start-trim and end-trim commands share a base class. It finds unlocked events on selected tracks
 * that strictly straddle the cursor, and enables the menu entry only when at least one exists.
 * Each of these commands wraps its edits in one UndoBlock and extends them to the unlocked members
 * of the events' groups. The heal command repeatedly finds a pair of neighbouring selected events
 * whose media continues without a gap, and merges each pair until none is left.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using ScriptPortal.Vegas;

namespace Draverix.Extensions.SplitAndHeal
{
  class SplitAndHealExtension : Extension
  {
    public override IList<CustomCommand> GetCommands()
    {
      return new CustomCommand[] {
        new SplitTracksCommand(),
        new TrimTracksStartCommand(),
        new TrimTracksEndCommand(),
        new HealCommand(),
      };
    }

    abstract class SplitCommand : Command
    {
      public SplitCommand(Type commandType, string displayNameKey)
        : base(CommandCategory.Tools, commandType, displayNameKey)
      {
      }

      /// <summary>
      /// An event that starts or ends exactly at the cursor is excluded, since Start and End must
      /// lie strictly on either side of it.
      /// </summary>
      protected List<TrackEvent> GetEventsAtCursor()
      {
        List<TrackEvent> events = new List<TrackEvent>();

        Timecode cursor = Module.Vegas.Cursor;
        foreach (Track track in Module.Vegas.Project.Tracks)
        {
          if (track.Selected)
          {
            foreach (TrackEvent trackEvent in track.Events)
            {
              if (!trackEvent.Locked &&
                  trackEvent.Start < cursor && trackEvent.End > cursor)
              {
                events.Add(trackEvent);
              }
            }
          }
        }

        return events;
      }

      /// <summary>
      /// Same test as GetEventsAtCursor, but it stops at the first match instead of building a
      /// list.
      /// </summary>
      protected override void OnMenuPopup(EventArgs args)
      {
        base.OnMenuPopup(args);

        Timecode cursor = Module.Vegas.Cursor;
        foreach (Track track in Module.Vegas.Project.Tracks)
        {
          if (track.Selected)
          {
            foreach (TrackEvent trackEvent in track.Events)
            {
              if (!trackEvent.Locked &&
                  trackEvent.Start < cursor && trackEvent.End > cursor)
              {
                Enabled = true;
                return;
              }
            }
          }
        }
        Enabled = false;
      }
    }

    class SplitTracksCommand : SplitCommand
    {
      public SplitTracksCommand()
        : base(typeof(SplitTracksCommand), "SplitSelectedTracks")
      {
        SetIcon("SplitTracks");
      }

      #region Command
      protected override void OnInvoked(EventArgs args)
      {
        base.OnInvoked(args);

        List<TrackEvent> events = GetEventsAtCursor();
        if (events.Count == 0)
          return;

        using (new UndoBlock(DisplayName))
        {
          Timecode cursor = Module.Vegas.Cursor;

          // Clearing every selection first leaves only the new pieces selected afterwards.
          foreach (Track track in Project.Tracks)
          {
            foreach (TrackEvent trackEvent in track.Events)
            {
              trackEvent.Selected = false;
            }
          }

          foreach (TrackEvent trackEvent in events)
          {
            // If two listed events share a group, the first visit already leaves its members
            // ending at the cursor, so the later visit splits nothing.
            if (trackEvent.IsGrouped)
            {
              TrackEventGroup newGroup = null;
              TrackEvent prevSplit = null;

              // Every unlocked group member that straddles the cursor is split, including members
              // on unselected tracks.
              for (int ii = 0; ii < trackEvent.Group.Count; ++ii)
              {
                if (!trackEvent.Group[ii].Locked &&
                    trackEvent.Group[ii].Start < cursor &&
                    trackEvent.Group[ii].End > cursor)
                {
                  TrackEvent prevEvent = trackEvent.Group[ii];
                  // Split takes an offset from the event's start, not a project time.
                  TrackEvent newEvent = prevEvent.Split(
                    cursor - prevEvent.Start);

                  // The new piece leaves the original group. New pieces are regrouped together
                  // only once a second one appears, so a lone piece stays ungrouped.
                  prevEvent.Group.Remove(newEvent);
                  if (prevSplit == null)
                  {
                    prevSplit = newEvent;
                  }
                  else
                  {
                    if (newGroup == null)
                    {
                      newGroup = new TrackEventGroup();
                      Module.Vegas.Project.Groups.Add(newGroup);
                      newGroup.Add(prevSplit);
                    }
                    newGroup.Add(newEvent);
                  }
                  newEvent.Selected = true;
                }
              }
            }
            else
            {
              TrackEvent newTrackEvent = trackEvent.Split(
                cursor - trackEvent.Start);
              newTrackEvent.Selected = true;
            }
          }
        }
      }
      #endregion
    }

    class TrimTracksStartCommand : SplitCommand
    {
      public TrimTracksStartCommand()
        : base(typeof(TrimTracksStartCommand), "TrimSelectedTracksStart")
      {
        SetIcon("TrimTracksStart");
      }

      void Trim(TrackEvent e)
      {
        foreach (Take take in e.Takes)
        {
          // Advancing each take's offset by the cut amount keeps the remaining media at the same
          // project time. For example, with start 10 s and cursor 12 s, 2 s is added to each
          // offset, the length shrinks by 2 s and the start moves to 12 s. Start is set last
          // because the earlier lines measure from it.
          take.Offset += Module.Vegas.Cursor - e.Start;
        }
        e.Length -= Module.Vegas.Cursor - e.Start;
        e.Start = Module.Vegas.Cursor;
      }

      #region Command
      protected override void OnInvoked(EventArgs args)
      {
        base.OnInvoked(args);

        List<TrackEvent> events = GetEventsAtCursor();
        if (events.Count == 0)
          return;

        using (new UndoBlock(DisplayName))
        {
          Timecode cursor = Module.Vegas.Cursor;

          foreach (TrackEvent e in events)
          {
            // Every unlocked member of the group that straddles the cursor is trimmed, including
            // members on unselected tracks.
            if (e.IsGrouped)
            {
              foreach (TrackEvent ge in e.Group)
              {
                if (!ge.Locked && ge.Start < cursor && ge.End > cursor)
                  Trim(ge);
              }
            }
            else
            {
              Trim(e);
            }
          }
        }
      }
      #endregion
    }

    class TrimTracksEndCommand : SplitCommand
    {
      public TrimTracksEndCommand()
        : base(typeof(TrimTracksEndCommand), "TrimSelectedTracksEnd")
      {
        SetIcon("TrimTracksEnd");
      }

      #region Command
      protected override void OnInvoked(EventArgs args)
      {
        base.OnInvoked(args);

        List<TrackEvent> events = GetEventsAtCursor();
        if (events.Count == 0)
          return;

        using (new UndoBlock(DisplayName))
        {
          Timecode cursor = Module.Vegas.Cursor;

          foreach (TrackEvent e in events)
          {
            if (e.IsGrouped)
            {
              foreach (TrackEvent ge in e.Group)
              {
                // Members already trimmed end at the cursor, so they are skipped when another
                // event from the same group comes up.
                if (!ge.Locked && ge.Start < cursor && ge.End > cursor)
                  ge.End = cursor;
              }
            }
            else
            {
              // Only the end moves; take offsets stay the same because the start is unchanged.
              e.End = cursor;
            }
          }
        }
      }
      #endregion
    }

    class HealCommand : Command
    {
      public HealCommand()
        : base(CommandCategory.Tools, typeof(HealCommand), "HealSplit")
      {
        SetIcon("Heal");
      }

      int CompareEvents(TrackEvent a, TrackEvent b)
      {
        return a.Start.CompareTo(b.Start);
      }

      /// <summary>
      /// Returns the first pair found of neighbouring events (by index on one track) that are both
      /// selected and unlocked, meet within 10 nanoseconds, and have takes that pair up one to one
      /// with the same media stream and continuous offsets. Returns null when no such pair exists.
      /// </summary>
      TrackEvent[] GetHealableEvents()
      {
        foreach (Track track in Module.Vegas.Project.Tracks)
        {
          for (int ii = 0; ii < track.Events.Count - 1; ++ii)
          {
            TrackEvent prev = track.Events[ii];
            TrackEvent next = track.Events[ii + 1];
            if (prev.Selected && next.Selected &&
                !prev.Locked && !next.Locked &&
                prev.Takes.Count == next.Takes.Count &&
                Math.Abs((next.Start - prev.End).Nanos) < 10)
            {
              bool healable = true;
              for (int jj = 0; jj < prev.Takes.Count; ++jj)
              {
                if (!prev.Takes[jj].MediaStream.Equals(next.Takes[jj].MediaStream))
                {
                  healable = false;
                  break;
                }
                // The media position where prev ends must match where next starts: an offset of 5
                // s plus a length of 3 s matches a next offset of 8 s.
                if (Math.Abs((prev.Takes[jj].Offset + prev.Length - next.Takes[jj].Offset).Nanos) >= 10)
                {
                  healable = false;
                  break;
                }
              }

              if (healable)
              {
                return new TrackEvent[] { prev, next };
              }
            }
          }
        }

        return null;
      }

      #region Command
      protected override void OnInvoked(EventArgs args)
      {
        base.OnInvoked(args);

        TrackEvent[] healableEvents = GetHealableEvents();
        if (healableEvents == null)
          return;

        using (new UndoBlock(DisplayName))
        {
          // Each merge extends the first event over the second, deletes the second, and rescans
          // from the start. So three pieces A, B, C become A+B, and then (A+B)+C.
          do
          {
            healableEvents[0].Length += healableEvents[1].Length;
            healableEvents[1].Track.Events.Remove(healableEvents[1]);

            healableEvents = GetHealableEvents();
          }
          while (healableEvents != null);
        }
      }
      #endregion

      protected override void OnMenuPopup(EventArgs args)
      {
        base.OnMenuPopup(args);

        // Enabled only when at least one pair can be healed.
        Enabled = GetHealableEvents() != null;
      }
    }
  }
}
