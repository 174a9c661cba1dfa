/*
 * Client side of a registry exchange over TLS. Each public call builds a RegistryRequest, and
 * RoundTripAsync opens a fresh TCP connection, sends a 65-byte tag, a 4-byte little-endian length
 * and the JSON body, reads a reply framed the same way, and then disposes the connection. The only
 * state kept between calls is the host, the port and the optional certificate pin, so one instance
 * can serve repeated calls. Framing and JSON problems come back as a RegistryResponse with Ok
 * false and a Status text, while connect, TLS and I/O failures surface as exceptions.
 */
using System;
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GalveVik.Protocol
{
    public sealed class RegistryClient
    {
        private readonly string _gatewayHost;
        private readonly int _gatewayPort;
        /// <summary>
        /// When set, the server certificate is accepted only if its SHA-256 hash matches this
        /// value, which replaces the usual chain and host-name check. Colons and outer spaces are
        /// ignored, and case does not matter.
        /// </summary>
        private readonly string? _expectedThumbprint;

        public RegistryClient(string gatewayHost, int gatewayPort, string? expectedThumbprint = null)
        {
            _gatewayHost = gatewayHost;
            _gatewayPort = gatewayPort;
            _expectedThumbprint = expectedThumbprint;
        }

        /// <summary>
        /// Only the register call stamps the client clock, in round-trip ISO 8601 form; null
        /// arguments are left out of the JSON entirely.
        /// </summary>
        public async Task<RegistryResponse> RegisterAsync(
            long id, string? tunnelId, string? name, string? role,
            string fingerprint, string thumbprint, CancellationToken cancel = default)
        {
            var req = new RegistryRequest
            {
                Op = RegistryRequest.OpRegister,
                Id = id, TunnelId = tunnelId, Name = name, Role = role,
                Fingerprint = fingerprint, Thumbprint = thumbprint,
                ClientUtc = DateTime.UtcNow.ToString("o"),
            };
            return await RoundTripAsync(req, cancel).ConfigureAwait(false);
        }

        public async Task<RegistryResponse> ResolveAsync(long id, CancellationToken cancel = default)
        {
            // Resolve, heartbeat and unregister send only op and id; the other request fields stay
            // null and are not written.
            var req = new RegistryRequest { Op = RegistryRequest.OpResolve, Id = id };
            return await RoundTripAsync(req, cancel).ConfigureAwait(false);
        }

        public async Task<RegistryResponse> HeartbeatAsync(long id, CancellationToken cancel = default)
        {
            var req = new RegistryRequest { Op = RegistryRequest.OpHeartbeat, Id = id };
            return await RoundTripAsync(req, cancel).ConfigureAwait(false);
        }

        public async Task<RegistryResponse> UnregisterAsync(long id, CancellationToken cancel = default)
        {
            var req = new RegistryRequest { Op = RegistryRequest.OpUnregister, Id = id };
            return await RoundTripAsync(req, cancel).ConfigureAwait(false);
        }

        public async Task<RegistryResponse> ListAsync(CancellationToken cancel = default)
        {
            // Id is a non-nullable long, so the list request still carries "id":0 alongside the
            // op.
            var req = new RegistryRequest { Op = RegistryRequest.OpList };
            return await RoundTripAsync(req, cancel).ConfigureAwait(false);
        }

        private async Task<RegistryResponse> RoundTripAsync(RegistryRequest req, CancellationToken cancel)
        {
            // Both the TcpClient and the SslStream are disposed when the method returns, so every
            // request uses its own connection.
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(_gatewayHost, _gatewayPort, cancel).ConfigureAwait(false);
            // The false flag means that disposing the SslStream also closes the network stream
            // beneath it.
            using var ssl = new SslStream(tcp.GetStream(), false, ValidateCert);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = _gatewayHost,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            }, cancel).ConfigureAwait(false);

            // A fixed 65-byte tag goes out first: the letter R followed by 64 zero bytes.
            var tag = new byte[65];
            tag[0] = (byte)'R';
            await ssl.WriteAsync(tag, cancel).ConfigureAwait(false);

            var body = req.ToJsonUtf8();
            var lenBuf = new byte[4];
            // The length prefix is the byte count of the UTF-8 body, little-endian, so a 300-byte
            // body is sent as 2C 01 00 00.
            BinaryPrimitives.WriteUInt32LittleEndian(lenBuf, (uint)body.Length);
            await ssl.WriteAsync(lenBuf, cancel).ConfigureAwait(false);
            await ssl.WriteAsync(body, cancel).ConfigureAwait(false);
            await ssl.FlushAsync(cancel).ConfigureAwait(false);

            var respLenBuf = new byte[4];
            int read = await ReadExactAsync(ssl, respLenBuf, 4, cancel).ConfigureAwait(false);
            // Fewer than four bytes means the server closed the stream before replying.
            if (read != 4) return new RegistryResponse { Ok = false, Status = "no response from registry" };
            uint respLen = BinaryPrimitives.ReadUInt32LittleEndian(respLenBuf);
            // Zero and anything over 1 MiB (1,048,576 bytes) are rejected before a buffer is
            // allocated from the length.
            if (respLen == 0 || respLen > 1_048_576)
                return new RegistryResponse { Ok = false, Status = $"bad response length {respLen}" };

            var respBuf = new byte[respLen];
            read = await ReadExactAsync(ssl, respBuf, (int)respLen, cancel).ConfigureAwait(false);
            if (read != respLen) return new RegistryResponse { Ok = false, Status = "truncated response" };

            // Invalid JSON, or a JSON null that deserializes to nothing, becomes a failed response
            // rather than a null.
            return RegistryResponse.TryFromJsonUtf8(respBuf) ?? new RegistryResponse { Ok = false, Status = "malformed response" };
        }

        private bool ValidateCert(object? sender, X509Certificate? cert, X509Chain? chain, SslPolicyErrors errors)
        {
            // With no pin configured, the connection succeeds only when normal platform validation
            // reported no errors.
            if (string.IsNullOrEmpty(_expectedThumbprint)) return errors == SslPolicyErrors.None;
            if (cert == null) return false;
            try
            {
                string actual = cert.GetCertHashString(HashAlgorithmName.SHA256);
                // GetCertHashString gives hex digits with no separators, so a pin written as
                // "AB:CD:..." is compared as "ABCD...".
                return string.Equals(actual, _expectedThumbprint.Replace(":", "").Trim(), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads until count bytes arrive or the stream ends, since one ReadAsync may return fewer
        /// bytes. A short total tells the caller the peer closed early.
        /// </summary>
        private static async Task<int> ReadExactAsync(SslStream s, byte[] buf, int count, CancellationToken cancel)
        {
            int total = 0;
            while (total < count)
            {
                int n = await s.ReadAsync(buf.AsMemory(total, count - total), cancel).ConfigureAwait(false);
                if (n == 0) break;
                total += n;
            }
            return total;
        }
    }

    /// <summary>
    /// The client methods in this file always set Op to one of these constants.
    /// </summary>
    public sealed class RegistryRequest
    {
        public const string OpRegister   = "register";
        public const string OpResolve    = "resolve";
        public const string OpHeartbeat  = "heartbeat";
        public const string OpUnregister = "unregister";
        public const string OpList       = "list";

        [JsonPropertyName("op")]          public string Op { get; set; } = "";
        [JsonPropertyName("id")]          public long Id { get; set; }
        [JsonPropertyName("tunnelId")]    public string? TunnelId { get; set; }
        [JsonPropertyName("name")]        public string? Name { get; set; }
        [JsonPropertyName("role")]        public string? Role { get; set; }
        [JsonPropertyName("fingerprint")] public string? Fingerprint { get; set; }
        [JsonPropertyName("thumbprint")]  public string? Thumbprint { get; set; }
        [JsonPropertyName("endpoint")]    public string? Endpoint { get; set; }
        [JsonPropertyName("direct")]      public string? Direct { get; set; }
        /// <summary>
        /// Nullable, so an unset value is left out of the JSON rather than sent as false.
        /// </summary>
        [JsonPropertyName("p2p")]         public bool? P2P { get; set; }
        [JsonPropertyName("e2e")]         public string? E2E { get; set; }
        [JsonPropertyName("clientUtc")]   public string? ClientUtc { get; set; }

        /// <summary>
        /// Only null values are skipped when writing; zero numbers and empty strings are still
        /// sent.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        public byte[] ToJsonUtf8() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

        /// <summary>
        /// Empty input and JSON the serializer rejects give null; only JsonException is caught, so
        /// other failures propagate.
        /// </summary>
        public static RegistryRequest? TryFromJsonUtf8(ReadOnlySpan<byte> utf8)
        {
            if (utf8.IsEmpty) return null;
            try { return JsonSerializer.Deserialize<RegistryRequest>(utf8, Json); }
            catch (JsonException) { return null; }
        }
    }

    public sealed class RegistryResponse
    {
        [JsonPropertyName("ok")]          public bool Ok { get; set; }
        [JsonPropertyName("status")]      public string? Status { get; set; }
        [JsonPropertyName("id")]          public long Id { get; set; }
        [JsonPropertyName("tunnelId")]    public string? TunnelId { get; set; }
        [JsonPropertyName("name")]        public string? Name { get; set; }
        [JsonPropertyName("thumbprint")]  public string? Thumbprint { get; set; }
        [JsonPropertyName("endpoint")]    public string? Endpoint { get; set; }
        [JsonPropertyName("direct")]      public string? Direct { get; set; }
        /// <summary>
        /// A plain bool, so a reply without p2p reads as false.
        /// </summary>
        [JsonPropertyName("p2p")]         public bool P2P { get; set; }
        [JsonPropertyName("e2e")]         public string? E2E { get; set; }
        [JsonPropertyName("gatewayHost")] public string? GatewayHost { get; set; }
        [JsonPropertyName("gatewayPort")] public int GatewayPort { get; set; }
        [JsonPropertyName("online")]      public bool Online { get; set; }
        [JsonPropertyName("entries")]     public RegistryEntry[]? Entries { get; set; }
        [JsonPropertyName("policy")]      public RegistryPolicy? Policy { get; set; }
        [JsonPropertyName("latest")]      public string? Latest { get; set; }
        /// <summary>
        /// Mapped to the JSON key "update", not to the property name.
        /// </summary>
        [JsonPropertyName("update")]      public bool UpdateRequested { get; set; }

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        public byte[] ToJsonUtf8() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

        /// <summary>
        /// Same contract as RegistryRequest.TryFromJsonUtf8: returns null on empty or malformed
        /// input.
        /// </summary>
        public static RegistryResponse? TryFromJsonUtf8(ReadOnlySpan<byte> utf8)
        {
            if (utf8.IsEmpty) return null;
            try { return JsonSerializer.Deserialize<RegistryResponse>(utf8, Json); }
            catch (JsonException) { return null; }
        }
    }

    public sealed class RegistryEntry
    {
        [JsonPropertyName("id")]          public long Id { get; set; }
        /// <summary>
        /// Defaults to an empty string when the JSON omits tunnelId.
        /// </summary>
        [JsonPropertyName("tunnelId")]    public string TunnelId { get; set; } = "";
        [JsonPropertyName("name")]        public string? Name { get; set; }
        [JsonPropertyName("role")]        public string? Role { get; set; }
        [JsonPropertyName("fingerprint")] public string? Fingerprint { get; set; }
        [JsonPropertyName("thumbprint")]  public string? Thumbprint { get; set; }
        [JsonPropertyName("endpoint")]    public string? Endpoint { get; set; }
        [JsonPropertyName("direct")]      public string? Direct { get; set; }
        [JsonPropertyName("p2p")]         public bool? P2P { get; set; }
        [JsonPropertyName("e2e")]         public string? E2E { get; set; }
        [JsonPropertyName("lastSeenUtc")] public string? LastSeenUtc { get; set; }
        [JsonPropertyName("lastSeenIp")]  public string? LastSeenIp { get; set; }
        [JsonPropertyName("clockSkewSeconds")] public double ClockSkewSeconds { get; set; }

        [JsonPropertyName("policy")]
        public RegistryPolicy? Policy { get; set; }

        [JsonPropertyName("appVersion")]
        public string? AppVersion { get; set; }

        [JsonPropertyName("updateState")]
        public string? UpdateState { get; set; }

        [JsonPropertyName("updateRequestedUtc")]
        public string? UpdateRequestedUtc { get; set; }
    }

    /// <summary>
    /// The defaults of trial plan, active status and one seat apply whenever the JSON leaves those
    /// keys out.
    /// </summary>
    public sealed class RegistryPolicy
    {
        // Plan tiers.
        public const string PlanTrial      = "trial";
        public const string PlanFree       = "free";
        public const string PlanPro        = "pro";
        public const string PlanEnterprise = "enterprise";

        // Status — what the seat may do right now under that plan.
        public const string StatusActive   = "active";
        public const string StatusWarning  = "warning";
        public const string StatusBlocked  = "blocked";

        // BlockReason values.
        public const string ReasonTrialEnded   = "trial_ended";
        public const string ReasonNonCommercial = "noncommercial";
        public const string ReasonPaymentDue    = "payment_due";
        public const string ReasonManual        = "manual";
        public const string ReasonSeatLimit     = "seat_limit";

        // MessageKind values.
        public const string KindBlock   = "block";
        public const string KindWarning = "warning";
        public const string KindPromo   = "promo";
        public const string KindUpdate  = "update";

        [JsonPropertyName("plan")]
        public string Plan { get; set; } = PlanTrial;

        [JsonPropertyName("status")]
        public string Status { get; set; } = StatusActive;

        [JsonPropertyName("blockReason")]
        public string? BlockReason { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("messageKind")]
        public string? MessageKind { get; set; }

        [JsonPropertyName("actionUrl")]
        public string? ActionUrl { get; set; }

        [JsonPropertyName("trialExpiresUtc")]
        public DateTime? TrialExpiresUtc { get; set; }

        [JsonPropertyName("seats")]
        public int Seats { get; set; } = 1;

        [JsonPropertyName("updatedUtc")]
        public DateTime? UpdatedUtc { get; set; }

        /// <summary>
        /// A shallow copy; every field is a string, an int or a nullable DateTime, so the copy
        /// shares nothing that can be changed in place.
        /// </summary>
        public RegistryPolicy Clone() => (RegistryPolicy)MemberwiseClone();
    }
}
