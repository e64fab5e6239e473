using System;
using System.Collections.Generic;
using System.Linq;

namespace FulingHeckler
{
    // The config's fitting book: `<helmet-or-'default'>: up, forward, side, tilt, turn, size` entries joined
    // by `|` (see Fit.cs for the six numbers). Keys match the helmet
    // name case-insensitively; unknown or unparsable entries are skipped rather than thrown at the player; a
    // book with no fit for the helmet being played — and no 'default' — is identity.
    public class FitBook
    {
        public readonly Dictionary<string, Fit> Fits = new Dictionary<string, Fit>(StringComparer.OrdinalIgnoreCase);

        public static FitBook Parse(string s)
        {
            var book = new FitBook();
            // A null config reads as empty; each `|`-separated entry is handled alone, so one bad
            // entry never drops the rest.
            foreach (var raw in (s ?? "").Split('|'))
            {
                int colon = raw.IndexOf(':');
                // A colon at index 0 means an empty key, skipped along with entries that have no
                // colon.
                if (colon <= 0) continue; // not `key: value`
                string key = raw.Substring(0, colon).Trim();
                // A later entry for the same helmet, in any case, overwrites the earlier one, so
                // the last one wins.
                if (key.Length > 0 && Fit.TryParse(raw.Substring(colon + 1), out var fit))
                    book.Fits[key] = fit;
            }
            return book;
        }

        // The fit for the helmet being played, else `default`, else identity.
        public Fit For(string helmet)
        {
            // A null helmet skips the lookup, since a dictionary throws on a null key, and falls
            // to `default`.
            if (helmet != null && Fits.TryGetValue(helmet, out var f)) return f;
            // Identity is the last fallback, so For never returns a missing fit.
            return Fits.TryGetValue("default", out var d) ? d : Fit.Identity;
        }

        // Whether this exact helmet has its own fit (not inherited from `default`).
        public bool HasOwn(string helmet) => helmet != null && Fits.ContainsKey(helmet);

        // The book as a config should hold it — `default` first, the rest alphabetically — so the player sees
        // exactly what was adopted and can hand-edit it.
        public override string ToString() =>
            string.Join(" | ", Fits.Keys.OrderBy(k => k.Equals("default", StringComparison.OrdinalIgnoreCase) ? "" : k, StringComparer.OrdinalIgnoreCase)
                                    .Select(k => $"{k}: {Fits[k]}").ToArray());
    }
}
