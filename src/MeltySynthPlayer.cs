using Godot;
using MeltySynth;
using System;
using System.Collections.Concurrent;

public partial class MeltySynthPlayer : Node2D
{
    // Static queue that C# can write to and Godot can safely read from on the main thread
    private static readonly ConcurrentQueue<(int key, int velocity, bool isNoteOn)> _midiQueue = 
        new ConcurrentQueue<(int, int, bool)>();
    
    // Editable in the Godot Inspector. Points to your .sf2 file.
    [Export] public string SoundFontPath { get; set; } = "res://sound_fonts/pianos/Roland_SC-55.sf2";
    
    // Editable in the Inspector. Give this a path to a .mid file to play.
    [Export] public string MidiFilePath { get; set; } = "res://midi_files/testing.mid";
    [Export] public AudioStreamPlayer AudioPlayer { get; set; }
    
    private Synthesizer _syn;
    private AudioStreamGeneratorPlayback _playback;

    // Sequencer for playing MeltySynth MIDI files
    private MidiFileSequencer _sequencer;
    
    private readonly object _synthLock = new object();
    private int _sampleRate = 44100;
    private bool _isMidiPlaying = false;

    // The Singleton instance
    public static MeltySynthPlayer Instance { get; private set; }
    
    /// <summary>
    /// Instance is set after initialization, even if that failed, so bridge events are still
    /// forwarded to scripts.
    /// </summary>
    public override void _Ready()
    {
        // Run our synthesizer setup logic
        InitializeSynthesizer();
        
        // Set the singleton instance reference to ourselves so C# can find us safely
        Instance = this;
    }

    // Public static method ANY C# class can call to instantly route MIDI to Godot
    public static void PushMidiEventToQueue(int key, int velocity, bool isNoteOn)
    {
        // Events sent before _Ready sets Instance are dropped, so the queue never fills without a
        // consumer.
        if (Instance != null)
        {
            // Enqueue the data safely from whatever background thread calls this
            _midiQueue.Enqueue((key, velocity, isNoteOn));
        }
    }
    
    // Forward them internally to GDScript running on the main thread
    public void ForwardToGDScript(int key, int velocity, bool isNoteOn)
    {
        // Node path '/root/Global' makes it completely explicit to the script compiler
        Node gdScriptNode = GetNodeOrNull("/root/Global");

        if (gdScriptNode != null) 
        {
            // Call GDScript's method
            gdScriptNode.Call("receive_ios_midi_note", key, velocity, isNoteOn);
        }
        else
        {
            GD.PrintErr("⚠️ Looked up path '/root/Global' but could not find the active Autoload script node!");
        }
    }
    
    private void InitializeSynthesizer()
    {
        try
        {
            if (!FileAccess.FileExists(SoundFontPath)) 
            { 
                GD.PrintErr("[MeltySynth] SoundFont not found in virtual filesystem: " + SoundFontPath); 
                return; 
            }
            
            if (AudioPlayer == null || !(AudioPlayer.Stream is AudioStreamGenerator generator))
            {
                GD.PrintErr("[MeltySynth] Please assign an AudioStreamPlayer with an AudioStreamGenerator stream!");
                return;
            }
            
            // The synthesizer must run at the generator's mix rate or playback pitch and speed
            // will drift.
            _sampleRate = (int)generator.MixRate;
            
            // Open the SoundFont file using Godot's cross-platform FileAccess system
            using var sfFile = FileAccess.Open(SoundFontPath, FileAccess.ModeFlags.Read);
            byte[] sfBuffer = sfFile.GetBuffer((long)sfFile.GetLength());
            
            using var sfStream = new System.IO.MemoryStream(sfBuffer);
            var soundFont = new SoundFont(sfStream);
            
            _syn = new Synthesizer(soundFont, _sampleRate);
            
            // Initialize the sequencer for MIDI playback
            _sequencer = new MidiFileSequencer(_syn);
            
            // Playback only exists after Play(), so the generator handle is fetched after starting
            // the player.
            AudioPlayer.Play();
            _playback = AudioPlayer.GetStreamPlayback() as AudioStreamGeneratorPlayback;
            GD.Print("[MeltySynth] Synthesizer initialized successfully from packed resources!");
        }
        catch (Exception e)
        {
            GD.PrintErr($"[MeltySynth] Initialization error: {e.Message}");
        }
    }

    public override void _Process(double delta)
    {
        // Drain cross-thread iOS MIDI packets and forward them to GDScript safely on the main thread
        while (_midiQueue.TryDequeue(out var midiEvent))
        {
            // Draining the queue on the main thread keeps scene-tree calls off the native MIDI
            // thread.
            ForwardToGDScript(midiEvent.key, midiEvent.velocity, midiEvent.isNoteOn);
        }

        // If any setup step failed, processing stays silent instead of throwing every frame.
        if (_playback == null || _syn == null || _sequencer == null) return;

        int framesAvailable = _playback.GetFramesAvailable();
        // Nothing is rendered when Godot's buffer is full, which avoids building up latency.
        if (framesAvailable <= 0) return;

        // Left samples fill the first half and right samples the second, so one allocation backs
        // both spans. For example, 512 free frames gives a 1024-float array with the right channel
        // starting at index 512.
        float[] allSamples = new float[framesAvailable * 2];
        var leftSpan = allSamples.AsSpan(0, framesAvailable);
        var rightSpan = allSamples.AsSpan(framesAvailable, framesAvailable);

        // Rendering and swapping the synthesizer share this lock, so a sound bank swap or a
        // Play/Stop call can't replace the sequencer in the middle of a render.
        lock (_synthLock)
        {
            if (_isMidiPlaying)
            {
                // Render MIDI file directly via the sequencer
                _sequencer.Render(leftSpan, rightSpan);
                
                // Automatically handle End-of-Track cleanup
                if (_sequencer != null && _sequencer.EndOfSequence)
                {
                    // Only the sequencer path can end the song; direct synth rendering never
                    // raises the finished signal.
                    OnMidiFinished();
                }
            }
            else
            {
                _syn.Render(leftSpan, rightSpan);
            }
        }

        // Push frames to Godot's audio buffer
        for (int i = 0; i < framesAvailable; i++)
        {
            // Each frame pairs sample i of the left half with the same index of the right half.
            Vector2 frame = new Vector2(allSamples[i], allSamples[framesAvailable + i]);
            _playback.PushFrame(frame);
        }
    }

    // Play a .mid file over the loaded SoundFont
    public void PlayMidi(string customMidiPath = "") 
    {
        try 
        {
            if (!string.IsNullOrEmpty(customMidiPath)) 
            {
                MidiFilePath = customMidiPath;
            }
            
            string globalPath = ProjectSettings.GlobalizePath(MidiFilePath);

            if (!FileAccess.FileExists(MidiFilePath)) 
            {
                GD.PrintErr("[MeltySynth] MIDI file not found at: " + globalPath);
                return;
            }
            
            lock (_synthLock) 
            {
                // The file is parsed inside the lock; a parse failure still leaves the playing
                // flag unchanged.
                using var midiFileAccess = FileAccess.Open(MidiFilePath, FileAccess.ModeFlags.Read);
                var midiFile = new MidiFile(new System.IO.MemoryStream(midiFileAccess.GetBuffer((long)midiFileAccess.GetLength())));

                _sequencer?.Play(midiFile, false);
                _isMidiPlaying = true;
            }
            GD.Print("[MeltySynth] Started playing: " + MidiFilePath);
        }
        catch (Exception e)
        {
            GD.PrintErr($"[MeltySynth] Error playing MIDI: {e.Message}");
        }
    }
    
    // Stop MIDI playback
    public void StopMidi()
    {
        lock (_synthLock)
        {
            _sequencer?.Stop();
            _isMidiPlaying = false;
        }
        GD.Print("[MeltySynth] MIDI playback stopped.");
    }

    // Handles automated cleanup when the MIDI track reaches its natural end
    private void OnMidiFinished()
    {
        // Called under the render lock, so the flag is cleared before any other thread can observe
        // the end state.
        _isMidiPlaying = false;
        GD.Print("[MeltySynth] MIDI playback completed automatically.");
        
        // Find the Autoload node by absolute path (works at root AND deep inside hierarchies)
        Node globalNode = GetNodeOrNull("/root/Global");

        if (globalNode != null) 
        {
            globalNode.EmitSignal("midi_finished");
        }
        else
        {
            GD.PrintErr("[MeltySynth] Could not find Global autoload node at /root/Global");
        }
    }

    public void ChangeSoundFont(string newSoundFontPath)
    {
        try
        {
            // Read through Godot's FileAccess virtual filesystem
            if (!FileAccess.FileExists(newSoundFontPath)) 
            {
                GD.PrintErr($"[MeltySynth] Cannot switch SoundFont. File not found at: {newSoundFontPath}");
                return;
            }

            // A swap is refused while a song plays, because replacing the sequencer would drop the
            // song without a finished signal.
            if (_isMidiPlaying) 
            {
                return;
            }

            GD.Print($"[MeltySynth] Loading new SoundFont via virtual filesystem: {newSoundFontPath}");
            
            using var sfFile = FileAccess.Open(newSoundFontPath, FileAccess.ModeFlags.Read);
            byte[] sfBuffer = sfFile.GetBuffer((long)sfFile.GetLength());
            GD.Print($"[MeltySynth] Loading new SoundFont: {newSoundFontPath}");
            using var sfStream = new System.IO.MemoryStream(sfBuffer);
  
            var newSoundFont = new SoundFont(sfStream);
            // The new bank is parsed outside the lock, so a slow load stalls rendering only for
            // the reference swap.
            var newSynthesizer = new Synthesizer(newSoundFont, _sampleRate);

            lock (_synthLock)
            {
                _syn = newSynthesizer;
                // The sequencer is bound to one synthesizer, so it must be rebuilt alongside the
                // new one.
                _sequencer = new MidiFileSequencer(_syn);
            }
            
            SoundFontPath = newSoundFontPath;
            GD.Print("[MeltySynth] SoundFont hotswap completed successfully!");
        }
        catch (Exception e)
        {
            GD.PrintErr($"[MeltySynth] Error switching SoundFont: {e.Message}");
        }
    }
    
    // --- MIDI Message Pass-Through ---
    public void NoteOn(int channel, int key, int velocity)
    {
        _syn?.NoteOn(channel, key, velocity);
    }

    public void NoteOff(int channel, int key)
    {
        _syn?.NoteOff(channel, key);
    }

    public void ProgramChange(int channel, int program)
    {
        // 0xC0 is the MIDI program change status; the program number goes in the first data byte.
        _syn?.ProcessMidiMessage(channel, 0xC0, program, 0);
    }

    public void BankSelect(int channel, int bank)
    {
        // 0xB0 with controller 0 is the bank select MSB; the bank number is the value.
        _syn?.ProcessMidiMessage(channel, 0xB0, 0, bank);
    }
}
