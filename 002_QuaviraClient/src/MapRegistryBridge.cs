using Godot;
using System.Collections.Generic;
using Quavira.Sim.Shared;
using V = Quavira.Sim.Godot.Variant;

namespace Quavira.Client;

/// Custom-map registry over the engine singleton's shared SimData.maps. The hash
/// function, key shape and registration live in CustomMaps; this is just the host.
/// Ids present on first use count as built-in and can't be unregistered.
public partial class MapRegistryBridge : RefCounted
{
    static readonly object _lock = new();
    static HashSet<string> _builtin;
    static HashSet<string> Builtin()
    {
        // The built-in set is captured once, on first use, from whatever maps exist then; maps
        // added before that call also count as built-in.
        lock (_lock) {
            if (_builtin == null)
            {
                _builtin = new HashSet<string>();
                foreach (var k in SimBridge.Data().maps.KeySeq()) _builtin.Add(V.S(k));
            }
            return _builtin;
        }
    }

    public string Register(string text)
    {
        // Fetched before taking the lock again; Builtin() locks the same object, so the order
        // keeps each lock short.
        var builtin = Builtin();
        lock (_lock)
            return CustomMaps.Register(SimBridge.Data(), text, builtin);
    }

    public void Unregister(string id)
    {
        var builtin = Builtin();
        // Built-in ids are silently ignored rather than erased, so the shared map table always
        // keeps them.
        lock (_lock)
        { if (!builtin.Contains(id)) SimBridge.Data().maps.Erase(id); }
    }

    public string Hash(string text) => CustomMaps.Hash(text);
}
