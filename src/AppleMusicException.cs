/*
 * An exception carrying two flags: SignIn, fixed by the constructor, and NotFound, settable only
 * in an object initializer.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ExplorerNative;

internal sealed class AppleMusicException : Exception
{
    /// <summary>
    /// When signIn is omitted, SignIn stays false.
    /// </summary>
    public AppleMusicException(string message, bool signIn = false) : base(message) { SignIn = signIn; }
    public bool SignIn { get; }
    public bool NotFound { get; init; }
}
