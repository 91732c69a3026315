using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

// The scene tree as the example builds it: root, Global, check_midi_connection, MeltySynthPlayer with its player.
public class Game
{
    public const string SoundFont = "/usr/share/sounds/sf2/TimGM6mb.sf2";

    public readonly SceneTree Tree = new SceneTree();
    public readonly Global Global = new Global { Name = "Global" };
    public readonly check_midi_connection Connection = new check_midi_connection { Name = "check_midi_connection" };
    public readonly AudioStreamPlayer Audio = new AudioStreamPlayer { Name = "AudioStreamPlayer" };
    public readonly MeltySynthPlayer Player = new MeltySynthPlayer { Name = "MeltySynthPlayer" };

    public Game(string soundFont = SoundFont, bool generator = true)
    {
        Audio.Stream = generator ? new AudioStreamGenerator() : null;
        Player.SoundFontPath = soundFont;
        Player.AudioPlayer = Audio;
        Player.AddChild(Audio);
        Tree.Root.AddChild(Global);
        Tree.Root.AddChild(Connection);
        Tree.Root.AddChild(Player);
    }

    public void Wait(double seconds)
    {
        for (int i = (int)Math.Round(seconds * 60); i > 0; i--) Tree.RunFrame(1.0 / 60);
    }

    // The loudest sample the sound card played in the last given seconds.
    public float Peak(double seconds)
    {
        return Audio.PlayedFrames.TakeLast((int)(seconds * 44100))
            .Select(frame => Math.Max(Math.Abs(frame.X), Math.Abs(frame.Y))).DefaultIfEmpty().Max();
    }
}

// Stands in for the game's Global autoload: keeps the keys it receives.
public partial class Global : Node
{
    public readonly List<(int, int, bool)> Keys = new List<(int, int, bool)>();

    public void receive_ios_midi_note(int key, int velocity, bool isNoteOn) => Keys.Add((key, velocity, isNoteOn));
}
