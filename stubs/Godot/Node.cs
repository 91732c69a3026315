// Stand-in for the Godot 4.4 engine's scene tree (Node, Node2D, SceneTree, Callable and the script attributes),
// with only the members that src/, the example and the tests call; the engine itself is not served here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace Godot;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class ExportAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public class GlobalClassAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Delegate)]
public class SignalAttribute : Attribute { }

public readonly struct Callable
{
    private readonly Delegate _delegate;

    private Callable(Delegate @delegate) => _delegate = @delegate;

    public static Callable From(Action action) => new Callable(action);

    public static Callable From<T0>(Action<T0> action) => new Callable(action);

    public object Call(params object[] args) => _delegate.DynamicInvoke(args);
}

public partial class Node
{
    private readonly List<Node> _children = new List<Node>();
    private readonly Dictionary<string, List<Callable>> _connections = new Dictionary<string, List<Callable>>();
    private SceneTree _tree;

    public string Name { get; set; }

    public virtual void _EnterTree() { }

    public virtual void _Ready() { }

    public virtual void _Process(double delta) { }

    // As in Godot: once the parent is in the tree, the new branch enters top-down, then gets ready bottom-up.
    public void AddChild(Node node)
    {
        _children.Add(node);
        if (_tree == null) return;
        node.PropagateEnterTree(_tree);
        node.PropagateReady();
    }

    public Node GetNodeOrNull(string path)
    {
        if (_tree == null || !path.StartsWith('/')) return null;
        string[] names = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        Node node = names.Length > 0 && names[0] == _tree.Root.Name ? _tree.Root : null;
        for (int i = 1; node != null && i < names.Length; i++)
        {
            node = node._children.Find(child => child.Name == names[i]);
        }
        return node;
    }

    // Finds the method by name, as Godot does for a script's method.
    public object Call(string method, params object[] args)
    {
        return GetType().GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(this, args);
    }

    public void CallDeferred(string method, params object[] args)
    {
        SceneTree.DeferredCalls.Enqueue(() => Call(method, args));
    }

    public void Connect(string signal, Callable callable)
    {
        if (!_connections.TryGetValue(signal, out var callables)) _connections[signal] = callables = new List<Callable>();
        callables.Add(callable);
    }

    public void EmitSignal(string signal, params object[] args)
    {
        if (!_connections.TryGetValue(signal, out var callables)) return;
        foreach (var callable in callables.ToArray()) callable.Call(args);
    }

    internal void PropagateEnterTree(SceneTree tree)
    {
        _tree = tree;
        _EnterTree();
        foreach (var child in _children.ToArray()) child.PropagateEnterTree(tree);
    }

    internal void PropagateReady()
    {
        foreach (var child in _children.ToArray()) child.PropagateReady();
        _Ready();
    }

    internal void PropagateProcess(double delta)
    {
        _Process(delta);
        foreach (var child in _children.ToArray()) child.PropagateProcess(delta);
    }
}

public partial class Node2D : Node { }

public class SceneTree
{
    // Godot's message queue: calls deferred from any thread run at the end of the frame.
    internal static readonly ConcurrentQueue<Action> DeferredCalls = new ConcurrentQueue<Action>();

    public Node Root { get; } = new Node { Name = "root" };

    public SceneTree()
    {
        Root.PropagateEnterTree(this);
        Root.PropagateReady();
    }

    // One frame: _Process on every node in tree order, then the deferred calls.
    public void RunFrame(double delta)
    {
        Root.PropagateProcess(delta);
        while (DeferredCalls.TryDequeue(out var call)) call();
    }
}
