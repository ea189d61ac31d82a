/*
 * Checks that a ProxyNode set up by NodeProxy.Create passes each callback to a Recorder in the
 * order the stub tree raises them. It also checks that Create on a plain Node calls nothing.
 */
using Client;
using Godot;
using Host;
using Utils;
using Xunit;

namespace Tests;

public class NodeProxyTests
{
    // The logic object that game code hands in, recording what it is called with.
    private class Recorder : INodeProxy
    {
        public List<(string, object?)> Calls { get; } = new();
        public void Init(Node node) => Calls.Add(("Init", node));
        public void EnterTree() => Calls.Add(("EnterTree", null));
        public void ExitTree() => Calls.Add(("ExitTree", null));
        public void Input(InputEvent e) => Calls.Add(("Input", e));
        public void Process(double delta) => Calls.Add(("Process", delta));
        public void Notification(int what) => Calls.Add(("Notification", what));
    }

    [Fact]
    public void ProxyNodeHandsItsCallbacksToTheProxy()
    {
        var proxy = new Recorder();
        var node = new ProxyNode();
        // Init is recorded here, before the node joins any tree.
        NodeProxy.Create(node, proxy);
        var entry = Game.Start(new Entry());
        // World is already in the tree, so adding the node raises EnterTree, and the next Frame
        // gives Process with 0.5.
        entry.Proxy.World.AddChild(node);
        Player.Frame(entry, 0.5);
        var input = new InputEvent();
        // _Input is called by hand, because the Player stub never delivers input.
        node._Input(input);
        entry.Proxy.World.RemoveChild(node);

        Assert.Equal([("Init", node), ("EnterTree", null), ("Process", 0.5), ("Input", input), ("ExitTree", null)], proxy.Calls);
    }

    [Fact]
    public void CreateOnAPlainNodeChangesNothing()
    {
        var proxy = new Recorder();
        NodeProxy.Create(new Node(), proxy);
        // A node that is not a ProxyNode gets no call on the proxy, not even Init.
        Assert.Empty(proxy.Calls);
    }
}
