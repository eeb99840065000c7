using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

// The signed update offered by the online service (InkOnlineClient.ParseUpdate).
sealed class InkOnlineUpdate
{
    internal int Sequence;
    internal long Size;
    internal Uri Url;
    internal string Hash;
    internal string Version;
    internal byte[] SignedEnvelope;
}

sealed class InkOnlineUpdateQuery
{
    internal string Status;
    internal InkOnlineUpdate Update;
}

sealed class InkUpdateProgress
{
    internal string Stage;
    internal long Downloaded;
    internal long Total;
    internal double BytesPerSecond;
    internal int Retry;
    internal string Reason;
    internal int WaitSeconds;

    /// <summary>
    /// Clamped to 0..100, and 0 while Total is unknown or zero. Integer division truncates, so 30
    /// MB of 120 MB gives 25, and 1 byte of 3 gives 33.
    /// </summary>
    internal int Percent { get { return Total <= 0 ? 0 : (int)Math.Max(0, Math.Min(100, Downloaded * 100 / Total)); } }

    internal string Description
    {
        get
        {
            // Shown in units of 1048576 bytes with one decimal place, so 5,242,880 bytes reads
            // "5.0".
            string amount = (Downloaded / 1048576.0).ToString("0.0") + " / " + (Total / 1048576.0).ToString("0.0") + " MB";
            if (Stage == "retry") return Reason + "，" + WaitSeconds + " 秒后第 " + Retry + " 次重试（" + amount + "）。";
            if (Stage == "verify") return "下载完成，正在校验更新包…";
            if (Stage == "ready") return "更新包已下载并校验通过。";
            return "正在下载更新：" + Percent + "%（" + amount + (BytesPerSecond > 0 ? "，" + (BytesPerSecond / 1048576.0).ToString("0.0") + " MB/s" : "") + "）";
        }
    }
}

sealed class InkUpdateDownloadFailure : Exception
{
    internal string UserMessage { get { return Message; } }
    internal InkUpdateDownloadFailure(string message, Exception inner) : base(message, inner) { }
}

static class InkProduct
{
    internal static string ReleaseLabel { get { return "INK " + typeof(InkProduct).Assembly.GetName().Version.ToString(3); } }
}

// The online profile: endpoint, licence key and update key (each with its key id), read from online-profile.json beside INK.exe.
static class InkOnlineTrust
{
    internal static string ProfilePath { get { return Path.Combine(Paths.Root, "online-profile.json"); } }

    internal static InkOnlineClient Create()
    {
        // No profile file means no online client, so callers must handle null. A missing field
        // throws KeyNotFoundException and a wrong type throws InvalidCastException.
        if (!File.Exists(ProfilePath)) return null;
        Dictionary<string, object> profile = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(ProfilePath));
        return new InkOnlineClient(new Uri((string)profile["endpoint"]), Key(profile["key"]), (string)profile["key_id"], null, Key(profile["update_key"]), (string)profile["update_key_id"]);
    }

    static RSAParameters Key(object value)
    {
        Dictionary<string, object> key = (Dictionary<string, object>)value;
        return new RSAParameters { Modulus = Convert.FromBase64String((string)key["modulus"]), Exponent = Convert.FromBase64String((string)key["exponent"]) };
    }
}

static class InkOnlineFailure
{
    /// <summary>
    /// AggregateException wrappers are peeled off first, so a failure from a Task is classified by
    /// its real cause. The order of the checks matters: timeouts and HTTP error statuses are
    /// matched before the catch-all network bucket.
    /// </summary>
    internal static string Classify(Exception error)
    {
        while (error is AggregateException && error.InnerException != null) error = error.InnerException;
        WebException web = error as WebException;
        if (error is TimeoutException || (web != null && web.Status == WebExceptionStatus.Timeout)) return "timeout";
        if (web != null && web.Status == WebExceptionStatus.ProtocolError) return "refused";
        if (error is CryptographicException || error is InvalidDataException || error is FormatException || error is ArgumentException) return "invalid";
        // Any WebException not already matched as a timeout or protocol error lands here.
        if (web != null || error is SocketException || error is AuthenticationException || error.InnerException is SocketException) return "network";
        return "unknown";
    }

    internal static string Describe(string code)
    {
        switch (code)
        {
            case "network": return "无法连接激活服务，请检查网络后重试。";
            case "timeout": return "激活服务响应超时，请稍后重试。";
            case "refused": return "激活服务暂时拒绝了请求，请稍后重试。";
            case "invalid": return "服务返回的数据或签名校验未通过，已拒绝使用。";
            default: return "核验暂时未完成，请稍后重试。";
        }
    }
}

// The default transport: HTTPS only, certificate validation left to the platform.
sealed class InkHttpsTransport : IInkOnlineTransport, IInkResumableTransport
{
    const int JsonLimit = 512 * 1024;

    static HttpWebRequest Request(Uri uri, CancellationToken cancel)
    {
        InkOnlineClient.RequireHttps(uri);
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
        // Redirects are not followed, so the RequireHttps check above covers every address
        // actually contacted. Connect and each read or write time out after 30 s.
        request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.AllowAutoRedirect = false;
        // Aborting the request makes a blocked GetResponse or Read throw, which is how
        // cancellation interrupts a stalled transfer.
        cancel.Register(request.Abort);
        return request;
    }

    public byte[] Json(Uri uri, byte[] body, CancellationToken cancel)
    {
        HttpWebRequest request = Request(uri, cancel);
        request.Accept = "application/json";
        if (body != null)
        {
            request.Method = "POST"; request.ContentType = "application/json"; request.ContentLength = body.Length;
            using (Stream output = request.GetRequestStream()) output.Write(body, 0, body.Length);
        }
        using (MemoryStream buffer = new MemoryStream())
        {
            // JSON replies are capped at 512 KiB. A longer body throws InvalidDataException, which
            // Classify reports as "invalid".
            Copy(request, buffer, 0, JsonLimit, null, cancel);
            return buffer.ToArray();
        }
    }

    public void Download(Uri uri, Stream target, long limit, Action<long> progress, CancellationToken cancel)
    {
        target.SetLength(0);
        Copy(Request(uri, cancel), target, 0, limit, progress, cancel);
    }

    public void DownloadRange(Uri uri, Stream target, long size, long offset, Action<long> progress, CancellationToken cancel)
    {
        HttpWebRequest request = Request(uri, cancel);
        // A Range header is sent only when resuming. An offset of 0 requests the whole body.
        if (offset > 0) request.AddRange(offset);
        Copy(request, target, offset, size, progress, cancel);
    }

    static void Copy(HttpWebRequest request, Stream target, long offset, long limit, Action<long> progress, CancellationToken cancel)
    {
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (Stream input = response.GetResponseStream())
        {
            // A server that ignores Range replies 200 with the full body. Restarting at 0 then
            // keeps the bytes already stored from being written twice.
            if (offset > 0 && response.StatusCode != HttpStatusCode.PartialContent) offset = 0;
            // Any bytes beyond the resume point from an earlier attempt are dropped before
            // writing.
            target.SetLength(offset); target.Position = offset;
            byte[] buffer = new byte[81920];
            long written = offset;
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancel.ThrowIfCancellationRequested();
                // The limit counts the absolute file position, including the resumed offset. With
                // limit 100 and offset 60, a 41-byte chunk throws before anything is written.
                if (written + read > limit) throw new InvalidDataException("服务响应超过预期大小。");
                target.Write(buffer, 0, read); written += read;
                // Progress reports the absolute byte count, so a resumed download starts at its
                // offset rather than at 0.
                if (progress != null) progress(written);
            }
        }
    }
}
