namespace StageCueLive.Server.Services.Discovery;

/// <summary>DNS question types (QTYPE) as they stand on the wire.</summary>
public enum MdnsRecordType
{
    A = 1,
    Aaaa = 28,
    Any = 255
}
