using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Ink.Security;

sealed class LocalManagement
{
    /// <summary>
    /// Serialized as JSON into the protected record; Certificate holds the Base64 raw certificate
    /// the record was saved against.
    /// </summary>
    internal sealed class Credentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Certificate { get; set; }
    }

    internal sealed class Client
    {
        public string Id;
        public string Name;
        public bool Enabled;
        public override string ToString()
        {
            // A disabled client gets a suffix marking it as disabled.
            return Name + (Enabled ? "" : "（已停用）");
        }
    }

    internal sealed class ExistingAccountException : Exception
    {
        public ExistingAccountException() : base("未找到可以自动恢复的本机连接账号记录。请保存检查报告；如果你曾手动设置连接账号，可从设置中验证。")
        {
        }
    }

    /// <summary>
    /// Status code, body and Location header of one response, kept whether the service answered
    /// with success or with an error code.
    /// </summary>
    sealed class Reply
    {
        public int Code;
        public string Body;
        public string Location;
    }

    internal sealed class AccountRecoveryException : IOException
    {
        internal AccountRecoveryException(Exception e) : base("[LOCAL_ACCOUNT_RECORD] 本机连接记录无法读取，且未找到可以自动恢复的备份。请保存检查报告，已有手机配对保留。", e) { }
    }

    readonly string rootPath, certificatePath, storePath, baseUrl;
    /// <summary>
    /// Limits the JSON the serializer handles to 1 MiB, matching the response cap in Request.
    /// </summary>
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
    Credentials credentials;
    byte[] certificate;
    public bool Ready { get; private set; }
    /// <summary>
    /// Both return empty strings until Initialize or Adopt succeeds, so credentials that are not
    /// yet verified are not exposed.
    /// </summary>
    public string Username { get { return Ready ? credentials.Username : ""; } }
    public string Password { get { return Ready ? credentials.Password : ""; } }

    public LocalManagement(string root, int port = 47990)
    {
        if (port < 1024 || port > 65535) throw new ArgumentOutOfRangeException("port");
        rootPath = Path.GetFullPath(root);
        // root is replaced by its full path, so the certificate and store paths are absolute even
        // when a relative root is given.
        root = rootPath;
        certificatePath = Path.Combine(root, "stream\\config\\credentials\\cacert.pem");
        storePath = Path.Combine(root, "local-admin\\account.dpapi");
        baseUrl = "https://127.0.0.1:" + port;
    }

    internal static string NewPassword()
    {
        byte[] value = new byte[24];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            random.GetBytes(value);
        // 24 random bytes encode to exactly 32 Base64 characters with no padding; + and / become -
        // and _ for a URL-safe password.
        return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
    internal static bool ValidPin(string pin)
    {
        // Exactly four ASCII digits: "0427" passes, while "427", "12a4" and null fail.
        return pin != null && pin.Length == 4 && pin.All(delegate(char c) { return c >= '0' && c <= '9'; });
    }
    internal static bool CertificateMatches(byte[] expected, X509Certificate actual)
    {
        // Compares the full certificate bytes rather than a thumbprint or chain; null on either
        // side fails.
        return expected != null && actual != null && expected.SequenceEqual(actual.GetRawCertData());
    }

    void ReadCertificate()
    {
        if (!File.Exists(certificatePath)) throw new IOException("本机连接证书还未就绪，请稍后重新连接。");
        // certificate is what every request pins to and what records must match; Load and Adopt
        // refresh it.
        using (X509Certificate2 cert = new X509Certificate2(certificatePath)) certificate = cert.RawData;
    }

    void Load()
    {
        ReadCertificate();
        // With no record file, credentials stays null, and Initialize then checks whether the
        // service still needs first-time setup.
        if (!File.Exists(storePath)) return;
        try
        {
            byte[] secret = ProtectedStore.Read(storePath, 32768);
            try { credentials = json.Deserialize<Credentials>(Encoding.UTF8.GetString(secret)); }
            finally { Array.Clear(secret, 0, secret.Length); }
            Validate(credentials);
            // A record made for a different certificate is rejected, so its password is never sent
            // to another service.
            if (credentials.Certificate != Convert.ToBase64String(certificate)) throw new InvalidDataException("本机串流证书已改变。为避免把密码交给错误服务，已停止连接；请从诊断核对旧配置，不要清空手机素材。");
        }
        catch (Exception e) { credentials = null; throw new AccountRecoveryException(e); }
    }

    static void Validate(Credentials value)
    {
        // The username may not contain ':' because Basic authentication joins username and
        // password with a colon; the limits are 128 and 512 characters.
        if (value == null || String.IsNullOrWhiteSpace(value.Username) || value.Username.Contains(":") || value.Username.Length > 128
            || String.IsNullOrEmpty(value.Password) || value.Password.Length > 512 || String.IsNullOrEmpty(value.Certificate))
            throw new InvalidDataException("本机管理账号记录不完整，已停止使用这份记录。");
    }

    void Save(Credentials value)
    {
        Validate(value);
        string directory = Path.GetDirectoryName(storePath);
        if (!Directory.Exists(directory)) Ink.Security.ProtectedStore.CreateDirectory(directory);
        byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(value));
        try { Ink.Security.ProtectedStore.Write(storePath, bytes, File.Exists(storePath)); }
        finally { Array.Clear(bytes, 0, bytes.Length); }
        // credentials changes only after the write has succeeded.
        credentials = value;
    }

    Reply Request(string method, string path, object payload = null, Credentials auth = null)
    {
        // Sets the process-wide protocol to TLS 1.2 before every request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest http = (HttpWebRequest)WebRequest.Create(baseUrl + path);
        // Redirects are not followed, so a 307 reaches the caller with its Location for the
        // /welcome check.
        http.Method = method; http.Proxy = null; http.AllowAutoRedirect = false;
        http.Timeout = 5000; http.ReadWriteTimeout = 5000; http.KeepAlive = false;
        http.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            // Trust rests only on the pinned bytes: a matching certificate is accepted despite
            // chain or name errors, and any other one fails the handshake.
            return CertificateMatches(certificate, cert);
        };
        http.Headers["Origin"] = baseUrl;
        if (auth != null)
            http.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(auth.Username + ":" + auth.Password));
        if (payload != null)
        {
            http.ContentType = "application/json";
            byte[] body = Encoding.UTF8.GetBytes(json.Serialize(payload));
            http.ContentLength = body.Length;
            try { using (Stream stream = http.GetRequestStream()) stream.Write(body, 0, body.Length); }
            finally { Array.Clear(body, 0, body.Length); }
        }
        HttpWebResponse response;
        try { response = (HttpWebResponse)http.GetResponse(); }
        catch (WebException e)
        {
            // Error status codes still yield a response and come back as a Reply; only failures
            // with no response, such as a refused connection or failed pinning, throw.
            response = e.Response as HttpWebResponse;
            if (response == null) throw new IOException("无法安全访问本机 INK 管理服务。请确认服务已启动、端口未被其他软件占用。", e);
        }
        using (response)
        using (Stream stream = response.GetResponseStream())
        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
        {
            StringBuilder builder = new StringBuilder();
            char[] chunk = new char[4096]; int read;
            while ((read = reader.Read(chunk, 0, chunk.Length)) > 0)
            {
                // Reading stops with an error once the body would pass 1,048,576 characters.
                if (builder.Length + read > 1024 * 1024) throw new InvalidDataException("管理服务回复过大，已停止处理。");
                builder.Append(chunk, 0, read);
            }
            return new Reply { Code = (int)response.StatusCode, Body = builder.ToString(), Location = response.Headers["Location"] };
        }
    }

    Dictionary<string, object> Object(Reply reply)
    {
        // Only 200 is accepted; 401, 307 and other codes become an IOException here, so callers
        // test those codes before calling Object.
        if (reply.Code != 200)
            throw new IOException("本机管理操作未完成（HTTP " + reply.Code + "）。未取消账号验证。");
        return json.Deserialize<Dictionary<string, object>>(reply.Body);
    }

    internal static bool Succeeded(Dictionary<string, object> value)
    {
        object status;
        // True only for a JSON boolean status of true; a string "true" or a missing key counts as
        // failure.
        return value != null && value.TryGetValue("status", out status) && status is bool && (bool)status;
    }

    void BackupRecord()
    {
        // Each backup goes to a new recovery-<guid> folder beside the record, and the copy never
        // overwrites.
        string folder = Path.Combine(Path.GetDirectoryName(storePath), "recovery-" + Guid.NewGuid().ToString("N"));
        Ink.Security.ProtectedStore.CreateDirectory(folder);
        File.Copy(storePath, Path.Combine(folder, "account.dpapi"), false);
    }

    static DirectoryInfo[] RecentDirectories(string directory)
    {
        try
        {
            // Returns the 64 newest subfolders by last write time; an unreadable folder yields an
            // empty list instead of an error.
            return new DirectoryInfo(directory).GetDirectories()
                .OrderByDescending(delegate(DirectoryInfo d) { return d.LastWriteTimeUtc; })
                .Take(64).ToArray();
        }
        catch (IOException) { return new DirectoryInfo[0]; }
        catch (UnauthorizedAccessException) { return new DirectoryInfo[0]; }
    }

    static bool PlainRecoveryPath(string path)
    {
        try
        {
            string current = Path.GetFullPath(path);
            // Walks from the path up to the drive root and rejects it if any level is a reparse
            // point; a missing path throws inside and also gives false.
            while (!String.IsNullOrEmpty(current))
            {
                FileAttributes attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0) return false;
                current = Path.GetDirectoryName(current);
            }
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    IEnumerable<string> RecordsIn(string directory, bool includeCurrent)
    {
        if (!Directory.Exists(directory)) yield break;
        if (!PlainRecoveryPath(directory)) yield break;
        // The order sets priority: the current record (only for other installs), the .verified
        // copy, the .previous copy, then up to 16 of the newest recovery folders.
        if (includeCurrent) yield return Path.Combine(directory, "account.dpapi");
        yield return Path.Combine(directory, "account.dpapi.verified");
        yield return Path.Combine(directory, "account.dpapi.previous");
        foreach (DirectoryInfo d in RecentDirectories(directory).Where(delegate(DirectoryInfo item) { return item.Name.StartsWith("recovery-", StringComparison.OrdinalIgnoreCase); }).Take(16))
            yield return Path.Combine(d.FullName, "account.dpapi");
    }

    bool MatchingInstall(string directory)
    {
        try
        {
            if (!PlainRecoveryPath(directory)) return false;
            string leaf = Path.GetFileName(directory);
            // Folders named as legacy backups, saved data or upgrades skip the manifest check; any
            // other sibling must have a manifest whose productId matches.
            if (!leaf.StartsWith("INK-LegacyBackup-", StringComparison.OrdinalIgnoreCase)
                && !leaf.StartsWith("INK-SavedData-", StringComparison.OrdinalIgnoreCase)
                && !leaf.StartsWith("upgrade-", StringComparison.OrdinalIgnoreCase))
            {
                string manifest = Path.Combine(directory, "manifest.json");
                if (!File.Exists(manifest) || !PlainRecoveryPath(manifest) || new FileInfo(manifest).Length > 128 * 1024) return false;
                Dictionary<string, object> value = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(manifest));
                object product;
                if (value == null || !value.TryGetValue("productId", out product) || Convert.ToString(product) != InkOnlineClient.Product) return false;
            }
            string candidateCertificate = Path.Combine(directory, "stream\\config\\credentials\\cacert.pem");
            // A sibling qualifies only if its own cacert.pem has exactly the same bytes as this
            // install's certificate.
            if (!File.Exists(candidateCertificate) || !PlainRecoveryPath(candidateCertificate) || new FileInfo(candidateCertificate).Length > 64 * 1024) return false;
            using (X509Certificate2 candidate = new X509Certificate2(candidateCertificate))
                return CertificateMatches(certificate, candidate);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (CryptographicException) { return false; }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    IEnumerable<string> RecoveryRecords()
    {
        // Searches its own folder first, leaving out the current record that just failed, then
        // matching sibling installs beside rootPath, newest first.
        foreach (string path in RecordsIn(Path.GetDirectoryName(storePath), false)) yield return path;
        string parent = Path.GetDirectoryName(rootPath);
        if (String.IsNullOrEmpty(parent)) yield break;
        foreach (DirectoryInfo d in RecentDirectories(parent))
            if (!String.Equals(d.FullName, rootPath, StringComparison.OrdinalIgnoreCase) && MatchingInstall(d.FullName))
                foreach (string path in RecordsIn(Path.Combine(d.FullName, "local-admin"), true)) yield return path;
    }

    bool TryReadRecovery(string path, out Credentials saved)
    {
        saved = null;
        try
        {
            if (!File.Exists(path) || !PlainRecoveryPath(path)) return false;
            byte[] secret = Ink.Security.ProtectedStore.Read(path, 32768);
            try { saved = json.Deserialize<Credentials>(Encoding.UTF8.GetString(secret)); }
            finally { Array.Clear(secret, 0, secret.Length); }
            Validate(saved);
            // A valid record made for another certificate returns false, although saved stays set.
            return saved.Certificate == Convert.ToBase64String(certificate);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (CryptographicException) { return false; }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    bool RecoverSavedRecord(out Reply verified)
    {
        verified = null;
        int checking = 0;
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in RecoveryRecords())
        {
            Credentials recovered;
            // seen drops duplicate paths; only readable records that match the certificate count
            // toward the limit.
            if (!seen.Add(path) || !TryReadRecovery(path, out recovered)) continue;
            // At most 16 records are tried against the service, which bounds the number of
            // requests.
            if (++checking > 16) break;
            Reply reply = Request("GET", "/api/clients/list", null, recovered);
            // 只有当前账号被拒绝时才尝试备份；网络故障或证书不匹配直接报告，不反复循环。
            if (reply.Code == 401) continue;
            // Object throws on any code other than 200, so a 500, for example, ends the whole
            // recovery with an IOException.
            if (!Succeeded(Object(reply))) continue;
            // The current record, if any, is copied to a recovery folder before the recovered one
            // replaces it.
            if (File.Exists(storePath)) BackupRecord();
            Save(recovered);
            verified = reply;
            return true;
        }
        return false;
    }

    // 只保存刚刚通过的同一组账号。
    void PreserveVerifiedRecord()
    {
        try
        {
            string verified = storePath + ".verified";
            Credentials saved;
            // The .verified copy is rewritten only when its username or password differs from the
            // ones just verified; errors are swallowed so a failed copy never undoes the
            // verification.
            if (TryReadRecovery(verified, out saved) && saved.Username == credentials.Username && saved.Password == credentials.Password) return;
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(credentials));
            try { Ink.Security.ProtectedStore.Write(verified, bytes, File.Exists(verified)); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (CryptographicException) { }
    }

    // 保存密钥只有在管理服务实际验证通过后才算可用，避免失效记录反复导致配对失败。
    public void Initialize()
    {
        Ready = false;
        credentials = null;
        Reply verified = null;
        try { Load(); }
        catch (AccountRecoveryException)
        {
            // 当前文件损坏时尝试已保存的旧记录和完整备份。不会把旧证书伪装成新证书，
            // 也不会修改旧证书指向的安装目录。
            if (!RecoverSavedRecord(out verified)) throw;
        }
        // Without recovery, the current credentials are checked; they may be null, which sends the
        // request without authentication.
        if (verified == null) verified = Request("GET", "/api/clients/list", null, credentials);
        // A 307 to /welcome means the service has no account yet; the account is saved to disk
        // before it is sent to the service.
        if (verified.Code == 307 && verified.Location == "/welcome")
        {
            // An existing record is reused, so the password stays the one already on disk;
            // otherwise a new "ink" account gets a random password.
            if (credentials == null) Save(new Credentials { Username = "ink", Password = NewPassword(), Certificate = Convert.ToBase64String(certificate) });
            if (!Succeeded(Object(Request("POST", "/api/password", new
            {
                newUsername = credentials.Username,
                password = credentials.Password, confirmNewPassword = credentials.Password
            }, credentials)))) throw new IOException("本机账号初始化未完成，请重新连接；不会使用通用默认密码。");
            verified = Request("GET", "/api/clients/list", null, credentials);
        }
        // A 401 triggers recovery; if no saved record verifies, the caller gets
        // ExistingAccountException.
        if (verified.Code == 401 && !RecoverSavedRecord(out verified))
        {
            throw new ExistingAccountException();
        }
        // Any remaining non-200 code throws inside Object; Ready is set only after a successful
        // list.
        if (!Succeeded(Object(verified))) throw new IOException("本机账号未验证成功。");
        Ready = true;
        PreserveVerifiedRecord();
    }

    public void Adopt(string username, string password)
    {
        // Ready stays false until the end, so a failed adoption leaves the object unusable until
        // Initialize or Adopt succeeds.
        Ready = false;
        ReadCertificate();
        Credentials candidate = new Credentials { Username = username, Password = password, Certificate = Convert.ToBase64String(certificate) };
        Validate(candidate);
        Reply reply = Request("GET", "/api/clients/list", null, candidate);
        // A wrong password leaves the stored record untouched; it is backed up and replaced only
        // after the new account is verified.
        if (reply.Code == 401) throw new IOException("账号或密码不正确。旧账号、手机配对均未改动。");
        if (!Succeeded(Object(reply))) throw new IOException("账号验证未完成。");
        if (File.Exists(storePath)) BackupRecord();
        Save(candidate);
        Ready = true;
        PreserveVerifiedRecord();
    }

    void Require() { if (!Ready) throw new InvalidOperationException("请先连接并完成本机账号初始化。"); }

    public List<Client> Clients()
    {
        Require();
        Dictionary<string, object> reply = Object(Request("GET", "/api/clients/list", null, credentials));
        if (!Succeeded(reply)) throw new IOException("未取得手机配对状态。");
        List<Client> result = new List<Client>();
        object value;
        // named_certs must be an array, and each entry needs uuid and name keys, or the indexer
        // throws KeyNotFoundException.
        if (!reply.TryGetValue("named_certs", out value) || !(value is IEnumerable))
            throw new InvalidDataException("配对列表格式不正确。");
        foreach (object item in (IEnumerable)value)
        {
            Dictionary<string, object> c = item as Dictionary<string, object>;
            if (c == null) throw new InvalidDataException("手机记录格式不正确。");
            // enabled counts as false when the key is absent.
            result.Add(new Client { Id = Convert.ToString(c["uuid"]), Name = Convert.ToString(c["name"]), Enabled = c.ContainsKey("enabled") && Convert.ToBoolean(c["enabled"]) });
        }
        return result;
    }

    public bool Pair(string pin)
    {
        Require();
        if (!ValidPin(pin)) throw new ArgumentException("请输入手机当前显示的四位数字配对码。");
        // The phone is registered under the fixed name "INK 手机", and the result is the service's
        // status flag.
        return Succeeded(Object(Request("POST", "/api/pin", new { pin = pin, name = "INK 手机" }, credentials)));
    }

    public void Remove(Client client)
    {
        Require();
        if (client == null || String.IsNullOrEmpty(client.Id)) throw new ArgumentException("请选择要解除配对的手机。");
        // Unpairs by uuid; a false status is reported as an error that asks the user to refresh
        // the list.
        if (!Succeeded(Object(Request("POST", "/api/clients/unpair", new { uuid = client.Id }, credentials))))
            throw new IOException("解除配对未完成，请刷新列表。");
    }
}
