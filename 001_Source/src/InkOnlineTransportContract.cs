/*
 * Declares the transport contracts the online client uses: a JSON exchange, a size-limited
 * download with progress and cancellation, an optional ranged download for resuming, and a pinned
 * SHA-256 hex constant.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using Ink.Security;

internal interface IInkOnlineTransport {
    byte[] Json(Uri uri, byte[] body, CancellationToken cancel);
    void Download(Uri uri, Stream target, long limit, Action<long> progress, CancellationToken cancel);
}

internal interface IInkResumableTransport {
    void DownloadRange(Uri uri, Stream target, long size, long offset, Action<long> progress, CancellationToken cancel);
}

internal static class InkReleaseTrust {
    public const string GateSha256 = "8022F001F5785167C8EA067EF7C76EB136E6AC33A0D9D59B5E748EB9B0B8BD20";
}
