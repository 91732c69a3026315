using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public static class IosMidiNativeBridge
{
    [UnmanagedCallersOnly(EntryPoint = "ios_direct_midi_connection_changed")]
    public static void OnMidiConnectionChanged(int isConnected)
    {
        bool connected = isConnected != 0;

        // Pre-pend the check mark or X to the standard Console output
        Console.WriteLine(connected ? "✅ iOS MIDI Keyboard Connected!" : "❌ iOS MIDI Keyboard Disconnected!");
        
        // Runs on the native caller's thread, so the stored state updates right away while
        // listeners are notified later on the main thread.
        check_midi_connection.UpdateConnectionStatus(connected);
    }
}
