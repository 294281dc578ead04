/*
 * Turns message keys into English texts from a fixed table. When a key is missing, the key itself
 * is shown. Arguments are filled in with invariant-culture composite formatting. i18n.t is the
 * no-argument path, used for example by GodotHash.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Quavira.Sim.Godot;

/// Message texts of the runtime's own errors, by key; an unknown key is shown as itself.
public static class LocalizationRuntime
{
    /// <summary>
    /// Texts containing {0} expect one argument through Format.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["dyn.4"] = "Not a variant type: ",
        ["dyn.5"] = "Cannot convert to int: ",
        ["dyn.6"] = "Cannot convert to float: ",
        ["dyn.7"] = "Not a Dictionary: ",
        ["dyn.8"] = "Not an Array: ",
        ["dyn.9"] = "<null>",
        ["common.corrupt_data"] = "Corrupt data: read past the end of the buffer.",
        ["variantcodec.error.encode_max_depth_exceeded"] = "Value nested too deeply to encode.",
        ["variantcodec.error.decode_max_depth_exceeded"] = "Value nested too deeply to decode.",
        ["variantcodec.error.unsupported_type"] = "Cannot encode a value of type {0}.",
        ["variantcodec.error.unsupported_type_with_id"] = "Cannot decode type id {0}.",
        ["variantcodec.error.decoded_array_exceeds_limit"] = "Decoded collection is larger than its data.",
        ["variantcodec.error.invalid_typed_collection_flag"] = "Invalid typed collection flag.",
    };

    public static string Get(string key, params object[] args) => Format(key, args);

    public static string Format(string key, params object[] args)
    {
        string text = Texts.TryGetValue(key, out var t) ? t : key;
        // With no arguments the text is returned unformatted, so a placeholder such as {0}
        // survives as written.
        return args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
    }
}

/// Short front-end for message texts.
public static class i18n
{
    /// <summary>
    /// Passes no arguments, so a text with a placeholder comes back with {0} intact.
    /// </summary>
    public static string t(string key) => LocalizationRuntime.Get(key);
}
