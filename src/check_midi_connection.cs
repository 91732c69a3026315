/*
 * Holds a static MIDI connection flag that the native callback sets, and relays each change as a
 * Godot signal through the node that last entered the tree.
 */
using Godot;

[GlobalClass]
public partial class check_midi_connection : Node
{
    [Signal]
    public delegate void MidiConnectionChangedEventHandler(bool isConnected);

    // Static instance to access the singleton
    public static check_midi_connection Instance { get; private set; }

    // Static property to store the connection state
    public static bool IsMidiConnected { get; private set; } = false;

    public override void _EnterTree()
    {
        Instance = this;
    }

    public static bool IsConnected()
    {
        return IsMidiConnected;
    }

    public static void UpdateConnectionStatus(bool connected)
    {
        IsMidiConnected = connected;

        // Before any node has entered the tree, only the flag changes and no signal fires.
        if (Instance != null)
        {
            // Deferred so the signal is emitted from Godot's idle step rather than from inside the
            // native callback.
            Instance.CallDeferred(MethodName.EmitConnectionSignal, connected);
        }
    }

    private void EmitConnectionSignal(bool connected)
    {
        EmitSignal(SignalName.MidiConnectionChanged, connected);
    }
}
