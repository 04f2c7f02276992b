/*
 * Declares one hook that builds an Authorization string from method, path and query, a long value
 * and the body bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace FenvoLia.Core.Identity;


/// <summary>为请求生成授权签名。</summary>
public interface IRequestSigner
{
    string Authorization(string method, string pathAndQuery, long ms, ReadOnlySpan<byte> body);
}
