/*
 * Godot node callbacks that a node forwards to a proxy object.
 */
using Godot;

namespace Utils;

public interface INodeProxy
{
    void Init(Node node);
    void EnterTree();
    void ExitTree();
    void Input(InputEvent e);
    void Process(double delta);
    void Notification(int what);
}
