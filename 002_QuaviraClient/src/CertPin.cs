using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Godot;
using Godot.Collections;
using Quavira.Protocols;

namespace Quavira.Client
{
	/// CertPin — the native SPKI-pin verifier, exposed to GDScript for the plugin
	/// harness. The gateway-handshake wire carries out-of-band DER certificates as
	/// hex; the client decodes them to real .NET certificates and hands them to the
	/// ordinary chain builder, which does the chain-to-an-anchor walk in native code
	/// rather than byte-hunting inside the DER. The crypto decision is the shared
	/// Quavira.Protocols.SpkiProbe; this file is only the .NET certificate handling and
	/// the Godot marshalling.
	[GlobalClass]
	public partial class CertPin : RefCounted
	{
		[Signal]
		public delegate void completedEventHandler(Dictionary result);

		/// The base64 SHA-256 SubjectPublicKeyInfo pin of a PEM certificate, for
		/// pinning deployment; empty if the PEM is not parseable.
		public string spki_of_pem(string pem)
		{
			try { using var c = X509Certificate2.CreateFromPem(pem.AsSpan()); return SpkiProbe.Pin(c); }
			catch (Exception) { return ""; }
		}

		/// Decide a handshake: {ok, code, how, spki, detail}. chainPem is the exact
		/// boundary-delimited block the gateway carried out of band (first certificate
		/// is the server leaf). unixNow pins the clock, in Unix seconds; zero or
		/// negative uses the real one.
		public Dictionary verify_pem(string chainPem, string host,
			string[] pins, string rootsPem, long unixNow = 0)
		{
			// The finally below disposes every parsed certificate whether Verify returns or
			// throws.
			var chain = SpkiProbe.ParseAnchors(chainPem);
			try
			{
				// Example: unixNow = 1 gives 1970-01-01 00:00:01 UTC; 0 or less gives
				// DateTime.UtcNow.
				DateTime now = unixNow > 0 ? DateTimeOffset.FromUnixTimeSeconds(unixNow).UtcDateTime : DateTime.UtcNow;
				return ToGodot(SpkiProbe.Evaluate(chain, host, pins, SpkiProbe.ParseAnchors(rootsPem), now));
			}
			finally { foreach (var c in chain) c.Dispose(); }
		}

		// ---- the live handshake, on a worker thread --------------------------

		private Task<SpkiProbe.SPKIResult> _task;
		private bool _watching;

		/// Handshake to host:port and decide it. Returns immediately; completed()
		/// fires on the main thread when the verdict is in, having been computed on
		/// a worker thread. Any further call is ignored.
		/// host is the SNI name on the certificate and hosts the pinned address;
		/// connectAddr overrides where the TCP connection goes (test rigs).
		public void probe(string host, int port, string[] pins, string rootsPem,
			int timeoutMs = 8000, string connectAddr = "")
		{
			// Only the first call starts a probe; later calls return here, and _task is never
			// cleared, so one instance probes once.
			if (_task != null) return;
			// The lambda captures this local, so the worker thread reads the roots text as it
			// stood when the probe started.
			var roots = rootsPem;
			_task = Task.Run(() => SpkiProbe.ProbeAsync(
				connectAddr == "" ? host : connectAddr, port, host, pins, roots, timeoutMs));

			// With no SceneTree main loop nothing polls and completed() never fires; callers can
			// still use done() and result().
			if (!_watching && Engine.GetMainLoop() is SceneTree tree)
			{
				_watching = true;
				tree.ProcessFrame += Poll;
			}
		}

		public bool done() => _task != null && _task.IsCompleted;

		/// The probe's verdict, empty while it is still running.
		public Dictionary result()
		{
			var t = _task;
			if (t == null || !t.IsCompleted) return new Dictionary();
			// A faulted task is turned into a probe_error failure with the innermost exception's
			// message, so result() gives the same shape as a real verdict.
			return ToGodot(t.IsCompletedSuccessfully
				? t.Result
				: SpkiProbe.SPKIResult.Fail("probe_error", t.Exception?.GetBaseException().Message ?? ""));
		}

		private void Poll()
		{
			if (!done()) return;
			// Unsubscribing on the first completed frame makes completed() fire once, not on every
			// later frame.
			if (Engine.GetMainLoop() is SceneTree tree) tree.ProcessFrame -= Poll;
			_watching = false;
			// IsInstanceValid guards against emitting on an object Godot has already freed while
			// the probe was still running.
			if (IsInstanceValid(this)) EmitSignal(SignalName.completed, result());
		}

		private static Dictionary ToGodot(SpkiProbe.SPKIResult r) => new Dictionary
		{
			["ok"]     = r.Verified,
			["code"]   = r.Status,
			["how"]    = r.Method,
			["spki"]   = r.SpkiPins.ToArray(),
			["detail"] = r.Detail,
		};
	}
}
