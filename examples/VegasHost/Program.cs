using System;
using ScriptPortal.Vegas;

/// <summary>
/// Does what Vegas Pro does with the module: a project of a few tracks and events, then
/// InitializeModule, GetCustomCommands and one command invoked.
/// </summary>
static class Program
{
    [STAThread]
    static void Main()
    {
        var vegas = new Vegas("Vegas Pro 16.0");
        var video = new VideoTrack(0);
        var audio = new AudioTrack(1);
        vegas.Project.Tracks.Add(video);
        vegas.Project.Tracks.Add(audio);
        var media = new Media("clip.mp4", 1, 1);
        video.AddVideoEvent(Timecode.FromSeconds(0), Timecode.FromSeconds(10)).AddTake(media.GetVideoStreamByIndex(0));
        audio.AddAudioEvent(Timecode.FromSeconds(0), Timecode.FromSeconds(10)).AddTake(media.GetAudioStreamByIndex(0));
        video.Selected = audio.Selected = true;
        vegas.Cursor = Timecode.FromSeconds(4);

        var module = new Draverix.Extensions.Module();
        module.InitializeModule(vegas);
        foreach (CustomCommand command in module.GetCustomCommands())
        {
            Console.WriteLine(command.Name + ": " + command.DisplayName);
            if (command.Name == "Draverix.SplitAndHealExtension.SplitTracks")
                command.Invoke();
        }
        Console.WriteLine("Events on the video track after the split: " + video.Events.Count);
    }
}
