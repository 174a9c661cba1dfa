/*
 * Immutable records hold pairing results, either a machine token or an expiring ticket, each with
 * a gateway endpoint.
 */
using System;

namespace GalveVik.Client.Pairing;

public sealed record PairResult(string MachineToken, string TunnelId, string GatewayHost, int GatewayPort, string AppName);

public sealed record TicketResult(string Ticket, string TunnelId, string GatewayHost, int GatewayPort, DateTimeOffset ExpiresAtUtc);
