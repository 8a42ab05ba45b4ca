namespace SynoFen.Core;

/// <summary>The password rule, in one place.</summary>
public static class PasswordRule
{
  public const string Text =
    "8 to 64 characters. It cannot be your e-mail, and it cannot start or end with a space.";

  /// <summary>What is wrong with the two passwords being entered, or <c>null</c>.</summary>
  public static string? Problem(string password, string again, string email)
  {
    // Length counts UTF-16 units, so a character outside the basic plane counts as two towards the
    // 8 to 64 limit.
    if (password.Length is < 8 or > 64) return "The password needs 8 to 64 characters.";
    // Trim removes every kind of white space, not only the space, so a leading tab or line break
    // is also refused.
    if (!string.Equals(password, password.Trim(), StringComparison.Ordinal))
      return "The password cannot start or end with a space.";
    // The e-mail is trimmed but the password is not, since a password with edge spaces was already
    // refused.
    if (string.Equals(password, email.Trim(), StringComparison.OrdinalIgnoreCase))
      return "The password cannot be your e-mail.";
    // Equal passwords are checked last, so a rule broken by the first password is reported before
    // a mismatch.
    if (!string.Equals(password, again)) return "The two passwords are not the same.";
    return null;
  }
}
