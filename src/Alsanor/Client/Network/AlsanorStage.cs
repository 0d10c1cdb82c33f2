namespace Alsanor.Client.Network;

/// <summary>The connection a frame belongs to; its value is the stage byte of every frame header.</summary>
internal enum AlsanorStage : byte { Login, Char, Map }

/// <summary>Which side sends a message: client to server, or server to client.</summary>
internal enum AlsanorDirection : byte { C2S, S2C }
