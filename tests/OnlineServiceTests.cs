/*
 * Runs InkOnlineClient against the stub server that OnlineStubFixture hosts. Each test gets its
 * client through the fixture's profile lookup. Publish writes an installer file of random bytes
 * and announces it on the stub. The tests then check update queries, resumed and verified
 * downloads, a refused activation, and how failures are classified. xUnit shares one fixture
 * across the class, so each test publishes what it depends on instead of relying on earlier state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using Ink.Security;
using Xunit;

public class OnlineServiceTests : IClassFixture<OnlineStubFixture>
{
    private readonly OnlineStubFixture online;
    public OnlineServiceTests(OnlineStubFixture online) { this.online = online; }

    /// <summary>
    /// Seeding Random with the sequence makes the bytes the same for a given sequence. The file is
    /// named after the sequence and published as version "0.5.&lt;sequence&gt;".
    /// </summary>
    private string Publish(int sequence, int size)
    {
        string file = Path.Combine(online.Folder, "INK-Setup-" + sequence + ".exe");
        byte[] data = new byte[size];
        new Random(sequence).NextBytes(data);
        File.WriteAllBytes(file, data);
        online.Stub.Publish(file, sequence, "0.5." + sequence);
        return file;
    }

    [Fact]
    public void CreateReturnsNullWithoutProfile()
    {
        // No profile file may exist at this point, because Client deletes its copy right after
        // creating a client.
        Assert.False(File.Exists(InkOnlineTrust.ProfilePath));
        Assert.Null(InkOnlineTrust.Create());
    }

    [Fact]
    public void UpdateQueryIsUnpublishedCurrentOrAvailable()
    {
        InkOnlineClient client = online.Client();
        // With nothing published, sequence 40 is "unpublished". After 41 is published, asking with
        // 41 is "current", and asking with 40 is "available" with the update's sequence 41 and
        // version "0.5.41".
        online.Stub.Publish(null, 0, null);
        Assert.Equal("unpublished", client.QueryUpdateAsync(40, CancellationToken.None).Result.Status);
        Publish(41, 1000);
        Assert.Equal("current", client.QueryUpdateAsync(41, CancellationToken.None).Result.Status);
        InkOnlineUpdateQuery query = client.QueryUpdateAsync(40, CancellationToken.None).Result;
        Assert.Equal("available", query.Status);
        Assert.Equal(41, query.Update.Sequence);
        Assert.Equal("0.5.41", query.Update.Version);
    }

    [Fact]
    public void DownloadResumesFromThePartialFileAndIsVerified()
    {
        InkOnlineClient client = online.Client();
        string published = Publish(42, 300000);
        InkOnlineUpdate update = client.QueryUpdateAsync(40, CancellationToken.None).Result.Update;
        string cache = TestFolder.Create();
        // The partial file is named from the update's sequence, size and hash, and holds the first
        // 100000 bytes of the published file. The download must resume from it: the first progress
        // report already counts 100000, and the last has stage "ready" at 100 percent.
        string partial = Path.Combine(cache, ".ink-download-" + update.Sequence + "-" + update.Size + "-" + update.Hash + ".part");
        File.WriteAllBytes(partial, File.ReadAllBytes(published).Take(100000).ToArray());
        List<InkUpdateProgress> seen = new List<InkUpdateProgress>();
        string file = client.DownloadWithStatusAsync(update, cache, new SynchronousProgress(seen), CancellationToken.None).Result;
        Assert.Equal(File.ReadAllBytes(published), File.ReadAllBytes(file));
        Assert.Equal(100000, seen.First().Downloaded);
        Assert.Equal("ready", seen.Last().Stage);
        Assert.Equal(100, seen.Last().Percent);
        // Zeros of the right size must fail VerifyDownload, so matching length alone is not
        // enough.
        File.WriteAllBytes(file, new byte[update.Size]);
        Assert.Throws<InvalidDataException>(() => InkOnlineClient.VerifyDownload(update, file));
    }

    [Fact]
    public void ActivationIsRefused()
    {
        InkOnlineClient client = online.Client();
        // WindowsDeviceIdentity.Create stores the key under a user ACL, which Mono lacks: the test builds the identity around a fresh key.
        RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
        // The constructor that takes a key is non-public, so Activator.CreateInstance with
        // NonPublic | Instance is used to call it.
        using (WindowsDeviceIdentity device = (WindowsDeviceIdentity)Activator.CreateInstance(typeof(WindowsDeviceIdentity), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new object[] { key }, null))
        {
            // An activation with a test code must not come back with status "active".
            Dictionary<string, object> reply = client.EntitlementAsync(device, "activate", "INK-TEST-CODE", Guid.NewGuid().ToString("N"), CancellationToken.None).Result;
            Assert.NotEqual("active", InkOnlineClient.Text(reply, "status"));
        }
    }

    [Fact]
    public void FailuresAreClassified()
    {
        InkHttpsTransport transport = new InkHttpsTransport();
        // Port 1 on loopback refuses the connection, which Classify must call "network". A Timeout
        // WebException inside an AggregateException, the way Task.Result wraps errors, must be
        // "timeout".
        Exception refused = Record.Exception(() => transport.Json(new Uri("https://127.0.0.1:1/v1/update"), null, CancellationToken.None));
        Assert.Equal("network", InkOnlineFailure.Classify(refused));
        Assert.Equal("timeout", InkOnlineFailure.Classify(new AggregateException(new WebException("timeout", WebExceptionStatus.Timeout))));
        InkOnlineClient client = online.Client();
        Publish(43, 10);
        byte[] envelope = transport.Json(new Uri("https://127.0.0.1:" + online.Port + "/v1/update"), null, CancellationToken.None);
        Dictionary<string, object> answer = InkOnlineClient.Decode(envelope);
        // The token has two dot-separated parts, the second a Base64 signature. Flipping one bit
        // of its sixth byte and re-encoding the answer must make ParseUpdate throw a
        // CryptographicException, classified "invalid". The descriptions for "network" and
        // "invalid" must also differ.
        string[] token = ((string)answer["token"]).Split('.');
        byte[] signature = Convert.FromBase64String(token[1]); signature[5] ^= 1;
        answer["token"] = token[0] + "." + Convert.ToBase64String(signature);
        Exception bad = Record.Exception(() => client.ParseUpdate(InkOnlineClient.Encode(answer), 1));
        Assert.IsAssignableFrom<CryptographicException>(bad);
        Assert.Equal("invalid", InkOnlineFailure.Classify(bad));
        Assert.NotEqual(InkOnlineFailure.Describe("network"), InkOnlineFailure.Describe("invalid"));
    }

    /// <summary>
    /// Adds each report straight to the list under a lock on the reporting thread.
    /// Progress&lt;T&gt; posts reports through a synchronization context instead, so with it the
    /// list could still be filling after the task's Result returns.
    /// </summary>
    private sealed class SynchronousProgress : IProgress<InkUpdateProgress>
    {
        private readonly List<InkUpdateProgress> seen;
        internal SynchronousProgress(List<InkUpdateProgress> target) { seen = target; }
        public void Report(InkUpdateProgress value) { lock (seen) seen.Add(value); }
    }
}
