/*
 * Native code calls these two exported entry points to queue MIDI notes for the player's
 * main-thread update; notes sent before the player instance exists are dropped.
 */
using System.Runtime.InteropServices;

public static class IosMidiBridgeExporter
{
    [UnmanagedCallersOnly(EntryPoint = "ios_direct_midi_note_on")]
    public static void IosDirectMidiNoteOn(int key, int velocity)
    {
        if (MeltySynthPlayer.Instance != null)
        {
            // Velocity 0 counts as a note-off, so key 60 at velocity 0 queues isNoteOn false.
            bool isNoteOn = velocity > 0;
            // Queues the note for the player to forward on the main thread
            MeltySynthPlayer.PushMidiEventToQueue(key, velocity, isNoteOn);
        }
    }

    [UnmanagedCallersOnly(EntryPoint = "ios_direct_midi_note_off")]
    public static void IosDirectMidiNoteOff(int key, int velocity)
    {
        if (MeltySynthPlayer.Instance != null)
        {
            MeltySynthPlayer.PushMidiEventToQueue(key, velocity, false);
        }
    }
}
