// The start: builds the game's scene tree on the Godot stand-in, then runs one command a line from standard input.
// The iOS native MIDI side is called through unmanaged function pointers of the exports, as native code does.
using Godot;
using System;
using System.Globalization;
using System.IO;

unsafe
{
    delegate* unmanaged<int, void> connectionChanged = &IosMidiNativeBridge.OnMidiConnectionChanged;
    delegate* unmanaged<int, int, void> keyDown = &IosMidiBridgeExporter.IosDirectMidiNoteOn;
    delegate* unmanaged<int, int, void> keyUp = &IosMidiBridgeExporter.IosDirectMidiNoteOff;

    var tree = new SceneTree();
    var global = new Global { Name = "Global" };
    // The midi_finished signal is listened for on the Global node, and each time it fires its name
    // is printed.
    global.Connect("midi_finished", Callable.From(() => Console.WriteLine("midi_finished")));
    tree.Root.AddChild(global);
    var connection = new check_midi_connection { Name = "check_midi_connection" };
    connection.Connect(check_midi_connection.SignalName.MidiConnectionChanged,
        Callable.From<bool>(connected => Console.WriteLine($"MidiConnectionChanged: {connected}")));
    tree.Root.AddChild(connection);
    // The stream has to be an AudioStreamGenerator: AudioStreamPlayer.Play only creates a playback
    // for that type, and _Process casts Stream to it for MixRate.
    var audioPlayer = new AudioStreamPlayer { Name = "AudioStreamPlayer", Stream = new AudioStreamGenerator() };
    var player = new MeltySynthPlayer { Name = "MeltySynthPlayer", AudioPlayer = audioPlayer };
    if (args.Length > 0) player.SoundFontPath = args[0];
    player.AddChild(audioPlayer);
    tree.Root.AddChild(player);

    string line;
    while ((line = Console.ReadLine()) != null)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) continue;
        // Parses the word at that position; a missing or non-numeric word throws, which ends the
        // program before the WAV is written.
        int Number(int index) => int.Parse(words[index]);
        // Everything after the command word with inner spaces kept, so paths with spaces work:
        // "font  my bank.sf2" gives "my bank.sf2".
        string rest = line.Trim()[words[0].Length..].Trim();
        switch (words[0])
        {
            case "connect": connectionChanged(Number(1)); break;
            // key and keyup go through the native export instead of straight to the player, so
            // they reach Global only after the next frame.
            case "key": keyDown(Number(1), Number(2)); break;
            case "keyup": keyUp(Number(1), Number(2)); break;
            case "note": player.NoteOn(Number(1), Number(2), Number(3)); break;
            case "off": player.NoteOff(Number(1), Number(2)); break;
            case "program": player.ProgramChange(Number(1), Number(2)); break;
            case "bank": player.BankSelect(Number(1), Number(2)); break;
            case "play": player.PlayMidi(rest); break;
            case "stop": player.StopMidi(); break;
            case "font": player.ChangeSoundFont(rest); break;
            case "connected": Console.WriteLine(check_midi_connection.IsConnected()); break;
            case "wait":
                // Time passes only here: seconds become frames at 60 per second, so "wait 1.5"
                // runs 90 frames of 735 samples each, and zero or negative runs none.
                // InvariantCulture keeps the decimal point a dot in any locale.
                for (int i = (int)Math.Round(double.Parse(rest, CultureInfo.InvariantCulture) * 60); i > 0; i--) tree.RunFrame(1.0 / 60);
                break;
            default: Console.WriteLine($"unknown command: {line}"); break;
        }
    }

    // What the sound card played, as a 16-bit stereo WAV file.
    string wavPath = args.Length > 1 ? args[1] : "out.wav";
    int rate = (int)((AudioStreamGenerator)audioPlayer.Stream).MixRate;
    using (var wav = new BinaryWriter(File.Create(wavPath)))
    {
        wav.Write("RIFF"u8);
        // The RIFF size counts the 36 header bytes after this field plus the data at 4 bytes per
        // stereo frame: 44100 frames give 176436.
        wav.Write(36 + audioPlayer.PlayedFrames.Count * 4);
        wav.Write("WAVEfmt "u8);
        // The fmt chunk: 16 bytes long, format 1 (PCM), 2 channels, the rate, bytes per second
        // (rate x 4), block align 4, 16 bits.
        wav.Write(16);
        wav.Write((short)1);
        wav.Write((short)2);
        wav.Write(rate);
        wav.Write(rate * 4);
        wav.Write((short)4);
        wav.Write((short)16);
        wav.Write("data"u8);
        wav.Write(audioPlayer.PlayedFrames.Count * 4);
        foreach (var frame in audioPlayer.PlayedFrames)
        {
            // Samples are clamped to -1..1 before scaling, so louder output saturates instead of
            // wrapping; 0.5 becomes 16383 after truncation.
            wav.Write((short)(Math.Clamp(frame.X, -1f, 1f) * short.MaxValue));
            wav.Write((short)(Math.Clamp(frame.Y, -1f, 1f) * short.MaxValue));
        }
    }
    Console.WriteLine($"wrote {audioPlayer.PlayedFrames.Count} frames to {wavPath}");
}

// Stands in for the game's Global autoload (a GDScript): prints each key of the iOS keyboard and plays it on channel 0.
public partial class Global : Node
{
    public void receive_ios_midi_note(int key, int velocity, bool isNoteOn)
    {
        Console.WriteLine($"Global received key {key} velocity {velocity} {(isNoteOn ? "on" : "off")}");
        // Note-off drops the velocity, since the player's NoteOff takes only channel and key.
        if (isNoteOn) MeltySynthPlayer.Instance.NoteOn(0, key, velocity);
        else MeltySynthPlayer.Instance.NoteOff(0, key);
    }
}
