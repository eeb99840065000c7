/*
 * Talks to an HTTPS service through a pluggable transport to check for and download desktop
 * updates, activate or refresh a device entitlement, poll for entitlement stops and upload support
 * reports. Requests go out as JSON through Call, and replies come back through Decode. Any token
 * that carries trust is checked by SignedWith: first the RSA-SHA256 signature, then its version,
 * audience and key id, and only then its claims. Update manifests are checked against a separate
 * update key when one is configured. Update downloads re-verify the signed envelope, hold a
 * per-update lock file, resume a partial file, retry with backoff and move the file to its final
 * name only after the SHA-256 hash matches.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Ink.Security;

sealed class InkOnlineClient
{
    /// <summary>
    /// Every signed token's "aud" claim must equal this value, so tokens issued for another product
    /// are rejected.
    /// </summary>
    internal const string Product = "INK.Desktop.Windows";
    readonly Uri endpoint;
    readonly RSAParameters key;
    readonly string keyId;
    /// <summary>
    /// Optional. Without it, ParseUpdate rejects every "available" update response.
    /// </summary>
    readonly RSAParameters? updateKey;
    readonly string updateKeyId;
    readonly IInkOnlineTransport transport;

    internal InkOnlineClient(Uri endpoint, RSAParameters key, string keyId, IInkOnlineTransport transport = null, RSAParameters? updateKey = null, string updateKeyId = null)
    {
        RequireHttps(endpoint);
        if (!endpoint.AbsolutePath.EndsWith("/") || endpoint.Query.Length > 0 || endpoint.Fragment.Length > 0 || key.Modulus == null || key.Modulus.Length < 256 || key.Exponent == null || keyId == null) throw new ArgumentException("Invalid compiled online profile");
        this.endpoint = endpoint; this.key = key; this.keyId = keyId; this.transport = transport ?? new InkHttpsTransport();
        // The update key must differ from the main key in both id and modulus, so a token signed
        // by one key can never pass as the other.
        if (updateKey != null && (updateKey.Value.Modulus == null || updateKey.Value.Modulus.Length < 256 || updateKey.Value.Exponent == null || string.IsNullOrEmpty(updateKeyId) || updateKeyId == keyId || System.Linq.Enumerable.SequenceEqual(updateKey.Value.Modulus, key.Modulus))) throw new ArgumentException("Update trust must use an independent key");
        this.updateKey = updateKey; this.updateKeyId = updateKeyId;
    }
    internal static void RequireHttps(Uri uri)
    {
        // Rejects null, relative or non-HTTPS URIs, URIs with an empty host, and URIs with
        // embedded user info or a fragment.
        if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(uri.Host) || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0) throw new InvalidDataException("需要经过验证的 HTTPS 地址。");
    }

    internal static Dictionary<string, object> Decode(byte[] bytes)
    {
        // The 512 KiB byte cap matches the serializer limit. The strict UTF8Encoding throws on
        // invalid byte sequences. A top-level JSON array or scalar fails the cast, becomes null
        // and is rejected below.
        if (bytes == null || bytes.Length > 512 * 1024) throw new InvalidDataException("服务响应过大。");
        Dictionary<string, object> value = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 512 * 1024, RecursionLimit = 16 }.DeserializeObject(new UTF8Encoding(false, true).GetString(bytes)) as Dictionary<string, object>;
        if (value == null) throw new InvalidDataException("服务响应不是有效对象。");
        return value;
    }
    internal static byte[] Encode(object value)
    {
        return Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 512 * 1024, RecursionLimit = 16 }.Serialize(value));
    }
    internal static string Text(Dictionary<string, object> value, string name)
    {
        object item;
        // Returns null both when the key is missing and when the value is not a string, so callers
        // compare against expected text and never receive non-string data.
        return value.TryGetValue(name, out item) && item is string ? (string)item : null;
    }
    internal static long Integer(Dictionary<string, object> value, string name)
    {
        object item;
        // Only int or long values are accepted, so a fractional number, a string or a missing key
        // all throw instead of being coerced.
        if (!value.TryGetValue(name, out item) || (!(item is int) && !(item is long))) throw new InvalidDataException("服务数据类型不正确。");
        return Convert.ToInt64(item);
    }
    internal Dictionary<string, object> Signed(string token)
    {
        return SignedWith(token, key, keyId);
    }
    /// <summary>
    /// The token is "base64(payload).base64(signature)". The signature length must equal the
    /// modulus length, for example 256 bytes for a 2048-bit key. The signature is verified before
    /// Decode, so unsigned JSON is never parsed.
    /// </summary>
    Dictionary<string, object> SignedWith(string token, RSAParameters verificationKey, string verificationKeyId)
    {
        if (token == null || token.Length > 16384) throw new InvalidDataException("签名信息缺失。");
        string[] parts = token.Split('.');
        if (parts.Length != 2) throw new InvalidDataException("签名格式不正确。");
        byte[] payload = Convert.FromBase64String(parts[0]), signature = Convert.FromBase64String(parts[1]);
        if (payload.Length > 8192 || signature.Length != verificationKey.Modulus.Length) throw new InvalidDataException("签名长度不正确。");
        using (RSACryptoServiceProvider verifier = new RSACryptoServiceProvider())
        {
            verifier.PersistKeyInCsp = false; verifier.ImportParameters(verificationKey);
            if (!verifier.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new CryptographicException("服务签名校验失败。");
        }
        Dictionary<string, object> claims = Decode(payload);
        // Requiring key_id to match the key actually used stops a token signed by the main key
        // from being presented as an update manifest, and the reverse.
        if (Integer(claims, "v") != 1 || Text(claims, "aud") != Product || Text(claims, "key_id") != verificationKeyId) throw new InvalidDataException("服务签名不属于本产品。");
        return claims;
    }
    Dictionary<string, object> Call(string path, object payload, CancellationToken cancel)
    {
        // A null payload is sent as a null body, which the update query also uses.
        return Decode(transport.Json(new Uri(endpoint, path), payload == null ? null : Encode(payload), cancel));
    }
    /// <summary>
    /// Update is null whenever the status is "unpublished" or "current".
    /// </summary>
    internal async Task<InkOnlineUpdate> CheckUpdateAsync(int current, CancellationToken cancel) { return (await QueryUpdateAsync(current, cancel)).Update; }
    internal Task<InkOnlineUpdateQuery> QueryUpdateAsync(int current, CancellationToken cancel)
    {
        return Task.Run(delegate {
            return ParseUpdate(transport.Json(new Uri(endpoint, "v1/update"), null, cancel), current);
        }, cancel);
    }
    internal InkOnlineUpdateQuery ParseUpdate(byte[] envelope, int current)
    {
        // The "unpublished" status returns before any signature check. Only "available" responses
        // are verified against the update key.
        if (current < 0) throw new InvalidDataException("本机安装编号无效。");
        Dictionary<string, object> response = Decode(envelope);
        string status = Text(response, "status");
        if (status == "unpublished") return new InkOnlineUpdateQuery { Status = "unpublished" };
        if (status != "available") throw new InvalidDataException("无法读取更新信息。");
        if (updateKey == null) throw new InvalidDataException("更新验签配置尚未完成。");
        Dictionary<string, object> claims = SignedWith(Text(response, "token"), updateKey.Value, updateKeyId);
        string[] names = { "v", "kind", "aud", "key_id", "desktop_sequence", "version", "url", "sha256", "size", "published_at" };
        // The claims must contain exactly these ten names, so extra or missing claims reject the
        // whole manifest.
        if (claims.Count != names.Length || System.Linq.Enumerable.Any(names, x => !claims.ContainsKey(x)) || Text(claims, "kind") != "update") throw new InvalidDataException("更新清单格式不正确。");
        long sequence = Integer(claims, "desktop_sequence"), size = Integer(claims, "size"), published = Integer(claims, "published_at");
        Uri url = new Uri(Text(claims, "url"), UriKind.Absolute);
        RequireHttps(url);
        string hash = Text(claims, "sha256"), version = Text(claims, "version");
        // The sequence is limited to 1..int.MaxValue, so the later cast to int cannot overflow.
        // The size must be between 1 byte and 512 MiB. The hash must be 64 lowercase hex digits,
        // and the version must look like "2.10" or "2.10.3".
        if (sequence <= 0 || sequence > int.MaxValue || size < 1 || size > 512L * 1024L * 1024L || published < 0 || hash == null || !Regex.IsMatch(hash, "\\A[0-9a-f]{64}\\z") || version == null || !Regex.IsMatch(version, "\\A[0-9]+\\.[0-9]+(?:\\.[0-9]+)?\\z")) throw new InvalidDataException("更新信息不完整。");
        // With current 41, a sequence of 41 reports "current" and 42 reports "available".
        if (sequence <= current) return new InkOnlineUpdateQuery { Status = "current" };
        // The envelope is cloned so that the download step can verify the same signed bytes again,
        // even if the caller later changes its array.
        return new InkOnlineUpdateQuery { Status = "available", Update = new InkOnlineUpdate { Sequence = (int)sequence, Size = size, Url = url, Hash = hash, Version = version, SignedEnvelope = (byte[])envelope.Clone() } };
    }

    /// <summary>
    /// Produces 64 lowercase hex digits, the same format ParseUpdate requires for the "sha256"
    /// claim.
    /// </summary>
    internal static string HashFile(string path) { using (SHA256 hash = SHA256.Create()) using (FileStream input = File.OpenRead(path)) return BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Walks from the full path up to the root and refuses any directory along the way that is a
    /// reparse point, such as a symbolic link or junction.
    /// </summary>
    internal static void SafeDirectory(string directory)
    {
        Directory.CreateDirectory(directory);
        for (DirectoryInfo item = new DirectoryInfo(Path.GetFullPath(directory)); item != null; item = item.Parent)
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("更新缓存路径包含文件链接，已停止。");
    }
    internal Task<string> DownloadAsync(InkOnlineUpdate update, string directory, IProgress<int> progress, CancellationToken cancel)
    {
        return DownloadWithStatusAsync(update, directory, new PercentProgress(progress), cancel);
    }
    /// <summary>
    /// Only existing files are checked. A missing path passes.
    /// </summary>
    static void SafeFile(string path) { if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("更新缓存文件不能是链接。"); }
    internal Task<string> DownloadWithStatusAsync(InkOnlineUpdate update, string directory, IProgress<InkUpdateProgress> progress, CancellationToken cancel)
    {
        return Task.Run(delegate {
            // Re-parsing with current 0 makes any valid sequence "available". Every field of the
            // caller's object must then match the signed envelope, and only the verified copy is
            // used afterwards.
            InkOnlineUpdate verified = ParseUpdate(update.SignedEnvelope, 0).Update;
            if (verified == null || verified.Sequence != update.Sequence || verified.Size != update.Size || verified.Hash != update.Hash || verified.Url != update.Url || verified.Version != update.Version) throw new InvalidDataException("更新清单不一致。");
            update = verified;
            // The file names embed the sequence and hash, and the temporary name also embeds the
            // size, so different updates never share a cache file.
            SafeDirectory(directory); string final = Path.Combine(directory, "INK-update-" + update.Sequence + "-" + update.Hash + ".exe"), tempName = Path.Combine(directory, ".ink-download-" + update.Sequence + "-" + update.Size + "-" + update.Hash + ".part");
            string tempLock = tempName + ".lock";
            SafeFile(final); SafeFile(tempName); SafeFile(tempLock);
            // FileShare.None on the lock makes a second concurrent download of the same update
            // fail when it opens the lock. That happens outside the retry loop, so the error
            // reaches the caller. DeleteOnClose removes the lock when this block exits.
            using(FileStream lockStream=new FileStream(tempLock,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None,1,FileOptions.DeleteOnClose)){
             Action<InkUpdateProgress> report = delegate(InkUpdateProgress value) { if (progress != null) progress.Report(value); };
             // A cached final file is re-hashed. If it fails verification it is deleted and the
             // download proceeds.
             if (File.Exists(final)) { try { VerifyDownload(update, final); report(new InkUpdateProgress{Stage="ready",Downloaded=update.Size,Total=update.Size}); return final; } catch (InvalidDataException) { File.Delete(final); } }
             System.Diagnostics.Stopwatch totalWatch = System.Diagnostics.Stopwatch.StartNew(); int attempt = 0;
             // Attempts 0 through 3 give at most four tries.
             while (attempt <= 3) {
                cancel.ThrowIfCancellationRequested(); SafeFile(tempName);
                try {
                    using (FileStream partial = new FileStream(tempName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                        // An oversized partial file is truncated. A transport without range
                        // support also restarts from zero, because it cannot resume.
                        if (partial.Length > update.Size) partial.SetLength(0);
                        if (partial.Length < update.Size) {
                            IInkResumableTransport ranges = transport as IInkResumableTransport; if (ranges == null) partial.SetLength(0);
                            long previous = partial.Length; System.Diagnostics.Stopwatch speedWatch = System.Diagnostics.Stopwatch.StartNew();
                            // Each callback checks for cancellation and the 30-minute overall
                            // limit, then reports the speed since the previous callback. For
                            // example, 1,048,576 new bytes in 0.5 s reports 2,097,152 B/s. A value
                            // below the previous one reports a speed of 0.
                            Action<long> apply = delegate(long value) { cancel.ThrowIfCancellationRequested(); if (totalWatch.Elapsed > TimeSpan.FromMinutes(30)) throw new TimeoutException(); double speed = value < previous ? 0 : (value - previous) / Math.Max(0.001, speedWatch.Elapsed.TotalSeconds); report(new InkUpdateProgress{Stage="download",Downloaded=value,Total=update.Size,BytesPerSecond=speed,Retry=attempt}); previous = value; speedWatch.Restart(); };
                            apply(partial.Length);
                            if (ranges != null) ranges.DownloadRange(update.Url, partial, update.Size, partial.Length, apply, cancel);
                            else transport.Download(update.Url, partial, update.Size, apply, cancel);
                        }
                        // Flushing to disk before the length check and hash makes the verification
                        // read what was actually written.
                        partial.Flush(true);
                    }
                    // A short file raises EndOfStreamException, which the catch block treats as a
                    // network failure and retries.
                    cancel.ThrowIfCancellationRequested();if (new FileInfo(tempName).Length < update.Size) throw new EndOfStreamException();
                    // The move happens only after the hash matches, so the final name never holds
                    // unverified content.
                    report(new InkUpdateProgress { Stage = "verify", Downloaded = update.Size, Total = update.Size }); VerifyDownload(update, tempName); SafeFile(final); File.Move(tempName, final);
                    report(new InkUpdateProgress{Stage="ready",Downloaded=update.Size,Total=update.Size});
                    return final;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) {
                    cancel.ThrowIfCancellationRequested();
                    // InvalidDataException counts as a verification failure.
                    // UnauthorizedAccessException, or an IOException that is neither
                    // EndOfStreamException nor wraps a SocketException, counts as a disk failure.
                    // Everything else, including TimeoutException, counts as a network failure.
                    bool verification = ex is InvalidDataException, disk = ex is UnauthorizedAccessException || (ex is IOException && !(ex is EndOfStreamException) && !verification && !(ex.InnerException is SocketException));
                    string reason = verification ? "下载内容校验未通过" : disk ? "无法写入更新文件，请检查磁盘空间和权限" : "网络中断或服务器暂时没有响应";
                    // After a verification failure the partial file is deleted, so the next
                    // attempt starts from zero instead of resuming bad bytes.
                    if (verification && File.Exists(tempName)) File.Delete(tempName);
                    // Disk failures stop at once. Other failures stop on the fourth try or after
                    // 30 minutes. Only network failures keep the partial file for a later resume.
                    if (disk || attempt == 3 || totalWatch.Elapsed > TimeSpan.FromMinutes(30)) throw new InkUpdateDownloadFailure(reason + "。" + (disk || verification ? "" : "已下载的内容已保留。") + "请点击重试更新。", ex);
                    // The backoff doubles: attempts 0, 1 and 2 wait 1, 2 and 4 seconds. WaitOne
                    // returns true when the token is cancelled, which ends the wait early.
                    int wait = 1 << attempt; report(new InkUpdateProgress { Stage = "retry", Reason = reason, Downloaded = File.Exists(tempName) ? new FileInfo(tempName).Length : 0, Total = update.Size, Retry = attempt + 1, WaitSeconds = wait });
                    if (cancel.WaitHandle.WaitOne(wait * 1000)) cancel.ThrowIfCancellationRequested();
                }
                attempt++;
             }
             // Every loop iteration either returns or throws by attempt 3, so execution does not
             // leave the loop normally.
             throw new InvalidOperationException();
            }
        }, cancel);
    }
    internal static void VerifyDownload(InkOnlineUpdate update, string path)
    {
        FileInfo info = new FileInfo(path);
        // Checks that the file exists, is not a reparse point, has the exact signed size and
        // matches the signed hash.
        if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length != update.Size || HashFile(path) != update.Hash) throw new InvalidDataException("更新包校验失败，未安装。请重新下载。");
    }
    internal Task<Dictionary<string, object>> EntitlementAsync(WindowsDeviceIdentity identity, string action, string code, string nonce, CancellationToken cancel, string[] consumers = null)
    {
        // Consumers are cloned and validated before Task.Run, so invalid consumers throw on the
        // calling thread, while nonce and action errors fault the returned task. At most two
        // distinct 32-hex ids are allowed, and none may equal the nonce.
        consumers = consumers == null ? new string[0] : (string[])consumers.Clone();
        if (consumers.Length > 2 || System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(consumers))!=consumers.Length || System.Linq.Enumerable.Any(consumers,x=>x==nonce||!Regex.IsMatch(x??"","\\A[0-9a-f]{32}\\z"))) throw new InvalidDataException("镜头授权请求不正确。");
        return Task.Run(delegate {
        if (!Regex.IsMatch(nonce ?? "", "\\A[0-9a-f]{32}\\z")) throw new InvalidDataException("授权请求标识不正确。");
        if (action != "activate" && action != "refresh") throw new InvalidDataException("授权操作不正确。");
        Dictionary<string, object> challengeRequest = new Dictionary<string, object>();
        if (action == "activate") challengeRequest["code"] = code;
        if (consumers.Length!=0) challengeRequest["consumers"]=consumers;
        Stopwatch total = Stopwatch.StartNew();
        // This is a two-step exchange. The challenge call sends the device request, and the
        // complete call returns the device's proof over the decoded challenge bytes.
        Dictionary<string, object> challenge = Call("v1/challenge", new { request = identity.Request(nonce), action = action, payload = challengeRequest }, cancel);
        byte[] nonceBytes = Convert.FromBase64String(Text(challenge, "challenge"));
        Dictionary<string, object> response = Call("v1/complete", new { challenge_id = Text(challenge, "challenge_id"), completion_proof = Convert.ToBase64String(identity.Prove(nonceBytes)) }, cancel);
        // Responses with any other status are returned without token checks, apart from the
        // device_id added below.
        if (Text(response, "status") == "active")
        {
            Dictionary<string, object> grant = Signed(Text(response, "token"));
            object[] features = grant.ContainsKey("features") ? grant["features"] as object[] : null;
            long issued = Integer(grant, "issued_at"), notBefore = Integer(grant, "not_before"), lease = Integer(grant, "lease_until"), expires = Integer(grant, "expires_at");
            string[] grantNames = { "v", "kind", "aud", "key_id", "license_id", "device_id", "binding", "issued_at", "not_before", "expires_at", "lease_until", "features", "request_id" };
            // The grant must have exactly these 13 claims, the single feature
            // "camera.third_person", and issued_at equal to not_before. The lease must end within
            // 600 s of issue, and expiry must not come before the lease end. The local round trip
            // must also stay under min(120, lease length). For example, issued 1000 and lease 1300
            // allow under 120 s of elapsed time.
            if (grant.Count != grantNames.Length || System.Linq.Enumerable.Any(grantNames, x => !grant.ContainsKey(x)) || Text(grant, "kind") != "entitlement" || Text(grant, "device_id") != identity.DeviceId || Text(grant, "request_id") != nonce || Integer(grant, "binding") < 1 || features == null || features.Length != 1 || Convert.ToString(features[0]) != "camera.third_person" || issued != notBefore || issued < 0 || lease <= issued || lease - issued > 600 || expires < lease || total.Elapsed.TotalSeconds >= Math.Min(120, lease - issued)) throw new InvalidDataException("授权响应校验失败。");
            // Trust the signed freshness proof, not this device's mutable wall clock.
            response["server_issued_at"] = issued; response["expires_at"] = expires;
            // With a 300 s lease and a 4.5 s round trip, this gives 295.5 seconds, clamped at 0.
            response["lease_seconds_remaining"] = Math.Max(0, lease - issued - total.Elapsed.TotalSeconds);
            if (consumers.Length!=0) {
                object tokenValue; Dictionary<string, object> tokens = response.TryGetValue("consumer_tokens", out tokenValue) ? tokenValue as Dictionary<string, object> : null;
                if (tokens == null || tokens.Count != consumers.Length || System.Linq.Enumerable.Any(consumers, x => !tokens.ContainsKey(x))) throw new InvalidDataException("镜头授权响应不完整。");
                foreach (string consumer in consumers) {
                    Dictionary<string, object> child = Signed(Text(tokens, consumer));
                    // A child token's request_id must equal its consumer id and is then replaced
                    // with the nonce. A mismatch becomes "", which then fails the comparison with
                    // the grant.
                    child["request_id"] = Text(child, "request_id") == consumer ? nonce : "";
                    // Apart from request_id, each child must carry exactly the grant's claims with
                    // byte-identical JSON encodings, so it cannot widen features, lease or
                    // binding.
                    if (child.Count != grant.Count || System.Linq.Enumerable.Any(grant, x => !child.ContainsKey(x.Key) || !System.Linq.Enumerable.SequenceEqual(Encode(child[x.Key]), Encode(x.Value)))) throw new InvalidDataException("镜头授权响应校验失败。");
                }
            }
        }
        // device_id is set on every returned response, whatever its status.
        response["device_id"] = identity.DeviceId;
        return response; }, cancel);
    }
    internal Dictionary<string,object> ValidateStop(string token,Dictionary<string,object> grant)
    {
        Dictionary<string,object> stop=Signed(token);
        string[] names={"v","kind","aud","key_id","license_id","device_id","binding","issued_at","reason"};
        string reason=Text(stop,"reason");
        // A stop must have exactly nine claims and the grant's device and license, a binding no
        // lower than the grant's, and one of three reasons.
        if(stop.Count!=names.Length||System.Linq.Enumerable.Any(names,x=>!stop.ContainsKey(x))||Text(stop,"kind")!="entitlement_stop"||Text(stop,"device_id")!=Text(grant,"device_id")||Text(stop,"license_id")!=Text(grant,"license_id")||Integer(stop,"binding")<Integer(grant,"binding")||Integer(stop,"issued_at")<0||(reason!="revoked"&&reason!="expired"&&reason!="released"))throw new InvalidDataException("停用通知校验失败。");
        return stop;
    }
    internal Task<Dictionary<string,object>> StatusAsync(string token,CancellationToken cancel)
    {
        // The held token is verified locally before any network call. "unchanged" yields null. Any
        // other status must match the reason in the signed stop token.
        return Task.Run(delegate{Dictionary<string,object> grant=Signed(token);Dictionary<string,object> response=Call("v1/status",new{token},cancel);if(Text(response,"status")=="unchanged")return null;Dictionary<string,object> stop=ValidateStop(Text(response,"stop_token"),grant);if(Text(response,"status")!=Text(stop,"reason"))throw new InvalidDataException("停用原因不一致。");return response;},cancel);
    }
    internal Task<string> SendSupportAsync(WindowsDeviceIdentity identity,byte[] report,string reportId,CancellationToken cancel)
    {
        return Task.Run(delegate{
        // Reports are capped at 256 KiB, and the id must be 32 lowercase hex digits.
        if(report==null||report.Length>262144||!Regex.IsMatch(reportId??"","\\A[0-9a-f]{32}\\z"))throw new InvalidDataException("诊断报告不符合大小或编号要求。");
        string sha; using(SHA256 hash=SHA256.Create())sha=BitConverter.ToString(hash.ComputeHash(report)).Replace("-","").ToLowerInvariant();
        // A fresh request id and the report's SHA-256 go into the challenge, so the upload token
        // is tied to this exact report.
        string request=Guid.NewGuid().ToString("N");Dictionary<string,object> challenge=Call("v1/challenge",new{request=identity.Request(request),action="support",payload=new{report_id=reportId,sha256=sha}},cancel);
        Dictionary<string,object> auth=Call("v1/complete",new{challenge_id=Text(challenge,"challenge_id"),completion_proof=Convert.ToBase64String(identity.Prove(Convert.FromBase64String(Text(challenge,"challenge"))))},cancel);
        // The token must name this request, device, report id and hash before the body is sent.
        string token=Text(auth,"token");Dictionary<string,object> claims=Signed(token);if(Text(claims,"kind")!="support_upload"||Text(claims,"request_id")!=request||Text(claims,"device_id")!=identity.DeviceId||Text(claims,"report_id")!=reportId||Text(claims,"sha256")!=sha)throw new InvalidDataException("报告提交授权校验失败。");
        Dictionary<string,object> response=Call("v1/support",new{token,body=Convert.ToBase64String(report)},cancel);
        string latest=Text(response,"report_id");
        // The service's report_id is returned after the same 32-hex check.
        if(Text(response,"upload_status")!="received"||!Regex.IsMatch(latest??"","\\A[0-9a-f]{32}\\z"))throw new InvalidDataException("服务器尚未确认收到报告，请保留并重试。");
        return latest;},cancel);
    }
    /// <summary>
    /// Forwards only the Percent value of each progress update, and does nothing when the target is
    /// null.
    /// </summary>
    sealed class PercentProgress:IProgress<InkUpdateProgress>
    {readonly IProgress<int> target;internal PercentProgress(IProgress<int> value){target=value;}
     public void Report(InkUpdateProgress value){if(target!=null)target.Report(value.Percent);}}
}
