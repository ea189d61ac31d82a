// Stands in for the Godot engine: the scene tree's nodes and main loop, without the engine.
namespace Godot;

public class GodotObject
{
    public virtual void _Notification(int what) { }
}

public class InputEvent;

public class Node : GodotObject
{
    private readonly List<Node> children = new();
    private Node? parent;
    private SceneTree? tree;

    public string Name { get; set; } = "";

    public void AddChild(Node node)
    {
        node.parent = this;
        children.Add(node);
        if (tree != null)
            node.EnterTree(tree);
    }

    public void RemoveChild(Node node)
    {
        children.Remove(node);
        node.parent = null;
        if (node.tree != null)
            node.ExitTree();
    }

    /// <summary>
    /// Removes the node from its parent at once and frees nothing, unlike Godot, which deletes a
    /// queued node at the end of the current frame.
    /// </summary>
    public void QueueFree() => parent?.RemoveChild(this);

    public List<Node> GetChildren() => new(children);

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _Process(double delta) { }

    internal void EnterTree(SceneTree sceneTree)
    {
        tree = sceneTree;
        _EnterTree();
        foreach (var child in GetChildren())
            child.EnterTree(sceneTree);
    }

    private void ExitTree()
    {
        foreach (var child in GetChildren())
            child.ExitTree();
        _ExitTree();
        tree = null;
    }
}

public class SceneTree : GodotObject
{
    public SceneTree()
    {
        Root.EnterTree(this);
    }

    public Node Root { get; } = new() { Name = "root" };
    public Node CurrentScene { get; set; } = null!;

    public virtual void _Initialize() { }
    public virtual bool _Process(double delta) => false;
}

public class PackedScene(string path)
{
    // Scenes are not written: a blank node named after the scene file.
    public Node Instantiate() => new() { Name = Path.GetFileNameWithoutExtension(path) };
}
