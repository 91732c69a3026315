// Stand-in for what Godot's source generator adds to check_midi_connection: the names of its methods and signals.
public partial class check_midi_connection
{
    public class MethodName
    {
        public static readonly string EmitConnectionSignal = "EmitConnectionSignal";
    }

    public class SignalName
    {
        public static readonly string MidiConnectionChanged = "MidiConnectionChanged";
    }
}
