/*
 * Keeps named secrets encrypted with AES-GCM in a JSON file next to a random key file, with all
 * access serialized by one lock. The working key is derived by HKDF from the key file plus the
 * product and the server id. A changed server id or key file therefore leaves old entries
 * unreadable, and Get then raises Warning and returns empty. Entries load lazily once and stay
 * cached, and every Set rewrites the whole file through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelvoLia.Secrets
{
    public sealed class SecretStore
    {
        public const string FileName = "secrets.enc.json";
        public const string KeyFileName = "secrets.key";

        private const string Prefix = "v1:";

        private readonly string _folder;
        private readonly string _serverId;
        private readonly string _product;

        private Dictionary<string, string>? _items;
        private byte[]? _key;

        private readonly object _lock = new object();

        public SecretStore(string folder, string serverId, string product)
        {
            _folder = folder;
            _serverId = serverId ?? string.Empty;
            _product = product;
        }

        public event Action<string>? Warning;

        private string FilePath => Path.Combine(_folder, FileName);
        private string KeyPath => Path.Combine(_folder, KeyFileName);

        public string Get(string name)
        {
            lock (_lock)
            {
                if (!Load().TryGetValue(name, out var stored))
                    return string.Empty;
                try
                {
                    // The blob layout is a 12-byte nonce, a 16-byte tag, then the ciphertext: a
                    // 5-byte secret gives a 33-byte blob and a 5-byte ct.
                    var blob = Convert.FromBase64String(stored.Substring(Prefix.Length));
                    // A blob under 28 bytes makes this length negative, which throws
                    // OverflowException and lands in the catch below.
                    var ct = new byte[blob.Length - 12 - 16];
                    using var aes = new AesGcm(Key(), 16);
                    // The name is bound in as associated data, so a value copied under another
                    // name fails to decrypt.
                    aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), ct, Aad(name));
                    return Encoding.UTF8.GetString(ct);
                }
                catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException or OverflowException)
                {
                    Warning?.Invoke("secretul " + name + " nu se poate decripta (cheia sau id-ul serverului s-a schimbat); reintrodu-l in pagina plugin-ului");
                    return string.Empty;
                }
            }
        }

        public bool Has(string name)
        {
            lock (_lock)
                return Load().ContainsKey(name);
        }

        public IReadOnlyList<string> Names()
        {
            lock (_lock)
                return Load().Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        }

        public void Set(string name, string? value)
        {
            lock (_lock)
            {
                var items = Load();
                // Null or empty deletes the entry, and the file is rewritten only if the entry
                // existed.
                if (string.IsNullOrEmpty(value))
                {
                    if (items.Remove(name))
                        Save(items);
                    return;
                }

                var plain = Encoding.UTF8.GetBytes(value);
                var nonce = RandomNumberGenerator.GetBytes(12);
                var ct = new byte[plain.Length];
                var tag = new byte[16];
                using (var aes = new AesGcm(Key(), 16))
                    aes.Encrypt(nonce, plain, ct, tag, Aad(name));

                items[name] = Prefix + Convert.ToBase64String(nonce.Concat(tag).Concat(ct).ToArray());
                Save(items);
            }
        }

        private byte[] Aad(string name) => Encoding.UTF8.GetBytes(_product + "|" + name);

        private Dictionary<string, string> Load()
        {
            if (_items != null)
                return _items;
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (File.Exists(FilePath))
                {
                    var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
                    // Entries with null values or without the version prefix are dropped silently.
                    if (parsed != null)
                        foreach (var kv in parsed.Where(kv => kv.Value != null && kv.Value.StartsWith(Prefix, StringComparison.Ordinal)))
                            map[kv.Key] = kv.Value;
                }
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
            {
                // On a read failure the empty map is still cached, so later calls do not retry,
                // and the next Save writes only the entries then in the map.
                Warning?.Invoke("fisierul secrets.enc.json nu se poate citi: " + e.Message);
            }
            return _items = map;
        }

        private void Save(Dictionary<string, string> items)
        {
            Directory.CreateDirectory(_folder);
            var tmp = FilePath + ".tmp";
            // Writing to a temporary file, restricting it, then moving it over the target keeps a
            // half-written file from ever sitting at the final path.
            File.WriteAllText(tmp, JsonSerializer.Serialize(items));
            Restrict(tmp);
            File.Move(tmp, FilePath, overwrite: true);
            _items = items;
        }

        private byte[] Key()
        {
            if (_key != null)
                return _key;
            byte[] ikm;
            if (File.Exists(KeyPath))
            {
                ikm = Convert.FromBase64String(File.ReadAllText(KeyPath).Trim());
            }
            else
            {
                Directory.CreateDirectory(_folder);
                // Without a key file, a 32-byte random key is created once and persisted the same
                // way as the data file.
                ikm = RandomNumberGenerator.GetBytes(32);
                var tmp = KeyPath + ".tmp";
                File.WriteAllText(tmp, Convert.ToBase64String(ikm));
                Restrict(tmp);
                File.Move(tmp, KeyPath, overwrite: true);
            }
            // HKDF-SHA256 yields a 32-byte AES-256 key, with the salt "product:serverId" and a
            // fixed info label.
            return _key = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, Encoding.UTF8.GetBytes(_product + ":" + _serverId), Encoding.UTF8.GetBytes("plugin-secrets"));
        }

        private static void Restrict(string path)
        {
            // On non-Windows systems the file becomes owner read and write only; on Windows its
            // mode is left as is.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }
}
