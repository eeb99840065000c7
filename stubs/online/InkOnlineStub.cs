// STAND-IN for the online licence and update server, for this machine only (loopback HTTPS).
// It never grants a licence: v1/challenge and v1/complete refuse every activation and refresh,
// v1/status answers "unchanged". v1/update answers "unpublished", or, with --publish, a manifest
// signed by the stub's own update key (never the licence key); files/<name> serves that file with ranges.
// On start it writes online-profile.json (endpoint and public keys) into the given assistant folder.
//   mono InkOnlineStub.exe <port> <assistant folder> [--publish <file> <desktopSequence> <version>]
// The TLS certificate is a self-signed one made with openssl beside the profile (ink-stub-tls.pfx).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal sealed class InkOnlineStub
{
    private readonly RSACryptoServiceProvider licenceKey = new RSACryptoServiceProvider(2048), updateKey = new RSACryptoServiceProvider(2048);
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly X509Certificate2 certificate;
    private readonly TcpListener listener;
    private readonly int port;
    private string published, publishedVersion;
    private long publishedSequence;

    internal InkOnlineStub(int port, string folder)
    {
        this.port = port;
        certificate = Certificate(folder);
        listener = new TcpListener(IPAddress.Loopback, port);
        File.WriteAllText(Path.Combine(folder, "online-profile.json"), json.Serialize(new Dictionary<string, object> {
            { "endpoint", "https://127.0.0.1:" + port + "/" },
            { "key_id", "stub-licence" }, { "key", PublicKey(licenceKey) },
            { "update_key_id", "stub-update" }, { "update_key", PublicKey(updateKey) } }));
    }

    internal X509Certificate2 TlsCertificate { get { return certificate; } }

    internal void Publish(string file, long sequence, string version) { published = file; publishedSequence = sequence; publishedVersion = version; }

    private static Dictionary<string, object> PublicKey(RSA key)
    {
        RSAParameters value = key.ExportParameters(false);
        return new Dictionary<string, object> { { "modulus", Convert.ToBase64String(value.Modulus) }, { "exponent", Convert.ToBase64String(value.Exponent) } };
    }

    private static X509Certificate2 Certificate(string folder)
    {
        string key = Path.Combine(folder, "ink-stub-tls.key"), cert = Path.Combine(folder, "ink-stub-tls.crt"), pfx = Path.Combine(folder, "ink-stub-tls.pfx");
        if (!File.Exists(pfx))
        {
            Openssl("req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=127.0.0.1 -keyout \"" + key + "\" -out \"" + cert + "\"");
            Openssl("pkcs12 -export -passout pass:ink -inkey \"" + key + "\" -in \"" + cert + "\" -out \"" + pfx + "\" -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
        }
        return new X509Certificate2(pfx, "ink");
    }

    private static void Openssl(string arguments)
    {
        using (Process process = Process.Start(new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true }))
        {
            process.StandardError.ReadToEnd(); process.WaitForExit();
            if (process.ExitCode != 0) throw new IOException("openssl " + arguments.Split(' ')[0] + " failed");
        }
    }

    internal void Start()
    {
        listener.Start();
        new Thread(delegate () {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); } catch (SocketException) { return; } catch (ObjectDisposedException) { return; }
                ThreadPool.QueueUserWorkItem(delegate { using (client) try { Serve(client); } catch (IOException) { } catch (AuthenticationException) { } });
            }
        }) { IsBackground = true }.Start();
    }

    internal void Stop() { listener.Stop(); }

    private void Serve(TcpClient client)
    {
        using (SslStream tls = new SslStream(client.GetStream()))
        {
            tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
            string[] request = ReadLine(tls).Split(' ');
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string line = ReadLine(tls); line.Length > 0; line = ReadLine(tls)) headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
            string length;
            byte[] body = new byte[headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
            for (int read = 0; read < body.Length;) read += tls.Read(body, read, body.Length - read);
            string path = request[1];
            if (path == "/v1/update") Reply(tls, 200, UpdateAnswer());
            else if (path == "/v1/challenge") Reply(tls, 200, new Dictionary<string, object> { { "challenge_id", Guid.NewGuid().ToString("N") }, { "challenge", Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray()) } });
            else if (path == "/v1/complete") Reply(tls, 200, new Dictionary<string, object> { { "status", "free" } });
            else if (path == "/v1/status") Reply(tls, 200, new Dictionary<string, object> { { "status", "unchanged" } });
            else if (published != null && path == "/files/" + Path.GetFileName(published)) SendFile(tls, headers);
            else Reply(tls, 404, new Dictionary<string, object> { { "status", "not_found" } });
        }
    }

    private Dictionary<string, object> UpdateAnswer()
    {
        if (published == null) return new Dictionary<string, object> { { "status", "unpublished" } };
        string hash;
        using (SHA256 sha = SHA256.Create()) using (FileStream input = File.OpenRead(published)) hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
        byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> {
            { "v", 1 }, { "kind", "update" }, { "aud", "INK.Desktop.Windows" }, { "key_id", "stub-update" },
            { "desktop_sequence", publishedSequence }, { "version", publishedVersion },
            { "url", "https://127.0.0.1:" + port + "/files/" + Path.GetFileName(published) }, { "sha256", hash },
            { "size", new FileInfo(published).Length }, { "published_at", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds } }));
        byte[] signature = updateKey.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
        return new Dictionary<string, object> { { "status", "available" }, { "token", Convert.ToBase64String(payload) + "." + Convert.ToBase64String(signature) } };
    }

    private void SendFile(Stream tls, Dictionary<string, string> headers)
    {
        byte[] data = File.ReadAllBytes(published);
        string range;
        long start = headers.TryGetValue("Range", out range) && range.StartsWith("bytes=") ? long.Parse(range.Substring(6).TrimEnd('-').Split('-')[0]) : 0;
        string head = (start > 0 ? "HTTP/1.1 206 Partial Content\r\nContent-Range: bytes " + start + "-" + (data.Length - 1) + "/" + data.Length : "HTTP/1.1 200 OK")
            + "\r\nContent-Type: application/octet-stream\r\nContent-Length: " + (data.Length - start) + "\r\nConnection: close\r\n\r\n";
        byte[] bytes = Encoding.ASCII.GetBytes(head);
        tls.Write(bytes, 0, bytes.Length); tls.Write(data, (int)start, (int)(data.Length - start)); tls.Flush();
    }

    private void Reply(Stream tls, int code, object value)
    {
        byte[] body = Encoding.UTF8.GetBytes(json.Serialize(value));
        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + code + (code == 200 ? " OK" : " Not Found") + "\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
        tls.Write(head, 0, head.Length); tls.Write(body, 0, body.Length); tls.Flush();
    }

    private static string ReadLine(Stream input)
    {
        StringBuilder line = new StringBuilder();
        for (int b = input.ReadByte(); b >= 0 && b != '\n'; b = input.ReadByte()) if (b != '\r') line.Append((char)b);
        return line.ToString();
    }

    private static int Main(string[] args)
    {
        if (args.Length != 2 && args.Length != 6) { Console.Error.WriteLine("usage: InkOnlineStub.exe <port> <assistant folder> [--publish <file> <desktopSequence> <version>]"); return 2; }
        InkOnlineStub stub = new InkOnlineStub(int.Parse(args[0]), args[1]);
        if (args.Length == 6) stub.Publish(Path.GetFullPath(args[3]), long.Parse(args[4]), args[5]);
        stub.Start();
        Console.WriteLine("INK online stand-in on https://127.0.0.1:" + args[0] + "/ (certificate " + stub.TlsCertificate.Thumbprint + ")");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
