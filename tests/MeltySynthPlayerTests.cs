/*
 * Drives MeltySynthPlayer and the iOS bridge exports through the Game scene tree, then judges the
 * result by the samples AudioStreamPlayer records in PlayedFrames. Game.Wait advances 60 frames
 * per simulated second, 735 samples each, and Peak reads the loudest of the last samples, so each
 * test acts, waits, then measures. The bridge tests call the exports through unmanaged function
 * pointers and check that keys and the connection signal arrive only after a frame has run.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public unsafe class MeltySynthPlayerTests
{
    [Fact]
    public void NoteOnSoundsAndNoteOffFallsSilent()
    {
        var game = new Game();
        game.Player.NoteOn(0, 60, 100);
        game.Wait(1);
        // After one second, 44100 samples have played; Peak(0.5) reads the last 22050 of them.
        Assert.True(game.Peak(0.5) > 0.01f);
        game.Player.NoteOff(0, 60);
        game.Wait(3);
        Assert.True(game.Peak(0.5) < 0.0001f);
    }

    [Fact]
    public void MissingSoundFontOrGeneratorLeavesThePlayerSilent()
    {
        // With the file missing the card plays only silence, and with no generator Play makes no
        // playback so nothing is recorded; Peak returns 0 for both, as DefaultIfEmpty supplies 0
        // for an empty list.
        foreach (var game in new[] { new Game("res://missing.sf2"), new Game(generator: false) })
        {
            game.Player.NoteOn(0, 60, 100);
            game.Wait(1);
            Assert.Equal(0f, game.Peak(1));
        }
    }

    [Fact]
    public void ProgramChangeChangesTheSoundOfTheSameNote()
    {
        float[] Play(int? program)
        {
            var game = new Game();
            if (program.HasValue) game.Player.ProgramChange(0, program.Value);
            game.Player.NoteOn(0, 60, 100);
            game.Wait(0.5);
            return game.Audio.PlayedFrames.Select(frame => frame.X).ToArray();
        }

        float[] piano = Play(null);
        // Two unchanged runs must match sample for sample, so any difference from program 40 comes
        // from the program alone.
        Assert.Equal(piano, Play(null));
        Assert.NotEqual(piano, Play(40));
    }

    [Fact]
    public void ChangeSoundFontSwapsTheBankButNotForAMissingFileOrDuringASong()
    {
        var game = new Game();
        game.Player.ChangeSoundFont("/usr/share/sounds/sf2/default-GM.sf2");
        Assert.Equal("/usr/share/sounds/sf2/default-GM.sf2", game.Player.SoundFontPath);
        game.Player.NoteOn(0, 60, 100);
        game.Wait(1);
        Assert.True(game.Peak(0.5) > 0.01f);

        // Neither the missing file nor the swap attempted while PlayMidi plays may change
        // SoundFontPath, as the assertion below checks.
        game.Player.ChangeSoundFont("res://missing.sf2");
        game.Player.PlayMidi();
        game.Player.ChangeSoundFont(Game.SoundFont);
        Assert.Equal("/usr/share/sounds/sf2/default-GM.sf2", game.Player.SoundFontPath);
    }

    [Fact]
    public void PlayMidiPlaysTheDefaultSongToItsEndAndStopMidiStopsIt()
    {
        var game = new Game();
        int finished = 0;
        game.Global.Connect("midi_finished", Callable.From(() => finished++));
        game.Player.PlayMidi();
        game.Wait(0.5);
        Assert.True(game.Peak(0.5) > 0.01f);
        game.Wait(2);
        Assert.Equal(1, finished);

        game.Player.PlayMidi();
        game.Wait(0.2);
        // Stopping must not raise midi_finished, and the last second must be silent.
        game.Player.StopMidi();
        game.Wait(2);
        Assert.Equal(1, finished);
        Assert.Equal(0f, game.Peak(1));

        game.Player.PlayMidi("res://missing.mid");
        game.Wait(1);
        Assert.Equal(0f, game.Peak(0.5));
    }

    [Theory]
    [InlineData(Game.SoundFont)]
    [InlineData("res://missing.sf2")]
    public void KeysOfTheIosKeyboardReachGlobalAfterAFrame(string soundFont)
    {
        delegate* unmanaged<int, int, void> keyDown = &IosMidiBridgeExporter.IosDirectMidiNoteOn;
        delegate* unmanaged<int, int, void> keyUp = &IosMidiBridgeExporter.IosDirectMidiNoteOff;
        var game = new Game(soundFont);
        keyDown(60, 100);
        // A key-down with velocity 0 arrives at Global as a note-off, as the expected list shows.
        keyDown(62, 0);
        keyUp(60, 64);
        // Nothing is delivered during the calls themselves; one 1/60 s frame then delivers all
        // three in call order.
        Assert.Empty(game.Global.Keys);
        game.Wait(1.0 / 60);
        Assert.Equal(new[] { (60, 100, true), (62, 0, false), (60, 64, false) }, game.Global.Keys);
    }

    [Fact]
    public void ConnectionChangesAtOnceAndIsSignalledAfterTheFrame()
    {
        delegate* unmanaged<int, void> connectionChanged = &IosMidiNativeBridge.OnMidiConnectionChanged;
        var game = new Game();
        var heard = new List<bool>();
        game.Connection.Connect(check_midi_connection.SignalName.MidiConnectionChanged, Callable.From<bool>(heard.Add));
        foreach (bool connected in new[] { true, false })
        {
            connectionChanged(connected ? 1 : 0);
            // IsConnected follows the native call at once, while the signal is heard only after
            // the frame.
            Assert.Equal(connected, check_midi_connection.IsConnected());
            Assert.DoesNotContain(connected, heard);
            game.Wait(1.0 / 60);
            Assert.Equal(connected, heard.Last());
        }
    }
}
