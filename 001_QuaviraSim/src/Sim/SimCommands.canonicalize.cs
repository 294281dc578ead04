/*
 * Turns an untyped command payload into a new dictionary that holds only the fields its command
 * kind allows, or into an error dictionary. canonicalize first checks the outer shape and the
 * kind. A per-kind branch then reads each field from the input and passes it through a helper such
 * as _ids, _id, _coord, _int or _enum, storing the result under the same key in the output.
 * Required fields are written every time, optional ones only when the input has the key, and some
 * fields are read only when another field holds a certain value. One pass at the end rejects the
 * whole payload through _err if any stored value is null, so the branches store helper results
 * without checking them.
 */
using System;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;

/// <summary>
/// Validate-and-canonicalize for the command-queue payload dictionaries,
/// including the GdArray id lists and GdDict goods values nested inside
/// them. Required fields that are missing or invalid end up null and make
/// the whole command fail; optional fields are only copied when present.
/// </summary>
public partial class SimCommands
{
    /// <summary>
    /// Every path returns either d2 or a dictionary built by _err, so callers get a non-null
    /// dictionary despite the nullable return type. maxUnits is passed to each _ids call and to
    /// _put_units, except in one branch that caps its list at 1.
    /// </summary>
    public static GdDict? canonicalize(object? raw, long maxUnits)
    {
        // A null raw value fails this pattern too, so null and non-dictionary payloads get the
        // same rejection.
        if (raw is not GdDict d) { return _err(ait.akl.Mt()); }
        // The size cap is checked before any key is read, so a payload with 11 entries is rejected
        // even if every entry would otherwise pass.
        if (d.Count > 10) { return _err(ait.akl.MU()); }
        var kindRaw = d.Get(ait.akl.Ia(), null);
        string? kind = kindRaw as string;
        // A kind stored as a non-string, for example a number, becomes null through the as cast
        // and is rejected here together with kinds missing from TYPES.
        if (kind == null || !TYPES.Contains(kind)) { return _err(ait.akl.Mu()); }
        // The output starts with only the kind. Any input key that the matching branch does not
        // copy is left out, which is how unknown keys are dropped.
        var d2 = new GdDict { { ait.akl.Ia(), kind } };
        // The keys come from method calls rather than constants, so each case uses a when guard.
        // The guards are tested in order and only the first match runs. A kind that is in TYPES
        // but matches no case produces an output with just the kind, plus the optional flag added
        // after the switch.
        switch (kind)
        {
            case var _ when kind == ait.akl.MV():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.bx()] = _coord(d.Get(ait.akl.bx(), null));
                d2[ait.akl.gn()] = _coord(d.Get(ait.akl.gn(), null));
                // When the key is absent, the default from ait.akl.mR() still goes through _enum
                // against FORMATIONS.
                d2[ait.akl.Mg()] = _enum(d.Get(ait.akl.Mg(), ait.akl.mR()), FORMATIONS);
                // The default is false, so a missing flag reaches _bool as false rather than null.
                // The ! only silences the nullable warning.
                d2[ait.akl.mr()] = _bool(d.Get(ait.akl.mr(), false)!);
                // If either key is present, both are written. A missing partner reaches its helper
                // as null, and any null result fails the final check.
                if (d.Has(ait.akl.dc()) || d.Has(ait.akl.cx()))
                {
                    d2[ait.akl.dc()] = _angle(d.Get(ait.akl.dc(), null));
                    d2[ait.akl.cx()] = _width(d.Get(ait.akl.cx(), null));
                }
                if (d.Has(ait.akl.mS())) { d2[ait.akl.mS()] = _bool(d.Get(ait.akl.mS(), null)); }
                break;
            case var _ when kind == ait.akl.Mv():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.bx()] = _coord(d.Get(ait.akl.bx(), null));
                d2[ait.akl.gn()] = _coord(d.Get(ait.akl.gn(), null));
                d2[ait.akl.Mg()] = _enum(d.Get(ait.akl.Mg(), ait.akl.mR()), FORMATIONS);
                if (d.Has(ait.akl.ms())) { d2[ait.akl.ms()] = _bool(d.Get(ait.akl.ms(), null)); }
                break;
            case var _ when kind == ait.akl.ax():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.mT()] = _id(d.Get(ait.akl.mT(), null));
                break;
            case var _ when kind == ait.akl.MW():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                // These two keys are alternatives: when mt is present, eN is never read, even if
                // the payload also has it.
                if (d.Has(ait.akl.mt())) { d2[ait.akl.mt()] = _id(d.Get(ait.akl.mt(), null)); }
                else { d2[ait.akl.eN()] = _id(d.Get(ait.akl.eN(), null)); }
                break;
            case var _ when kind == ait.akl.Mw():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                break;
            case var _ when kind == ait.akl.MX():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.mU()] = _enum(d.Get(ait.akl.mU(), null), STANCES);
                break;
            case var _ when kind == ait.akl.Mx():
                d2[ait.akl.db()] = _key(d.Get(ait.akl.db(), null));
                // Both of these values are passed to _int with bounds 0 and 4095. The optional
                // field below uses bounds 0 and 3.
                d2[ait.akl.mu()] = _int(d.Get(ait.akl.mu(), null), 0L, 4095L);
                d2[ait.akl.mV()] = _int(d.Get(ait.akl.mV(), null), 0L, 4095L);
                if (d.Has(ait.akl.mv())) { d2[ait.akl.mv()] = _int(d.Get(ait.akl.mv(), null), 0L, 3L); }
                // _put_units receives both dictionaries and stores its own entries in d2, so
                // anything it writes goes through the same null check at the end.
                _put_units(d2, d, maxUnits);
                break;
            case var _ when kind == ait.akl.BK():
                d2[ait.akl.db()] = _key(d.Get(ait.akl.db(), null));
                // All four keys get the same 0 to 4095 bounds, and each is required because its
                // default is null.
                foreach (var k in new[] { ait.akl.mW(), ait.akl.mw(), ait.akl.mX(), ait.akl.mx() })
                    d2[k] = _int(d.Get(k, null), 0L, 4095L);
                if (d.Has(ait.akl.mY())) { d2[ait.akl.mY()] = _int(d.Get(ait.akl.mY(), null), 0L, 1L); }
                _put_units(d2, d, maxUnits);
                break;
            case var _ when kind == ait.akl.MY():
                d2[ait.akl.db()] = _id(d.Get(ait.akl.db(), null));
                if (d.Has(ait.akl.my())) { d2[ait.akl.my()] = _ids(d.Get(ait.akl.my(), null), maxUnits); }
                break;
            case var _ when kind == ait.akl.My():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.db()] = _id(d.Get(ait.akl.db(), null));
                d2[ait.akl.jX()] = _bool(d.Get(ait.akl.jX(), false)!);
                break;
            case var _ when kind == ait.akl.MZ():
                d2[ait.akl.BR()] = _id(d.Get(ait.akl.BR(), null));
                d2[ait.akl.en()] = _key(d.Get(ait.akl.en(), null));
                // An absent count defaults to 1, which already lies inside the bounds 1 to 5.
                d2[ait.akl.af()] = _int(d.Get(ait.akl.af(), 1L), 1L, 5L);
                break;
            case var _ when kind == ait.akl.Mz():
                d2[ait.akl.BR()] = _id(d.Get(ait.akl.BR(), null));
                if (d.Has(ait.akl.fX())) { d2[ait.akl.fX()] = _int(d.Get(ait.akl.fX(), null), 0L, 255L); }
                if (d.Has(ait.akl.ba())) { d2[ait.akl.ba()] = _bool(d.Get(ait.akl.ba(), null)); }
                if (d.Has(ait.akl.hx())) { d2[ait.akl.hx()] = _bool(d.Get(ait.akl.hx(), null)); }
                break;
            case var _ when kind == ait.akl.mA():
                d2[ait.akl.db()] = _id(d.Get(ait.akl.db(), null));
                break;
            case var _ when kind == ait.akl.ma():
                d2[ait.akl.BR()] = _id(d.Get(ait.akl.BR(), null));
                d2[ait.akl.bx()] = _coord(d.Get(ait.akl.bx(), null));
                d2[ait.akl.gn()] = _coord(d.Get(ait.akl.gn(), null));
                break;
            case var _ when kind == ait.akl.mB():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.db()] = _id(d.Get(ait.akl.db(), null));
                break;
            case var _ when kind == ait.akl.Fl():
                d2[ait.akl.mZ()] = _key(d.Get(ait.akl.mZ(), null));
                d2[ait.akl.mz()] = _key(d.Get(ait.akl.mz(), null));
                break;
            case var _ when kind == ait.akl.km():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.db()] = _id(d.Get(ait.akl.db(), null));
                break;
            case var _ when kind == ait.akl.mb():
                if (d.Has(ait.akl.db())) { d2[ait.akl.db()] = _id(d.Get(ait.akl.db(), null)); }
                else { d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits); }
                break;
            case var _ when kind == ait.akl.mC():
                d2[ait.akl.BR()] = _id(d.Get(ait.akl.BR(), null));
                d2[ait.akl.jI()] = _key(d.Get(ait.akl.jI(), null));
                break;
            case var _ when kind == ait.akl.mc():
                d2[ait.akl.db()] = _id(d.Get(ait.akl.db(), null));
                if (d.Has(ait.akl.my())) { d2[ait.akl.my()] = _ids(d.Get(ait.akl.my(), null), maxUnits); }
                _put_units(d2, d, maxUnits);
                break;
            // Two kinds share this body, so a change here affects both.
            case var _ when kind == ait.akl.mD():
            case var _ when kind == ait.akl.md():
                d2[ait.akl.db()] = _id(d.Get(ait.akl.db(), null));
                _put_units(d2, d, maxUnits);
                break;
            case var _ when kind == ait.akl.ER():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.mU()] = _enum(d.Get(ait.akl.mU(), null), DEPLOY_MODES);
                break;
            case var _ when kind == ait.akl.Eq():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.mU()] = _enum(d.Get(ait.akl.mU(), null), CART_MODES);
                string? cartMode = d2[ait.akl.mU()] as string;
                // The extra id is read only for the cart mode equal to ait.akl.CY(). It defaults
                // to 0 and is bounded by 0 and MAX_ID. If _enum stored null, cartMode is null, no
                // id is read, and the null mode fails the final check.
                if (cartMode == ait.akl.CY()) { d2[ait.akl.db()] = _int(d.Get(ait.akl.db(), 0L), 0L, MAX_ID); }
                break;
            case var _ when kind == ait.akl.BA():
                // A payload that has NA but no kj gets an empty id list instead of being run
                // through _ids. For example, a payload holding only NA=3 (besides the kind and Na)
                // yields an empty list and NA bounded to 1..8. If kj is present, it is always
                // validated.
                d2[ait.akl.kj()] = d.Has(ait.akl.NA()) && !d.Has(ait.akl.kj()) ? new GdArray() : _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.Na()] = _id(d.Get(ait.akl.Na(), null));
                if (d.Has(ait.akl.NA())) { d2[ait.akl.NA()] = _int(d.Get(ait.akl.NA(), 0L), 1L, 8L); }
                break;
            case var _ when kind == ait.akl.hE():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.mU()] = _enum(d.Get(ait.akl.mU(), null), BEACON_MODES);
                break;
            case var _ when kind == ait.akl.Kw():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.ib()] = _bool(d.Get(ait.akl.ib(), true)!);
                break;
            case var _ when kind == ait.akl.mE():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.ib()] = _bool(d.Get(ait.akl.ib(), true)!);
                break;
            case var _ when kind == ait.akl.me():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.ib()] = _bool(d.Get(ait.akl.ib(), true)!);
                break;
            case var _ when kind == ait.akl.Ic():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                // Unlike the branches above, there is no default here, so an absent value reaches
                // _bool as null.
                d2[ait.akl.ib()] = _bool(d.Get(ait.akl.ib(), null));
                break;
            case var _ when kind == ait.akl.mF():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                break;
            case var _ when kind == ait.akl.mf():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.NB()] = _id(d.Get(ait.akl.NB(), null));
                break;
            case var _ when kind == ait.akl.mG():
                d2[ait.akl.NB()] = _id(d.Get(ait.akl.NB(), null));
                break;
            case var _ when kind == ait.akl.mg():
                d2[ait.akl.BR()] = _id(d.Get(ait.akl.BR(), null));
                // An absent value defaults to -1, the lower bound itself, so leaving it out still
                // passes.
                d2[ait.akl.Nb()] = _int(d.Get(ait.akl.Nb(), -1L), -1L, 1023L);
                break;
            case var _ when kind == ait.akl.mH():
                d2[ait.akl.Fd()] = _key(d.Get(ait.akl.Fd(), null));
                d2[ait.akl.Na()] = _int(d.Get(ait.akl.Na(), null), 0L, 15L);
                break;
            case var _ when kind == ait.akl.mh():
                d2[ait.akl.NB()] = _id(d.Get(ait.akl.NB(), null));
                d2[ait.akl.NC()] = _bool(d.Get(ait.akl.NC(), null)!);
                break;
            // This kind carries no fields besides the kind and the optional flag added after the
            // switch.
            case var _ when kind == ait.akl.mI():
                break;
            case var _ when kind == ait.akl.mi():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.bx()] = _coord(d.Get(ait.akl.bx(), null));
                d2[ait.akl.gn()] = _coord(d.Get(ait.akl.gn(), null));
                d2[ait.akl.dc()] = _angle(d.Get(ait.akl.dc(), null));
                break;
            case var _ when kind == ait.akl.HP():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.bx()] = _coord(d.Get(ait.akl.bx(), null));
                d2[ait.akl.gn()] = _coord(d.Get(ait.akl.gn(), null));
                d2[ait.akl.dc()] = _angle(d.Get(ait.akl.dc(), null));
                break;
            case var _ when kind == ait.akl.ia():
                // Here the id list is capped at 1 instead of maxUnits.
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), 1L);
                d2[ait.akl.ib()] = _bool(d.Get(ait.akl.ib(), true)!);
                // The remaining fields are read only when the stored value is the bool true. When
                // it is false, the output keeps just kj and ib.
                if (d2[ait.akl.ib()] is bool b && b)
                {
                    d2[ait.akl.eq()] = _angle(d.Get(ait.akl.eq(), null));
                    d2[ait.akl.bR()] = _int(d.Get(ait.akl.bR(), 0L), -1L, 1L);
                    d2[ait.akl.mU()] = _int(d.Get(ait.akl.mU(), 0L), -1L, 1L);
                    if (d.Has(ait.akl.Nc())) { d2[ait.akl.Nc()] = _int(d.Get(ait.akl.Nc(), 0L), 0L, 3L); }
                    if (d.Has(ait.akl.@if())) { d2[ait.akl.@if()] = _int(d.Get(ait.akl.@if(), 0L), 0L, 1L); }
                    if (d.Has(ait.akl.ig())) { d2[ait.akl.ig()] = _int(d.Get(ait.akl.ig(), 0L), -1L, 1L); }
                    // The raw value is first converted with Godot.G.I, and any negative result is
                    // stored as -1 without calling _id. For example, -5 becomes -1, while 7 goes
                    // through _id. The Has check makes the 0 default unreachable.
                    if (d.Has(ait.akl.ND())) { d2[ait.akl.ND()] = Godot.G.I(d.Get(ait.akl.ND(), 0L)) < 0L ? (object)(-1L) : _id(d.Get(ait.akl.ND(), null)); }
                    if (d.Has(ait.akl.Nd())) { d2[ait.akl.Nd()] = _int(d.Get(ait.akl.Nd(), 0L), 0L, 1L); }
                    if (d.Has(ait.akl.NE())) { d2[ait.akl.NE()] = _angle(d.Get(ait.akl.NE(), null)); }
                    if (d.Has(ait.akl.Ne())) { d2[ait.akl.Ne()] = _angle(d.Get(ait.akl.Ne(), null)); }
                    if (d.Has(ait.akl.dB()))
                    {
                        // The action chosen here decides which further fields are read.
                        // Coordinates are required for three actions, a count from 1 to 3 only for
                        // NF, and an optional NB for three others.
                        d2[ait.akl.dB()] = _enum(d.Get(ait.akl.dB(), null), STEER_ACTIONS);
                        var act = d2[ait.akl.dB()] as string;
                        if (act == ait.akl.It() || act == ait.akl.NF() || act == ait.akl.Nf())
                        {
                            d2[ait.akl.bx()] = _coord(d.Get(ait.akl.bx(), null));
                            d2[ait.akl.gn()] = _coord(d.Get(ait.akl.gn(), null));
                        }
                        if (act == ait.akl.NF()) { d2[ait.akl.fX()] = _int(d.Get(ait.akl.fX(), null), 1L, 3L); }
                        if (act == ait.akl.NG() || act == ait.akl.Nf() || act == ait.akl.iH())
                        {
                            if (d.Has(ait.akl.NB())) { d2[ait.akl.NB()] = _id(d.Get(ait.akl.NB(), null)); }
                        }
                    }
                }
                break;
            case var _ when kind == ait.akl.mJ():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.ib()] = _bool(d.Get(ait.akl.ib(), true)!);
                if (d.Has(ait.akl.bx()) || d.Has(ait.akl.gn()))
                {
                    d2[ait.akl.bx()] = _coord(d.Get(ait.akl.bx(), null));
                    d2[ait.akl.gn()] = _coord(d.Get(ait.akl.gn(), null));
                }
                break;
            case var _ when kind == ait.akl.mj():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.db()] = _id(d.Get(ait.akl.db(), null));
                break;
            case var _ when kind == ait.akl.mK():
                if (d.Has(ait.akl.ib())) { d2[ait.akl.ib()] = _bool(d.Get(ait.akl.ib(), null)); }
                break;
            case var _ when kind == ait.akl.FM():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                if (d.Has(ait.akl.db())) { d2[ait.akl.db()] = _id(d.Get(ait.akl.db(), null)); }
                break;
            case var _ when kind == ait.akl.mk():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.ib()] = _bool(d.Get(ait.akl.ib(), true)!);
                if (d.Has(ait.akl.bx()) || d.Has(ait.akl.gn()))
                {
                    d2[ait.akl.bx()] = _coord(d.Get(ait.akl.bx(), null));
                    d2[ait.akl.gn()] = _coord(d.Get(ait.akl.gn(), null));
                }
                if (d.Has(ait.akl.dc())) { d2[ait.akl.dc()] = _angle(d.Get(ait.akl.dc(), null)); }
                if (d.Has(ait.akl.mu()) || d.Has(ait.akl.mV()))
                {
                    d2[ait.akl.mu()] = _coord(d.Get(ait.akl.mu(), null));
                    d2[ait.akl.mV()] = _coord(d.Get(ait.akl.mV(), null));
                }
                if (d.Has(ait.akl.Ng())) { d2[ait.akl.Ng()] = _bool(d.Get(ait.akl.Ng(), null)); }
                break;
            case var _ when kind == ait.akl.mL():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                d2[ait.akl.db()] = _id(d.Get(ait.akl.db(), null));
                break;
            case var _ when kind == ait.akl.ml():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                foreach (var k in new[] { ait.akl.mW(), ait.akl.mw(), ait.akl.mX(), ait.akl.mx() })
                    d2[k] = _int(d.Get(k, null), 0L, 4095L);
                break;
            case var _ when kind == ait.akl.mM():
            case var _ when kind == ait.akl.mm():
                d2[ait.akl.db()] = _id(d.Get(ait.akl.db(), null));
                break;
            case var _ when kind == ait.akl.mN():
                d2[ait.akl.CY()] = _int(d.Get(ait.akl.CY(), null), 0L, 11L);
                // When jv is absent, an older form is accepted: if Et holds a string, a one-entry
                // dictionary mapping that string to the af value is built. Otherwise null reaches
                // _goods.
                if (d.Has(ait.akl.jv())) { d2[ait.akl.jv()] = _goods(d.Get(ait.akl.jv(), null)); }
                else
                {
                    GdDict? legacy = null;
                    if (d.Get(ait.akl.Et(), null) is string)
                    {
                        // For example, Et = s and af = 4 become a dictionary with the single entry
                        // s -> 4. The af value is not checked here, only inside _goods.
                        legacy = new GdDict { { d.Get(ait.akl.Et(), null), d.Get(ait.akl.af(), null) } };
                    }
                    d2[ait.akl.jv()] = _goods(legacy);
                }
                break;
            case var _ when kind == ait.akl.mn():
                d2[ait.akl.mU()] = _enum(d.Get(ait.akl.mU(), null), DIPLO_ACTIONS);
                d2[ait.akl.CY()] = _int(d.Get(ait.akl.CY(), null), 0L, 11L);
                {
                    string? act = d2[ait.akl.mU()] as string;
                    // The extra kind field is required only for the action NH. Other actions leave
                    // it out.
                    if (act == ait.akl.NH()) { d2[ait.akl.Fd()] = _enum(d.Get(ait.akl.Fd(), null), DIPLO_KINDS); }
                }
                break;
            case var _ when kind == ait.akl.Er():
            case var _ when kind == ait.akl.mO():
                // Two kinds share this optional field, bounded 1 to 2.
                if (d.Has(ait.akl.dB())) { d2[ait.akl.dB()] = _int(d.Get(ait.akl.dB(), null), 1L, 2L); }
                break;
            case var _ when kind == ait.akl.Cf():
                d2[ait.akl.mU()] = _enum(d.Get(ait.akl.mU(), null), DEEP_ACTIONS);
                if (d.Has(ait.akl.kj())) { d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits); }
                break;
            case var _ when kind == ait.akl.mo():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                if (d.Has(ait.akl.mU())) { d2[ait.akl.mU()] = _int(d.Get(ait.akl.mU(), null), 0L, 11L); }
                break;
            case var _ when kind == ait.akl.mP():
            case var _ when kind == ait.akl.mp():
                d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits);
                break;
            case var _ when kind == ait.akl.mQ():
                // This branch checks against the FAVORS set owned by SimRenown rather than a set
                // in this class.
                d2[ait.akl.Fd()] = _enum(d.Get(ait.akl.Fd(), null), SimRenown.FAVORS);
                if (d.Has(ait.akl.bx()) || d.Has(ait.akl.gn()))
                {
                    d2[ait.akl.bx()] = _coord(d.Get(ait.akl.bx(), null));
                    d2[ait.akl.gn()] = _coord(d.Get(ait.akl.gn(), null));
                }
                break;
            case var _ when kind == ait.akl.mq():
                d2[ait.akl.mU()] = _enum(d.Get(ait.akl.mU(), null), COMPANY_ACTIONS);
                d2[ait.akl.Fd()] = _int(d.Get(ait.akl.Fd(), null), 0L, 15L);
                break;
            case var _ when kind == ait.akl.BU():
                d2[ait.akl.dB()] = _key(d.Get(ait.akl.dB(), null));
                if (d.Has(ait.akl.kj())) { d2[ait.akl.kj()] = _ids(d.Get(ait.akl.kj(), null), maxUnits); }
                if (d.Has(ait.akl.NB())) { d2[ait.akl.NB()] = _id(d.Get(ait.akl.NB(), null)); }
                if (d.Has(ait.akl.bx()) || d.Has(ait.akl.gn()))
                {
                    d2[ait.akl.bx()] = _coord(d.Get(ait.akl.bx(), null));
                    d2[ait.akl.gn()] = _coord(d.Get(ait.akl.gn(), null));
                }
                break;
            case var _ when kind == ait.akl.FP():
                d2[ait.akl.Fd()] = _enum(d.Get(ait.akl.Fd(), null), OATH_CHOICES);
                break;
        }
        // This runs after the branch, so for kinds in QUEUE_FLAG_TYPES a jX present in the input
        // replaces any value the branch already stored under that key.
        if (QUEUE_FLAG_TYPES.Contains(kind) && d.Has(ait.akl.jX())) { d2[ait.akl.jX()] = _bool(d.Get(ait.akl.jX(), null)); }
        foreach (var kv in d2)
        {
            // The first null met while iterating ends the check. Only that key's name, appended to
            // the ait.akl.Nh() prefix, is reported.
            if (kv.Value == null) { return _err(ait.akl.Nh() + Variant.S(kv.Key)); }
        }
        // The result holds the kind, the fields its branch wrote and the optional flag, never a
        // raw input entry that was not copied.
        return d2;
    }

    // A rejected payload carries its reason under "_err"; hosts drop such a command unqueued.
    static GdDict _err(string reason) => new GdDict { { "_err", reason } };
}
