using System.Net;

namespace FenvoLia.Core.Relay;

/// <summary>A relay call that answered with an error status, carrying the bare error code from its body.</summary>
public sealed class RelayException : Exception
{
    public HttpStatusCode Status { get; }
    public string Code { get; }

    public RelayException(HttpStatusCode status, string code)
        : base($"relay {(int)status}: {code}")
    {
        Status = status;
        Code = code;
    }
}
