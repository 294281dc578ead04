/*
 * Builds per-section fingerprints of a simulation world so that lockstep peers can compare their
 * state and find which part has diverged. parts gathers the values of players, live units,
 * buildings, projectiles, resource nodes and a series of subsystems into one reused list of
 * doubles, and A turns each section into a short SHA-256 digest stored under its own key. diff
 * compares two such dictionaries and names the keys that differ. Each digest depends on the order
 * in which the world's collections are walked, so equal states match only when peers hold them in
 * the same order.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Quavira.Sim.Godot;
namespace Quavira.Sim.Sim {
    public static class LockstepDiag {
        public static GdDict parts(SimWorld w) {
            var out_ = new GdDict();
            var acc = new List<double>() {(double) w.tick};
            foreach (SimPlayer p in w.players) {
                foreach (string r in w.data.resource_keys) {
                    // Resources follow the order of the game data's resource key list, not the
                    // order of each player's own dictionary.
                    acc.Add(Variant.Float(p.res[r]));
                }
                acc.Add((double) p.pop);
                acc.Add((double) p.age);
            }
            out_["players"] = A(acc);
            acc.Clear();
            foreach (SimUnit u in w.units) {
                if (u.alive) {
                    acc.Add((double) u.id);
                    acc.Add(u.pos.x);
                    acc.Add(u.pos.y);
                    acc.Add(u.hp);
                    // An empty order queue adds nothing, so an idle unit contributes four values
                    // and a unit with orders contributes five.
                    if (u.order_queue.Count > 0) {
                        acc.Add((double) u.order_queue.Count);
                    }
                }
            }
            out_["Units"] = A(acc);
            acc.Clear();
            foreach (SimBuilding b in w.buildings) {
                if (b.alive) {
                    acc.Add((double) b.id);
                    acc.Add(b.hp);
                    acc.Add(b.progress);
                    acc.Add(b.prod_progress);
                }
            }
            out_["Buildings"] = A(acc);
            acc.Clear();
            foreach (SimPlayer p in w.players) {
                foreach (object k in w.data.goods.Keys()) {
                    acc.Add(Variant.Float(p.goods.Get(k, 0.0)));
                }
                acc.Add((double) p.techs.Count);
            }
            out_["Goods&Techs"] = A(acc);
            acc.Clear();
            foreach (SimProjectile q in w.projectiles) {
                if (q.alive) {
                    acc.Add((double) q.id);
                    acc.Add(q.elapsed);
                }
            }
            out_["Projectiles"] = A(acc);
            var n_count = 0.0;
            // This section keeps only the node count and the sum of one numeric field read from
            // each node's dictionary, not per-node values.
            foreach (KeyValuePair<object, object> kv in w.nodes) {
                n_count += Variant.Float(Variant.D(kv.Value)[ait.akl.CJ()]);
            }
            out_["Nodes"] = A(new List<double>(2) {w.nodes.Count, n_count});
            // Clears the shared list, lets the subsystem append its own values through its
            // hash_into callback, then stores the digest under the given key.
            Action<string, Action<List<double>>> addPart = delegate(string key, Action<List<double>> fill) {
                acc.Clear();
                fill(acc);
                out_[key] = A(acc);
            };
            addPart("Logistics", w.logistics.hash_into);
            addPart("Trade", w.trade.hash_into);
            addPart("Air", w.air.hash_into);
            addPart("Winter", w.winter.hash_into);
            addPart("Versus", w.versus.hash_into);
            addPart("WorldEvents", w.world_events.hash_into);
            addPart("Shelter", w.shelter.hash_into);
            addPart("Combat", w.combat.hash_into);
            addPart("Hunger", w.hunger.hash_into);
            addPart("WallOrder", w.wall_order.hash_into);
            addPart("EidGates", w.eid_gates.hash_into);
            addPart("Companies", w.companies.hash_into);
            addPart("Oath", w.oath.hash_into);
            addPart("Purifier", w.purifier.hash_into);
            addPart("Siege", w.siege.hash_into);
            addPart("FireArrows", w.fire_arrows.hash_into);
            addPart("Catapult", w.catapult.hash_into);
            addPart("Knockback", w.knockback.hash_into);
            addPart("Snow", w.snow.hash_into);
            addPart("Ice", w.ice.hash_into);
            addPart("Renown", w.renown.hash_into);
            addPart("Pounce", w.pounce.hash_into);
            addPart("Rope", w.rope.hash_into);
            acc.Clear();
            // These four static helpers append into a single list, so together they yield one
            // "Ports" digest.
            SimLegend.hash_into(w, acc);
            SimTowerTiers.hash_into(w, acc);
            SimFortress.hash_into(w, acc);
            SimRoofMounts.hash_into(w, acc);
            out_["Ports"] = A(acc);
            return out_;
        }
        /// <summary>
        /// Only the keys of a are checked. A key missing from b is compared against an empty
        /// string, which a digest from parts never equals, so it is reported. Keys found only in b
        /// are ignored.
        /// </summary>
        public static List<string> diff(GdDict a, GdDict b) {
            var out_ = new List<string>();
            foreach (object k in a.Keys()) {
                if (Variant.S(a[k]) != Variant.S(b.Get(k, ""))) {
                    out_.Add(Variant.S(k));
                }
            }
            return out_;
        }
        /// <summary>
        /// Writes each double as 8 bytes in the machine's byte order, hashes the buffer with
        /// SHA-256 and keeps the first 16 hex characters, which is 8 bytes of the digest. An empty
        /// list still yields a fixed digest.
        /// </summary>
        private static string A(List<double> a) {
            var bytes = new byte[a.Count * 8];
            for (int i = 0; i < a.Count; i++) {
                System.BitConverter.TryWriteBytes(bytes.AsSpan(i * 8), a[i]);
            }
            return Convert.ToHexStringLower(SHA256.HashData(bytes)).Substring(0, 16);
        }
    }
}
