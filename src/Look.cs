/*
 * Resolves the Fuling's look and a few shared rules, preferring values a server has sent over the
 * local configuration. Look exposes each setting as a property that reads Server when it is set
 * and falls back to the matching Plugin configuration entry otherwise, so callers never check
 * which source is in use. SharedLook carries the same settings across the wire: FromConfig
 * snapshots the local configuration, WriteTo serialises it and ReadFrom rebuilds it, with Pack
 * writing floats as invariant-culture text in between. Rules gates behaviour on the server's sync
 * state.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FulingHeckler
{
    // ---------------------------------------------------------------------
    // The look the server sends, or the player's own configured one when there's none.
    // ---------------------------------------------------------------------
    internal static class Look
    {
        /// The look received from the server, if any.
        internal static SharedLook Server;
        /// <summary>
        /// True once a server look has been assigned; every property below switches source at that
        /// moment because each tests Server the same way.
        /// </summary>
        internal static bool FromServer => Server != null;


        /// <summary>
        /// For string settings, a null field on the server look also falls back to the local value;
        /// numeric and boolean settings always come from the server look when one exists.
        /// </summary>
        internal static string Name => Server?.Name ?? Plugin.FulingName.Value;
        internal static float SayNameChance => Server?.SayNameChance ?? Plugin.SayNameChance.Value;


        internal static string Type => Server?.Type ?? Plugin.FulingType.Value;

        internal static float HelmetChance => Server?.HelmetChance ?? Plugin.HelmetChance.Value;
        internal static string Helmets => Server?.Helmets ?? Plugin.Helmets.Value;

        internal static string OutfitItems => Server?.OutfitItems ?? Plugin.OutfitItems.Value;
        internal static float OutfitPieceChance => Server?.OutfitPieceChance ?? Plugin.OutfitPieceChance.Value;

        internal static float TorchAtNightChance => Server?.TorchAtNightChance ?? Plugin.TorchAtNightChance.Value;
        internal static string TorchItem => Server?.TorchItem ?? Plugin.TorchItem.Value;

        internal static float HeldItemSize => Server?.HeldItemSize ?? Plugin.HeldItemSize.Value;

        internal static bool Recolor => Server?.Recolor ?? Plugin.Recolor.Value;
        internal static float Hue => Server?.Hue ?? Plugin.SkinHue.Value;
        internal static float Saturation => Server?.Saturation ?? Plugin.SkinSaturation.Value;
        internal static float Brightness => Server?.Brightness ?? Plugin.SkinBrightness.Value;
        /// <summary>
        /// Without a server look the saved local fits are used as they are; with one, the built-in
        /// fit text is the base and the server's entries are laid over it.
        /// </summary>
        internal static FitBook Fits()
        {
            if (Server == null) return Plugin.SavedFits();
            // The entries the server sent win over the built-in defaults below.
            var wire = FitBook.Parse(Plugin.BuiltInFitsText);
            // Overlay by key: with built-in keys A and B and server keys B and C, the result has A
            // from the built-ins and B and C from the server.
            foreach (var entry in FitBook.Parse(Server.Fits).Fits) wire.Fits[entry.Key] = entry.Value;
            return wire;
        }
    }

    // ---------------------------------------------------------------------
    // Server rules: things the server should run the same way for everyone, so they're asked of it before
    // any client acts on them. Single-player (not connected to anything) counts as the server.
    // ---------------------------------------------------------------------
    internal static class Rules
    {
        /// <summary>
        /// True only while a sync object exists and its server-mod state is still Checking; with no
        /// sync object there is nothing to wait for, so it is false.
        /// </summary>
        internal static bool Waiting => Plugin.Synced != null && Plugin.Synced.Server == HeaveHo.Shared.ServerSettings.ServerMod.Checking;
        /// <summary>
        /// While the check is pending the gifter counts as off, whatever the local setting says.
        /// </summary>
        internal static bool GifterEnabled => !Waiting && Plugin.GifterEnabled.Value;

        /// Gift tests are allowed offline, on the server, or with cheats enabled.
        internal static bool CanTestGifts => ZNet.instance == null || ZNet.instance.IsServer() || Console.instance != null && Console.instance.IsCheatsEnabled();
    }

    // ---------------------------------------------------------------------
    // Floats and vectors written to a package as invariant-culture text.
    // ---------------------------------------------------------------------
    internal static class Pack
    {
        /// <summary>
        /// Floats go out as round-trip ("R") invariant-culture strings, so the value reads back
        /// exactly and a comma decimal separator in the player's locale can't creep into the text.
        /// </summary>
        public static void F(ZPackage p, float v) { p.Write(v.ToString("R", CultureInfo.InvariantCulture)); }
        /// <summary>
        /// A string that doesn't parse reads back as 0, since TryParse leaves v at 0 on failure.
        /// </summary>
        public static float F(ZPackage p) { float v; float.TryParse(p.ReadString(), NumberStyles.Float, CultureInfo.InvariantCulture, out v); return v; }
        /// <summary>
        /// Three comma-separated components rounded to at most three decimals; (1.23456, 0, -2.5)
        /// becomes "1.235,0,-2.5". Commas can separate them because invariant culture uses '.' for
        /// decimals.
        /// </summary>
        public static void V(ZPackage p, Vector3 v) { p.Write(string.Format(CultureInfo.InvariantCulture, "{0:0.###},{1:0.###},{2:0.###}", v.x, v.y, v.z)); }
        /// <summary>
        /// Anything but exactly three parts reads as Vector3.zero, and each part that fails to
        /// parse becomes 0.
        /// </summary>
        public static Vector3 V(ZPackage p) { var a = p.ReadString().Split(','); float x = 0, y = 0, z = 0; if (a.Length == 3) { var c = CultureInfo.InvariantCulture; float.TryParse(a[0], NumberStyles.Float, c, out x); float.TryParse(a[1], NumberStyles.Float, c, out y); float.TryParse(a[2], NumberStyles.Float, c, out z); } return new Vector3(x, y, z); }
    }

    /// The configured look as a package, read at the other end in place of the local configuration.
    internal class SharedLook
    {
        /// <summary>
        /// Fits holds the fit book as the text its ToString produces and FitBook.Parse reads back.
        /// </summary>
        public string Name, Type, Helmets, OutfitItems, TorchItem, Fits;
        public float SayNameChance, HelmetChance, OutfitPieceChance, TorchAtNightChance, HeldItemSize;
        public float Hue, Saturation, Brightness;
        public bool Recolor;

        /// <summary>
        /// Snapshots the local configuration, with the saved fits flattened to text, ready for
        /// WriteTo.
        /// </summary>
        public static SharedLook FromConfig() => new SharedLook
        {
            Name = Plugin.FulingName.Value, Type = Plugin.FulingType.Value,
            Helmets = Plugin.Helmets.Value, OutfitItems = Plugin.OutfitItems.Value,
            TorchItem = Plugin.TorchItem.Value, Fits = Plugin.SavedFits().ToString(),
            SayNameChance = Plugin.SayNameChance.Value, HelmetChance = Plugin.HelmetChance.Value,
            OutfitPieceChance = Plugin.OutfitPieceChance.Value, TorchAtNightChance = Plugin.TorchAtNightChance.Value,
            HeldItemSize = Plugin.HeldItemSize.Value, Recolor = Plugin.Recolor.Value,
            Hue = Plugin.SkinHue.Value, Saturation = Plugin.SkinSaturation.Value, Brightness = Plugin.SkinBrightness.Value,
        };

        /// <summary>
        /// Field order here is the wire format: ReadFrom must read the same fields in the same
        /// order, so a new field has to go in at the same position in both.
        /// </summary>
        public void WriteTo(ZPackage p)
        {
            p.Write(Name); p.Write(Type); p.Write(Helmets); p.Write(OutfitItems); p.Write(TorchItem); p.Write(Fits);
            Pack.F(p, SayNameChance); Pack.F(p, HelmetChance); Pack.F(p, OutfitPieceChance); Pack.F(p, TorchAtNightChance); Pack.F(p, HeldItemSize);
            // Recolor is the one field written as a native bool; every other number goes through
            // Pack.F as text.
            p.Write(Recolor); Pack.F(p, Hue); Pack.F(p, Saturation); Pack.F(p, Brightness);
        }

        /// <summary>
        /// Object-initializer assignments run in the order written, which keeps these reads aligned
        /// with WriteTo.
        /// </summary>
        public static SharedLook ReadFrom(ZPackage p) => new SharedLook
        {
            Name = p.ReadString(), Type = p.ReadString(), Helmets = p.ReadString(), OutfitItems = p.ReadString(), TorchItem = p.ReadString(), Fits = p.ReadString(),
            SayNameChance = Pack.F(p), HelmetChance = Pack.F(p), OutfitPieceChance = Pack.F(p), TorchAtNightChance = Pack.F(p), HeldItemSize = Pack.F(p),
            Recolor = p.ReadBool(), Hue = Pack.F(p), Saturation = Pack.F(p), Brightness = Pack.F(p),
        };
    }
}
