using System;
using System.Text.Json;

namespace ExplorerNative;

/// <summary>
/// An error from the AI service, with flags saying whether the key was
/// refused or the account ran out of credit.
/// </summary>
public sealed class AiException : Exception
{
    /// <summary>True when the service refused the key.</summary>
    public bool KeyRefused { get; }

    /// <summary>True when the service reports that the account is out of credit.</summary>
    public bool OutOfCredit { get; }

    /// <summary>
    /// Both flags default to false, so a plain message-only error counts as neither a refused key
    /// nor exhausted credit; callers checking these flags must pass them explicitly when the
    /// service reports either condition, since nothing here infers them from the message.
    /// </summary>
    public AiException(string message, bool keyRefused = false, bool outOfCredit = false)
        : base(message) { KeyRefused = keyRefused; OutOfCredit = outOfCredit; }
}

/// <summary>One picture, ready to go: its bytes, media type and size.</summary>
public sealed record AiPicture(byte[] Bytes, string MediaType, int Width, int Height);

/// <param name="CutShort">True when the reply did not come back complete.</param>
/// <param name="Cost">null where no cost is known.</param>
public sealed record AiReply(
    string Text, long InputTokens, long OutputTokens,
    long CacheWriteTokens, long CacheReadTokens, decimal? Cost, bool CutShort);

/// <summary>What a model costs for input, output and cached tokens.</summary>
public sealed record AiPrice(decimal Input, decimal Output, decimal? CacheRead, decimal? CacheWrite);
