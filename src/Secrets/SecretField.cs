/*
 * Pairs a secret's name with its read and write accessors on a configuration object.
 */
using System;

namespace MelvoLia.Secrets
{
    public sealed record SecretField<TConfig>(string Name, Func<TConfig, string> Read, Action<TConfig, string> Write);
}
