/*
 * Keeps a device RSA key pair in a DPAPI-encrypted file inside a directory that only the current
 * Windows user can access, and uses that key to sign device requests and challenge proofs.
 * ProtectedStore creates the locked-down directory and reads and writes blobs encrypted with
 * current-user scope and fixed entropy. WindowsDeviceIdentity.Create needs a path that does not
 * exist yet and writes the full CSP blob there. Load later reads that blob back. Key blobs are
 * zeroed after use.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace Ink.Security {
    public static class ProtectedStore {
        /// <summary>
        /// This value is mixed into every Protect and Unprotect call, so changing it makes every
        /// existing store file unreadable.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("INK-storage-v1");
        public static void CreateDirectory(string path) {
            if (Directory.Exists(path) || File.Exists(path)) throw new IOException("Store already exists");
            // Passing (true, false) drops inherited rules without copying them, so the single rule
            // added below is the only access granted.
            var security = new DirectorySecurity(); security.SetAccessRuleProtection(true, false);
            var sid = WindowsIdentity.GetCurrent().User; security.SetOwner(sid);
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            Directory.CreateDirectory(path, security);
        }
        /// <summary>
        /// The default limit is 4 &lt;&lt; 20 = 4,194,304 bytes, so empty or larger files are
        /// rejected before any buffer is allocated.
        /// </summary>
        public static byte[] Read(string path, int max = 4 << 20) {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (stream.Length < 1 || stream.Length > max) throw new InvalidDataException("Invalid protected store size");
                var data = new byte[(int)stream.Length]; int offset = 0, read;
                while (offset < data.Length && (read = stream.Read(data, offset, data.Length - offset)) > 0) offset += read;
                if (offset != data.Length) throw new EndOfStreamException();
                return ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
            }
        }
        public static void Write(string path, byte[] bytes, bool replace) {
            byte[] cipher = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            // The temp file sits beside the target with a random name, so the later move or
            // replace stays within one directory and never collides.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(cipher, 0, cipher.Length); stream.Flush(true); }
                // Replace keeps the old file as path + ".previous". File.Move throws if the path
                // already exists, so a store is never overwritten by accident.
                if (replace) File.Replace(temp, path, path + ".previous", true);
                else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); Array.Clear(cipher, 0, cipher.Length); }
        }
    }

    public sealed class WindowsDeviceIdentity : IDisposable {
        readonly RSACryptoServiceProvider rsa;
        WindowsDeviceIdentity(RSACryptoServiceProvider key) { rsa = key; }
        public string DeviceId { get { return LicenseProtocol.DeviceId(rsa.ExportParameters(false)); } }
        public RSAParameters PublicKey { get { return rsa.ExportParameters(false); } }
        public static WindowsDeviceIdentity Create(string newDirectory) {
            ProtectedStore.CreateDirectory(newDirectory);
            // The key is not persisted in the CSP container, so the DPAPI file is its only lasting
            // copy.
            var key = new RSACryptoServiceProvider(2048); key.PersistKeyInCsp = false;
            byte[] blob = key.ExportCspBlob(true);
            try { ProtectedStore.Write(Path.Combine(newDirectory, "device.dpapi"), blob, false); return new WindowsDeviceIdentity(key); }
            catch { key.Dispose(); throw; } finally { Array.Clear(blob, 0, blob.Length); }
        }
        public static WindowsDeviceIdentity Load(string directory) {
            // The read is capped at 16384 bytes, far below the general default, because a 2048-bit
            // private blob is much smaller.
            byte[] blob = ProtectedStore.Read(Path.Combine(directory, "device.dpapi"), 16384);
            var key = new RSACryptoServiceProvider(); key.PersistKeyInCsp = false;
            // A blob holding only a public key is rejected, because both Request and Prove need
            // the private key.
            try { key.ImportCspBlob(blob); if (key.PublicOnly) throw new CryptographicException("Device private key is missing");
                LicenseProtocol.CheckPublicKey(key.ExportParameters(false)); return new WindowsDeviceIdentity(key); }
            catch { key.Dispose(); throw; } finally { Array.Clear(blob, 0, blob.Length); }
        }
        public string Request(string requestId) {
            if (!LicenseProtocol.Identifier(requestId)) throw new ArgumentException("Invalid request ID");
            var p = rsa.ExportParameters(false);
            // The signed text is five lines joined by "\n": the tag, the request ID, the Base64
            // modulus, the Base64 exponent and the storage kind.
            return LicenseProtocol.Sign(string.Join("\n", new[] { "INK-DEVICE-REQUEST-1", requestId,
                Convert.ToBase64String(p.Modulus), Convert.ToBase64String(p.Exponent), "software-dpapi-user" }), rsa);
        }
        public byte[] Prove(byte[] challenge) {
            if (challenge == null || challenge.Length != 32) throw new ArgumentException("A fresh 32-byte challenge is required");
            byte[] label = Encoding.ASCII.GetBytes("INK-DEVICE-PROOF-1\n");
            // The signed buffer is the 19-byte ASCII label followed by the 32 challenge bytes, 51
            // bytes in total, so a proof cannot be reused as another kind of signature.
            var data = new byte[label.Length + 32];
            Buffer.BlockCopy(label, 0, data, 0, label.Length); Buffer.BlockCopy(challenge, 0, data, label.Length, 32);
            return rsa.SignData(data, CryptoConfig.MapNameToOID("SHA256"));
        }
        public void Dispose() { rsa.Dispose(); }
    }
}
