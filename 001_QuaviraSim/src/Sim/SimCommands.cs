using Quavira.Sim.Godot;

#pragma warning disable CS8601, CS8602, CS8603, CS8618

namespace Quavira.Sim.Sim
{
    /// <summary>
    /// Server-side simulator for "commands" — messages a client sends to the host.
    /// </summary>
    public partial class SimCommands
    {
        private static GdDict C(string type) => new GdDict() { { ait.akl.MT(), type } };

		/// <summary>
		/// Leading underscore sets these apart as server-only command types, used for disconnect,
		/// abandon and computer takeover rather than anything a client sends.
		/// </summary>
		public const string SERVER_DISCONNECT	= "_disconnect";
		public const string SERVER_ABANDON	= "_abandon";
		public const string SERVER_AI_TAKEOVER	= "_ai_takeover";
		
		public const int GATE_MIN_SEGMENTS = 2;
		public const double SPREAD_RADIUS = 48.0;

		// Result codes the houses return: ERR_OK is the success code of every command, ERR_BLOCKED
		// the occupied-cell code of _placement_ok.
		public static string ERR_OK => ait.akl.f();
		public static string ERR_BLOCKED => ait.akl.Nu();
		public const string ERR_NO_FOREST = "no_forest";
    }
}
