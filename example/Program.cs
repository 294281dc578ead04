// Plays the Godot host's part: res:// is the 002_QuaviraClient folder (the engine stand-in finds it
// from the current folder), a CsSim is set up from a setup dictionary built as GDScript builds it,
// commands are queued, ticks stepped, and what the game reads back is printed.
using System;
using Godot;
using Quavira.Client;
using Dictionary = Godot.Collections.Dictionary;
using Array = Godot.Collections.Array;

var sim = new CsSim();
// The houses are placeholder tokens of the hidden string table (see the README).
var setup = new Dictionary
{
    ["mode"] = "1v1", ["map"] = "schussfeld", ["seed"] = 5,
    ["players"] = new Array
    {
        new Dictionary { ["slot"] = 0, ["team"] = 0, ["house"] = "Uc" },
        new Dictionary { ["slot"] = 1, ["team"] = 1, ["house"] = "UD" },
    },
};
string err = sim.setup(setup);
Console.WriteLine($"setup: \"{err}\"");
if (err != "") return 1;

// Player 0 sends its first two units (ids 2 and 3) to (40, 60). Command fields are read through
// the hidden string table too, so they are its placeholder tokens.
sim.queue_command(0, new Dictionary { ["Ia"] = "move", ["kj"] = new Array { 2, 3 }, ["5"] = 40.0, ["gn"] = 60.0, ["Mg"] = "loose", ["mr"] = false });
for (int i = 0; i < 40; i++) sim.step();
byte[] snap = sim.snapshot_for(0);
var dec = Quavira.Sim.Shared.Protocol.decode_snapshot(snap);
Console.WriteLine($"snapshot_for(0): {snap.Length} bytes: " + Quavira.Sim.Godot.Variant.Str(dec));
Console.WriteLine("take_events: " + Show(sim.take_events()));
// Player 1 gives up (the wire kind "retreat"): the match ends.
sim.queue_command(1, new Dictionary { ["Ia"] = "retreat" });
sim.step();
Console.WriteLine("end_info: " + Show(sim.end_info()));
return 0;

static string Show(Variant v) => Quavira.Sim.Godot.Variant.Str(SimBridge.ToSim(v));

