/*
 * Adds one Tools command that gives selected events the missing partner stream from their own
 * media. Tracks are visited in order. Selected video events get a matching audio event on the
 * nearest audio track below, and selected audio events get a video event on the nearest video
 * track above; a new track is created when none is found. Each new event copies the source's
 * start, length and take offset, takes the first stream of the other kind, and is grouped with the
 * source. All edits run inside one UndoBlock.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using ScriptPortal.Vegas;

namespace Draverix.Extensions.StreamEvents
{
  class StreamEventsExtension : Extension
  {
    public override IList<CustomCommand> GetCommands()
    {
      return new[] {
        new RestoreAudioCommand(),
      };
    }

    class RestoreAudioCommand : Command
    {
      public RestoreAudioCommand()
        : base(CommandCategory.Tools, typeof(RestoreAudioCommand), "RestoreAudioVideo")
      {
        SetIcon("RestoreStreams");
      }

      void RestoreAudioTrack(AudioTrack audioTrack, int trackIndex)
      {
        VideoTrack videoTrack = null;

        // Searches upward for the nearest video track. If none exists, one is created only when a
        // selected event needs it, and it is then reused for later events on this track.
        for (int ii = trackIndex - 1; ii >= 0; --ii)
        {
          videoTrack = Project.Tracks[ii] as VideoTrack;
          if (videoTrack != null) break;
        }

        foreach (AudioEvent audioEvent in audioTrack.Events)
        {
          if (audioEvent.Selected)
          {
            if (audioEvent.IsGrouped)
            {
              // A grouped event that already has a video event in its group is left alone. The
              // same check makes events paired earlier in the same run count as already done.
              bool handled = false;
              foreach (TrackEvent trackEvent in audioEvent.Group)
              {
                if (trackEvent as VideoEvent != null)
                {
                  handled = true;
                  break;
                }
              }
              if (handled)
                continue;
            }

            // Only media that has a video stream gets a video event; the first video stream is
            // used.
            if (audioEvent.ActiveTake != null &&
                audioEvent.ActiveTake.Media != null &&
                audioEvent.ActiveTake.Media.HasVideo())
            {
              if (videoTrack == null)
              {
                videoTrack = new VideoTrack(trackIndex);
                Project.Tracks.Add(videoTrack);
              }

              VideoEvent videoEvent = videoTrack.AddVideoEvent(
                audioEvent.Start, audioEvent.Length);
              videoEvent.AddTake(
                audioEvent.ActiveTake.Media.GetVideoStreamByIndex(0));
              // Copying the take offset keeps the picture aligned with the sound from the same
              // point in the media.
              videoEvent.ActiveTake.Offset = audioEvent.ActiveTake.Offset;

              // A grouped source gets the new event added to its own group; an ungrouped source
              // gets a new group holding both events, so they move together.
              if (audioEvent.IsGrouped)
              {
                audioEvent.Group.Add(videoEvent);
              }
              else
              {
                TrackEventGroup group = new TrackEventGroup();
                Module.Vegas.Project.Groups.Add(group);
                group.Add(videoEvent);
                group.Add(audioEvent);
              }
            }
          }
        }
      }

      void RestoreVideoTrack(VideoTrack videoTrack, int trackIndex)
      {
        AudioTrack audioTrack = null;

        // Mirror of RestoreAudioTrack: it searches downward for the nearest audio track and
        // creates one at trackIndex + 1 when needed.
        for (int ii = trackIndex + 1; ii < Project.Tracks.Count; ++ii)
        {
          audioTrack = Project.Tracks[ii] as AudioTrack;
          if (audioTrack != null) break;
        }

        foreach (VideoEvent videoEvent in videoTrack.Events)
        {
          if (videoEvent.Selected)
          {
            if (videoEvent.IsGrouped)
            {
              bool handled = false;
              foreach (TrackEvent trackEvent in videoEvent.Group)
              {
                if (trackEvent as AudioEvent != null)
                {
                  handled = true;
                  break;
                }
              }
              if (handled)
                continue;
            }

            if (videoEvent.ActiveTake != null &&
                videoEvent.ActiveTake.Media != null &&
                videoEvent.ActiveTake.Media.HasAudio())
            {
              if (audioTrack == null)
              {
                audioTrack = new AudioTrack(trackIndex + 1);
                Project.Tracks.Add(audioTrack);
              }

              AudioEvent audioEvent = audioTrack.AddAudioEvent(
                videoEvent.Start, videoEvent.Length);
              audioEvent.AddTake(
                videoEvent.ActiveTake.Media.GetAudioStreamByIndex(0));
              audioEvent.ActiveTake.Offset = videoEvent.ActiveTake.Offset;

              if (videoEvent.IsGrouped)
              {
                videoEvent.Group.Add(audioEvent);
              }
              else
              {
                TrackEventGroup group = new TrackEventGroup();
                Module.Vegas.Project.Groups.Add(group);
                group.Add(videoEvent);
                group.Add(audioEvent);
              }
            }
          }
        }
      }

      void RestoreAudioVideo()
      {
        // Project.Tracks.Count is re-read on each pass, so tracks added during the loop are
        // visited too. Any of their selected events are already grouped with a partner of the
        // other kind, so they are skipped.
        for (int ii = 0; ii < Project.Tracks.Count; ++ii)
        {
          VideoTrack videoTrack = Project.Tracks[ii] as VideoTrack;
          if (videoTrack != null)
          {
            RestoreVideoTrack(videoTrack, ii);
            continue;
          }

          AudioTrack audioTrack = Project.Tracks[ii] as AudioTrack;
          if (audioTrack != null)
          {
            RestoreAudioTrack(audioTrack, ii);
            continue;
          }
        }
      }

      #region Command
      protected override void OnInvoked(EventArgs args)
      {
        base.OnInvoked(args);

        using (new UndoBlock(DisplayName))
        {
          RestoreAudioVideo();
        }
      }
      #endregion

      protected override void OnMenuPopup(EventArgs args)
      {
        base.OnMenuPopup(args);

        // Enabled whenever any event is selected, without checking whether its media has the other
        // stream.
        foreach (Track track in Module.Vegas.Project.Tracks)
        {
          foreach (TrackEvent trackEvent in track.Events)
          {
            if (trackEvent.Selected)
            {
              Enabled = true;
              return;
            }
          }
        }
        Enabled = false;
      }
    }
  }
}
