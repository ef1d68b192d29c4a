namespace ExplorerNative;

/// <summary>
/// Type-ahead search as Explorer does it: each character joins a string,
/// the string resets a quarter of a second after the last key, and a
/// repeated single character cycles through the matches rather than
/// searching for doubled letters.
///
/// Kept apart from the view so it can be reasoned about and tested on its
/// own, but it does no searching itself — it only accumulates. The owner
/// asks for the current string and decides what to do with it.
/// </summary>
public sealed class TypeAheadBuffer
{
  /// <summary>How long a pause ends a search.</summary>
  public const int DefaultTimeoutMilliseconds = 250;

  public int TimeoutMilliseconds { get; set; } = DefaultTimeoutMilliseconds;

  string _text = "";
  long _lastKeyAt;

  // A search started by a shortcut or a context menu arrives on another
  // thread and may take a while to reach us — longer than a pause. While
  // it is on its way the buffer is held, so a timeout does not discard it
  // and the repeated-letter rule does not read its first letters as a
  // cycle. The rule that separates a real key from the programmatic ones
  // stays exactly where it was.
  bool _held;

  /// <summary>Whether the pause has ended the search in progress.</summary>
  bool Expired(long nowMilliseconds) =>
      !_held
      && _text.Length > 0
      && nowMilliseconds - _lastKeyAt > TimeoutMilliseconds;

  /// <summary>The current search string — empty once the pause has passed.</summary>
  public string Current(long nowMilliseconds)
  {
    // Expiry needs strictly longer than the timeout: with 250 ms, a key 250 ms later still extends
    // the search, while 251 ms resets it.
    if (Expired(nowMilliseconds)) _text = "";
    return _text;
  }

  /// <summary>Hold the current search so a slow reply cannot discard it.</summary>
  public void Hold()
  {
    // An empty search has nothing to protect, so no hold is taken.
    if (_text.Length > 0) _held = true;
  }

  /// <summary>The reply arrived; time is counted from here.</summary>
  public void Release(long nowMilliseconds)
  {
    if (!_held) return;
    _held = false;
    // The clock restarts at the reply, so the pause is measured from its arrival rather than from
    // the last key.
    _lastKeyAt = nowMilliseconds;
  }

  /// <summary>
  /// Record a letter and return the new search string. The caller passes
  /// the current tick count rather than reading it, so this stays a pure
  /// function of its inputs.
  /// </summary>
  public string Accept(char c, long nowMilliseconds)
  {
    // Expiry is judged against the previous key before its time is replaced.
    if (Expired(nowMilliseconds)) _text = "";
    _lastKeyAt = nowMilliseconds;
    _text += c;
    return _text;
  }

  public void Reset()
  {
    _text = "";
    // A reset also drops a hold, so a later Release does nothing.
    _held = false;
  }
}
