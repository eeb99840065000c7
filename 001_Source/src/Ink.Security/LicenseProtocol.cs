/*
 * Builds and checks signed license tokens, and parses signed device requests. A token is the
 * base64 of a UTF-8 payload, a dot, then the base64 of an RSA SHA-256 signature over those payload
 * bytes. Payload writes the eleven newline-separated fields and Sign produces the token.
 * TryValidate splits the token with Fields, picks the key named in field 2 from the caller's
 * dictionary, and checks the signature before any field content. DeviceRequest.Parse checks a
 * request signed by the key it carries and derives the device id from that key through PublicDer
 * and Hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Ink.Security
{
    /// <summary>
    /// Filled only by TryValidate, and only after the signature, the fixed fields, the time window
    /// and the build range have all passed.
    /// </summary>
    public sealed class LicenseGrant
    {
        public string LicenseId { get; internal set; }
        public string TesterId { get; internal set; }
        public string DeviceId { get; internal set; }
        public long Issued { get; internal set; }
        public long Expires { get; internal set; }
        public int MinBuild { get; internal set; }
        public int MaxBuild { get; internal set; }
    }

    public static class LicenseProtocol
    {
        /// <summary>
        /// TryValidate requires field 10 to equal this exact string, so changing it makes every
        /// token signed with the old value fail.
        /// </summary>
        public const string Features = "live,photo720,video30";
        public const long MaxTime = 253402300799L;
        /// <summary>
        /// No byte-order mark, and invalid bytes throw; the exception is an ArgumentException,
        /// which TryValidate turns into false.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// \A and \z anchor the whole string, so a trailing newline is rejected (a $ anchor would
        /// accept it).
        /// </summary>
        public static bool Identifier(string value) { return value != null && Regex.IsMatch(value, @"\A[A-Za-z0-9_-]{1,80}\z"); }
        /// <summary>
        /// Exactly 64 lowercase hex characters, which is the shape Hash returns.
        /// </summary>
        public static bool Device(string value) { return value != null && Regex.IsMatch(value, @"\A[0-9a-f]{64}\z"); }
        /// <summary>
        /// Only canonical base64 is accepted: the length is capped at limit*2 before decoding, and
        /// the round-trip comparison rejects whitespace or non-zero padding bits, so each byte
        /// array has exactly one accepted text.
        /// </summary>
        public static byte[] Decode(string text, int limit)
        {
            if (text == null || text.Length == 0 || text.Length > limit * 2) throw new FormatException();
            byte[] data = Convert.FromBase64String(text);
            if (data.Length > limit || Convert.ToBase64String(data) != text) throw new FormatException();
            return data;
        }
        public static string Hash(byte[] bytes)
        {
            using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
        public static string DeviceId(RSAParameters key) { return Hash(PublicDer(key)); }
        /// <summary>
        /// Accepts only a public key with a 256 to 512 byte modulus whose first byte is at least
        /// 128, so the array has no leading zero byte, and an exponent of exactly 01 00 01.
        /// </summary>
        public static void CheckPublicKey(RSAParameters key)
        {
            if (key.D != null || key.P != null || key.Q != null || key.DP != null || key.DQ != null || key.InverseQ != null ||
                key.Modulus == null || key.Modulus.Length < 256 || key.Modulus.Length > 512 || key.Modulus[0] < 128 ||
                key.Exponent == null || !key.Exponent.SequenceEqual(new byte[] { 1, 0, 1 })) throw new FormatException("Unsupported RSA public key");
        }
        /// <summary>
        /// DER definite length: the short form below 128, then 0x81 with one length byte, then 0x82
        /// with two; for example a 257-byte body gets the header 02 82 01 01.
        /// </summary>
        private static byte[] Tlv(byte tag, byte[] bytes)
        {
            List<byte> output = new List<byte> { tag };
            if (bytes.Length < 128) output.Add((byte)bytes.Length);
            else if (bytes.Length < 256) { output.Add(0x81); output.Add((byte)bytes.Length); }
            else { output.Add(0x82); output.Add((byte)(bytes.Length >> 8)); output.Add((byte)bytes.Length); }
            output.AddRange(bytes);
            return output.ToArray();
        }
        public static byte[] PublicDer(RSAParameters key)
        {
            CheckPublicKey(key);
            // The top bit of the modulus is set, so a zero byte is prepended to keep the DER
            // INTEGER positive.
            byte[] modulus = new byte[] { 0 }.Concat(key.Modulus).ToArray();
            // For a 256-byte modulus the INTEGER is 4+257=261 bytes and the exponent 5, so the
            // SEQUENCE header is 30 82 01 0A; DeviceId hashes exactly these bytes.
            return Tlv(0x30, Tlv(0x02, modulus).Concat(Tlv(0x02, key.Exponent)).ToArray());
        }
        public static string Sign(string payload, RSACryptoServiceProvider key)
        {
            // The 4096-byte cap matches the limit Fields places on the decoded payload.
            byte[] bytes = Utf8.GetBytes(payload); if (bytes.Length > 4096) throw new FormatException();
            return Convert.ToBase64String(bytes) + "." + Convert.ToBase64String(key.SignData(bytes, CryptoConfig.MapNameToOID("SHA256")));
        }
        public static string[] Fields(string token, int count, out byte[] bytes, out byte[] signature)
        {
            // The token must contain exactly one dot, and the payload must split into exactly
            // count lines.
            if (token == null || token.Length > 8192) throw new FormatException();
            string[] parts = token.Split('.'); if (parts.Length != 2) throw new FormatException();
            bytes = Decode(parts[0], 4096); signature = Decode(parts[1], 512);
            string[] fields = Utf8.GetString(bytes).Split('\n'); if (fields.Length != count) throw new FormatException(); return fields;
        }
        public static bool Verify(byte[] bytes, byte[] signature, RSAParameters key)
        {
            // A signature whose length differs from the modulus length is rejected before RSA
            // runs; the provider is not persisted.
            CheckPublicKey(key); if (signature.Length != key.Modulus.Length) return false;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.ImportParameters(key); return rsa.VerifyData(bytes, CryptoConfig.MapNameToOID("SHA256"), signature); }
        }
        private static long Number(string value, long max)
        {
            // Plain decimal with no sign and no leading zeros, at most 12 digits; 12 digits can
            // exceed int.MaxValue, so the max check runs before any cast to int.
            long n; if (!Regex.IsMatch(value, @"\A(0|[1-9][0-9]{0,11})\z") || !long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n > max) throw new FormatException(); return n;
        }
        /// <summary>
        /// Returns false with grant null on any failure. The key is looked up by the unverified
        /// field 2, but that field is covered by the signature checked next. The window is issued
        /// &lt;= now &lt; expires; for example issued 100 and expires 200 give false at now 200.
        /// </summary>
        public static bool TryValidate(string token, IDictionary<string, RSAParameters> trusted, string device, int build, long now, out LicenseGrant grant)
        {
            grant = null; try {
                byte[] bytes, sig; string[] f = Fields(token, 11, out bytes, out sig); RSAParameters key;
                if (trusted == null || !trusted.TryGetValue(f[2], out key) || !Verify(bytes, sig, key)) return false;
                if (f[0] != "INK-LICENSE-1" || f[1] != "ink-test" || !Identifier(f[2]) || !Identifier(f[3]) || !Identifier(f[4]) || !Device(f[5]) || f[5] != device || f[10] != Features) return false;
                long issued = Number(f[6], MaxTime), expires = Number(f[7], MaxTime); int min = (int)Number(f[8], int.MaxValue), max = (int)Number(f[9], int.MaxValue);
                if (expires <= issued || now < issued || now >= expires || min < 1 || max < min || build < min || build > max) return false;
                grant = new LicenseGrant { LicenseId = f[3], TesterId = f[4], DeviceId = f[5], Issued = issued, Expires = expires, MinBuild = min, MaxBuild = max }; return true;
            } catch (FormatException) { return false; } catch (CryptographicException) { return false; } catch (ArgumentException) { return false; }
        }
        public static string Payload(string keyId, string license, string tester, string device, long issued, long expires, int min, int max)
        {
            // Applies the same limits as TryValidate, so any payload it builds also passes the
            // content checks; the field order must match the indices used there.
            if (!Identifier(keyId) || !Identifier(license) || !Identifier(tester) || !Device(device) || issued < 0 || expires <= issued || expires > MaxTime || min < 1 || max < min) throw new ArgumentException("Invalid grant");
            return string.Join("\n", new[] { "INK-LICENSE-1", "ink-test", keyId, license, tester, device, issued.ToString(CultureInfo.InvariantCulture), expires.ToString(CultureInfo.InvariantCulture), min.ToString(CultureInfo.InvariantCulture), max.ToString(CultureInfo.InvariantCulture), Features });
        }
    }

    /// <summary>
    /// A five-line request holding a tag, a request id, the base64 modulus, the base64 exponent and
    /// a fixed storage label, signed by the private half of the key it carries.
    /// </summary>
    public sealed class DeviceRequest
    {
        public string DeviceId { get; private set; }
        public string RequestId { get; private set; }
        public RSAParameters PublicKey { get; private set; }
        public static DeviceRequest Parse(string token)
        {
            byte[] bytes, sig; string[] f = LicenseProtocol.Fields(token, 5, out bytes, out sig);
            if (f[0] != "INK-DEVICE-REQUEST-1" || !LicenseProtocol.Identifier(f[1])) throw new FormatException();
            // Verify runs CheckPublicKey, which enforces the modulus and exponent rules on these
            // decoded arrays.
            RSAParameters key = new RSAParameters { Modulus = LicenseProtocol.Decode(f[2], 512), Exponent = LicenseProtocol.Decode(f[3], 3) };
            if (f[4] != "software-dpapi-user" || !LicenseProtocol.Verify(bytes, sig, key)) throw new FormatException("Invalid request proof");
            // The device id comes from the key that has just verified the signature, so it matches
            // Device's format.
            return new DeviceRequest { DeviceId = LicenseProtocol.DeviceId(key), RequestId = f[1], PublicKey = key };
        }
    }
}
