/*
 * Hands a proxy to a node through its public InitProxy method, found by reflection; a node without
 * that method is left unchanged.
 */
using Godot;

namespace Utils;

public class NodeProxy
{
    public static void Create(Node node, INodeProxy proxy)
    {
        node.GetType().GetMethod("InitProxy")?.Invoke(node, new object[] { proxy });
    }
}
