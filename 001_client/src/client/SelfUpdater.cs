// TEMPORARY: replaced by the web-services issue
using System;
using Godot;

namespace BlackHatCity.Client;

public partial class SelfUpdater : Node
{
    public event Action<string>? Status;
    public event Action<string>? Failed;

    public void Start() { }
}
