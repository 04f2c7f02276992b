/*
 * Carries a store error's category, optional HTTP status, server error code and localized user
 * message; the base message falls back from the user message to the server code to the kind's
 * name.
 */
using System.Net;
using System.Text.Json;

namespace FenvoLia.Core.Store;

/// <summary>Stripe 商店相关错误（配置、网络、业务语义）。</summary>
public sealed class StripeStoreException : Exception
{
    public StripeStoreErrorKind Kind { get; }
    public HttpStatusCode? StatusCode { get; }
    public string? ServerCode { get; }
    public string? UserMessage { get; }

    public StripeStoreException(StripeStoreErrorKind kind, HttpStatusCode? statusCode, string? serverCode, string? userMessage, Exception? inner = null)
        : base(userMessage ?? serverCode ?? kind.ToString(), inner)
    {
        Kind = kind;
        StatusCode = statusCode;
        ServerCode = serverCode;
        UserMessage = userMessage;
    }
}
