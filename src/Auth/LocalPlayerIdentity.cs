/*
 * Keeps a per-install 2048-bit RSA key pair in a JSON file and uses it to sign and verify the
 * local identity handshake. Current loads or creates the key on first use under
 * persistentDataPath, and Reset clears that cache at subsystem registration. Load serializes
 * access through a lock file, and Write swaps in the new file through a temporary copy. The client
 * signs the server's nonce and its name with Prove, and the server checks the proof with Verify.
 * The player id is "local-" followed by the lowercase hex SHA-256 of the base64 modulus and
 * exponent, derived the same way on both sides.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SelroFen.Auth
{
    public sealed class LocalPlayerIdentity
    {
        public const int MaximumNameLength = 16;
        public const int ProtocolVersion = 1;
        /// <summary>
        /// Serialized with JsonUtility. privateKey holds the XML key including its private
        /// parameters, and version must equal ProtocolVersion.
        /// </summary>
        [Serializable] private sealed class Data { public string privateKey; public int version = ProtocolVersion; public string displayName = ""; }
        private readonly Data _data; private readonly string _path;
        public string Id { get; } public string DisplayName => _data.displayName; public string Modulus { get; } public string Exponent { get; }
        private static LocalPlayerIdentity _current;
        public static LocalPlayerIdentity Current => _current ?? (_current = Load(Path.Combine(Application.persistentDataPath, "Identity")));
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] private static void Reset() => _current = null;
        private LocalPlayerIdentity(string path, Data data)
        {
            _path = path; _data = data;
            using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
            {
                rsa.FromXmlString(data.privateKey);
                // A bad stored key throws without touching the file on disk.
                if (rsa.PublicOnly || rsa.KeySize != 2048 || data.version != ProtocolVersion) throw new InvalidDataException("Invalid local player identity. Original file retained.");
                // Only the public parameters are exported here; they feed the proof fields and the
                // id.
                var p = rsa.ExportParameters(false); Modulus = Convert.ToBase64String(p.Modulus); Exponent = Convert.ToBase64String(p.Exponent); Id = PublicId(Modulus, Exponent);
            }
        }
        public static LocalPlayerIdentity Load(string directory)
        {
            Directory.CreateDirectory(directory); string path = Path.Combine(directory, "player.json");
            // FileShare.None makes a second opener of the lock file fail with an IOException while
            // this handle is held, so two processes cannot create keys at the same time.
            using (new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                if (File.Exists(path))
                {
                    var d = JsonUtility.FromJson<Data>(File.ReadAllText(path));
                    // An unreadable file raises an exception rather than being replaced with a new
                    // key.
                    if (d == null || string.IsNullOrEmpty(d.privateKey)) throw new InvalidDataException("Local identity could not be read. Original file retained.");
                    return new LocalPlayerIdentity(path, d);
                }
                using (var rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false })
                {
                    // A new key is written to disk before it is returned.
                    var d = new Data { privateKey = rsa.ToXmlString(true) }; var identity = new LocalPlayerIdentity(path, d); identity.Write(); return identity;
                }
            }
        }
        public static bool ValidName(string name)
        {
            // Valid names are 1 to 16 characters with no leading or trailing whitespace and use
            // only ASCII letters, digits, spaces, underscores and hyphens. For example, "Ana B"
            // passes, while " Ana" and "Ñu" fail.
            if (string.IsNullOrEmpty(name) || name.Length > MaximumNameLength || name != name.Trim()) return false;
            foreach (char c in name) if (!(c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or ' ' or '_' or '-')) return false;
            return true;
        }
        public void SetName(string name)
        {
            if (!ValidName(name)) throw new ArgumentException("Invalid player name."); string old = _data.displayName; _data.displayName = name;
            // If the write fails, the old name is restored so memory keeps matching the file.
            try { Write(); } catch { _data.displayName = old; throw; }
        }
        private void Write()
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(JsonUtility.ToJson(_data, true));
            // Flush(true) pushes the bytes to disk before the swap below.
            using (var stream = new FileStream(_path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            // File.Replace keeps the previous file as .bak; the first write has nothing to replace
            // and just moves the file.
            if (File.Exists(_path)) File.Replace(_path + ".tmp", _path, _path + ".bak"); else File.Move(_path + ".tmp", _path);
        }
        /// <summary>
        /// Falls back to "Explorador" when the stored name is invalid, which includes the empty
        /// default.
        /// </summary>
        public AuthSession Session() => new AuthSession(Id, ValidName(DisplayName) ? DisplayName : "Explorador", "", "", true);
        public LocalIdentityProof Prove(string nonce, string name)
        {
            // The signed payload includes the name, so the verifier must check it against the same
            // proof.Name.
            if (!ValidName(name) || !ValidNonce(nonce)) throw new ArgumentException("Invalid local handshake.");
            using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
            {
                rsa.FromXmlString(_data.privateKey);
                using (var sha = SHA256.Create())
                    return new LocalIdentityProof { Version = ProtocolVersion, Modulus = Modulus, Exponent = Exponent, Name = name, Signature = Convert.ToBase64String(rsa.SignData(Payload(nonce, name), sha)) };
            }
        }
        public static bool Verify(LocalIdentityProof proof, string nonce, out string id)
        {
            id = "";
            // Shape checks come before any crypto. A 2048-bit modulus is 256 bytes, which is 86
            // base64 groups of 4, or 344 characters; the signature has the same size. The exponent
            // must be exactly the string "AQAB".
            if (proof.Version != ProtocolVersion || !ValidName(proof.Name) || !ValidNonce(nonce) || proof.Modulus?.Length != 344 || proof.Exponent != "AQAB" || proof.Signature?.Length != 344) return false;
            try
            {
                using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
                {
                    rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(proof.Modulus), Exponent = Convert.FromBase64String(proof.Exponent) });
                    using (var sha = SHA256.Create())
                        if (!rsa.VerifyData(Payload(nonce, proof.Name), sha, Convert.FromBase64String(proof.Signature))) return false;
                    // The id is derived with the same PublicId call as in the constructor, so the
                    // owner's key yields the owner's id.
                    id = PublicId(proof.Modulus, proof.Exponent); return true;
                }
            }
            catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException) { return false; }
        }
        /// <summary>
        /// 32 random bytes encode to 44 base64 characters, which is the length ValidNonce requires.
        /// </summary>
        public static string NewNonce() { var b = new byte[32]; using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(b); return Convert.ToBase64String(b); } }
        private static bool ValidNonce(string nonce) => nonce != null && nonce.Length == 44;
        /// <summary>
        /// The fixed prefix and newline separators bind the signature to this exact nonce and name.
        /// </summary>
        private static byte[] Payload(string nonce, string name) => Encoding.UTF8.GetBytes("Feralis.Local.v1\n" + nonce + "\n" + name);
        private static string PublicId(string modulus, string exponent)
        { using (var sha = SHA256.Create()) return "local-" + BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(modulus + "." + exponent))).Replace("-", "").ToLowerInvariant(); }
    }
}
