using Godot;

namespace Quavira.Client;

public partial class UnitCore : RefCounted
{
}
