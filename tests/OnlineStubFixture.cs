using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

// Starts the online stand-in on a free loopback port and trusts its certificate for this test process only.
public sealed class OnlineStubFixture : IDisposable
{
    internal readonly InkOnlineStub Stub;
    internal readonly string Folder = TestFolder.Create();
    internal readonly int Port;

    public OnlineStubFixture()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped so the stub can bind that
        // number.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        Stub = new InkOnlineStub(Port, Folder);
        string thumbprint = Stub.TlsCertificate.GetCertHashString();
        // The callback is process-wide. Only the stub's certificate, matched by thumbprint,
        // passes, and Dispose removes it again.
        ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => certificate != null && certificate.GetCertHashString() == thumbprint;
        Stub.Start();
    }

    // The assistant's own profile lookup (InkOnlineTrust.Create) over the profile the stand-in wrote.
    internal InkOnlineClient Client()
    {
        // The profile is deleted in the finally so tests that expect no profile still see none,
        // even if Create throws.
        File.Copy(Path.Combine(Folder, "online-profile.json"), InkOnlineTrust.ProfilePath, true);
        try { return InkOnlineTrust.Create(); }
        finally { File.Delete(InkOnlineTrust.ProfilePath); }
    }

    public void Dispose() { Stub.Stop(); ServicePointManager.ServerCertificateValidationCallback = null; }
}
