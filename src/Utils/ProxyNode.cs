using Godot;

namespace Utils;

/// <summary>
/// A scene node that hands its engine callbacks to the INodeProxy given by NodeProxy.Create
/// </summary>
public partial class ProxyNode : Node
{
    private INodeProxy? proxy;

    public void InitProxy(INodeProxy proxy)
    {
        this.proxy = proxy;
        proxy.Init(this);
    }

    public override void _EnterTree() => proxy?.EnterTree();
    public override void _ExitTree() => proxy?.ExitTree();
    public override void _Input(InputEvent @event) => proxy?.Input(@event);
    public override void _Process(double delta) => proxy?.Process(delta);
    public override void _Notification(int what) => proxy?.Notification(what);
}
