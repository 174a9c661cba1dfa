using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GalveVik.Protocol;

namespace GalveVik.Tests.Gateway;

/// <summary>The built gateway started as a user does, on a free loopback port with a test pfx.</summary>
public sealed class GatewayProcess : IDisposable
{
    public static readonly string DiagLog = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalveVik", "gateway-startup.log");
    public static readonly string LoggingJson = Path.Combine(Path.GetDirectoryName(DiagLog)!, "logging.json");

    private static readonly X509Certificate2 Cert = TestSupport.SelfSigned("gateway");
    public static string Thumbprint => Cert.GetCertHashString(HashAlgorithmName.SHA256);

    public Process Process { get; }
    public int Port { get; }

    public GatewayProcess()
    {
        Port = TestSupport.FreePort();
        var pfx = Path.Combine(TestSupport.TempDir(), "gateway.pfx");
        File.WriteAllBytes(pfx, Cert.Export(X509ContentType.Pfx, "segredo"));
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "GalveVik.Gateway.dll"), "--port", Port.ToString(), "--tls-pfx", pfx, "--tls-pfx-pwd", "segredo" })
            psi.ArgumentList.Add(a);
        Process = Process.Start(psi)!;
        Process.OutputDataReceived += (_, _) => { };
        Process.ErrorDataReceived += (_, _) => { };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
        var until = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try { if (Client().ListAsync().Result.Ok) break; }
            catch when (DateTime.UtcNow < until && !Process.HasExited) { Thread.Sleep(200); }
        }
    }

    public RegistryClient Client() => new("127.0.0.1", Port, Thumbprint);

    /// <summary>A raw gateway connection that opened with the given tag and id.</summary>
    public SslStream Open(char tag, string id)
    {
        var tcp = new TcpClient("127.0.0.1", Port);
        var ssl = new SslStream(tcp.GetStream(), false, (_, cert, _, _) => cert != null && EndToEnd.Thumbprint(cert) == Thumbprint);
        ssl.AuthenticateAsClient("127.0.0.1");
        var head = new byte[65];
        head[0] = (byte)tag;
        Encoding.UTF8.GetBytes(id).CopyTo(head, 1);
        ssl.Write(head);
        ssl.Flush();
        return ssl;
    }

    /// <summary>One registry exchange with a hand-written body.</summary>
    public RegistryResponse Raw(string json)
    {
        using var ssl = Open('R', "");
        var body = Encoding.UTF8.GetBytes(json);
        var len = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(len, (uint)body.Length);
        ssl.Write(len);
        ssl.Write(body);
        ssl.ReadExactly(len);
        var resp = new byte[BinaryPrimitives.ReadUInt32LittleEndian(len)];
        ssl.ReadExactly(resp);
        return RegistryResponse.TryFromJsonUtf8(resp)!;
    }

    public void Dispose()
    {
        try { Process.Kill(entireProcessTree: true); Process.WaitForExit(5000); } catch { }
    }
}
