/*
 * Describes the sign-in target's address, ports, optional TLS name and plaintext flag.
 */
using System.Net;

namespace Alsanor.Launcher;

public sealed record LoginEndpoint(
    LaunchTarget Target
    ,IPAddress Address
    ,int LoginPort=6900
    ,int CharacterPort=6121
    ,string? TlsServerName=null
    ,bool DevelopmentPlaintext=false);
