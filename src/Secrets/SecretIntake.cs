/*
 * Moves secrets typed into configuration fields into the store and blanks those fields. It also
 * deletes stored entries named in the comma-separated clear list. It returns whether anything
 * changed, plus the sorted stored names joined by commas.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelvoLia.Secrets
{
    public static class SecretIntake
    {
        public static (bool Changed, string SetMask) Absorb<TConfig>(TConfig config, SecretStore store,
            IEnumerable<SecretField<TConfig>> fields, string? clear)
        {
            var changed = false;
            // For example, " a, b ,," yields "a" and "b".
            var toClear = (clear ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            foreach (var field in fields)
            {
                var incoming = field.Read(config)?.Trim();
                // A new value takes precedence over a clear request for the same name.
                if (!string.IsNullOrEmpty(incoming))
                {
                    store.Set(field.Name, incoming);
                    field.Write(config, string.Empty);
                    changed = true;
                }
                else if (toClear.Contains(field.Name, StringComparer.Ordinal))
                {
                    store.Set(field.Name, null);
                    changed = true;
                }

                if (field.Read(config) == null)
                    field.Write(config, string.Empty);
            }

            return (changed, string.Join(",", store.Names()));
        }
    }
}
