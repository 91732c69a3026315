// Stand-in for Godot 4.4's FileAccess, ProjectSettings.GlobalizePath and GD printing: FileAccess finds res:// in
// the current folder, other paths as they are. As in the exported game, where res:// lies inside the pack,
// GlobalizePath gives no disk path for res://: it returns the path unchanged.
using System;
using System.IO;

namespace Godot;

public class FileAccess : IDisposable
{
    public enum ModeFlags
    {
        Read = 1,
    }

    private readonly byte[] _data;

    private FileAccess(byte[] data) => _data = data;

    public static bool FileExists(string path) => File.Exists(DiskPath(path));

    public static FileAccess Open(string path, ModeFlags flags)
    {
        return FileExists(path) ? new FileAccess(File.ReadAllBytes(DiskPath(path))) : null;
    }

    private static string DiskPath(string path)
    {
        return path.StartsWith("res://") ? Path.Combine(Directory.GetCurrentDirectory(), path["res://".Length..]) : path;
    }

    public ulong GetLength() => (ulong)_data.Length;

    public byte[] GetBuffer(long length) => _data[..(int)Math.Min(length, _data.Length)];

    public void Dispose() { }
}

public static class ProjectSettings
{
    public static string GlobalizePath(string path) => path;
}

public static class GD
{
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));

    public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what));
}
