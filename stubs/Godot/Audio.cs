// Stand-in for Godot 4.4's audio classes that src/ uses. AudioStreamPlayer also stands in for the sound card:
// each frame it plays delta x MixRate frames out of the generator's buffer and keeps them in PlayedFrames.
using System;
using System.Collections.Generic;

namespace Godot;

public struct Vector2
{
    public float X;
    public float Y;

    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }
}

public class AudioStream { }

public class AudioStreamGenerator : AudioStream
{
    public float MixRate { get; set; } = 44100;
    public float BufferLength { get; set; } = 0.5f;
}

public class AudioStreamPlayback { }

public class AudioStreamGeneratorPlayback : AudioStreamPlayback
{
    internal readonly Queue<Vector2> Buffer = new Queue<Vector2>();
    private readonly int _capacity;

    internal AudioStreamGeneratorPlayback(AudioStreamGenerator generator)
    {
        _capacity = (int)(generator.MixRate * generator.BufferLength);
    }

    public int GetFramesAvailable() => _capacity - Buffer.Count;

    public bool PushFrame(Vector2 frame)
    {
        if (Buffer.Count >= _capacity) return false;
        Buffer.Enqueue(frame);
        return true;
    }
}

public partial class AudioStreamPlayer : Node
{
    private AudioStreamGeneratorPlayback _playback;

    public AudioStream Stream { get; set; }

    // Every frame the sound card has played, in order; silence where the buffer ran dry.
    public List<Vector2> PlayedFrames { get; } = new List<Vector2>();

    public void Play(float fromPosition = 0)
    {
        _playback = Stream is AudioStreamGenerator generator ? new AudioStreamGeneratorPlayback(generator) : null;
    }

    public AudioStreamPlayback GetStreamPlayback() => _playback;

    public override void _Process(double delta)
    {
        if (_playback == null) return;
        for (int i = (int)Math.Round(delta * ((AudioStreamGenerator)Stream).MixRate); i > 0; i--)
        {
            PlayedFrames.Add(_playback.Buffer.TryDequeue(out var frame) ? frame : new Vector2(0, 0));
        }
    }
}
