/*
 * Records hold the fields of a registration form and a user's profile, and the profile derives a
 * display name and a secondary identity line from its own fields.
 */
using System;

namespace EllaRa.Core.Protocol;

public sealed record RegistrationInput(
    string Username,
    string Email,
    string RealName,
    string Password,
    string ConfirmPassword);

public sealed record UserProfile(
    string Id,
    string Username,
    string Email,
    string Nickname,
    string Role,
    string? Avatar = null)
{
    public bool HasAvatar => !string.IsNullOrEmpty(Avatar);

    /// <summary>
    /// Uses the trimmed nickname, then the trimmed username, then a fixed label when both are
    /// blank.
    /// </summary>
    public string DisplayName
        => string.IsNullOrWhiteSpace(Nickname)
            ? string.IsNullOrWhiteSpace(Username) ? "DOU 用户" : Username.Trim()
            : Nickname.Trim();

    public string? IdentityDetail
    {
        get
        {
            var email = (Email ?? string.Empty).Trim();
            if (email.Length > 0)
            {
                return email;
            }

            var username = (Username ?? string.Empty).Trim();
            // Returns null when the username would only repeat DisplayName; for example, a blank
            // nickname with username " ann " gives DisplayName "ann", so nothing extra is shown.
            if (username.Length == 0 || string.Equals(username, DisplayName, StringComparison.Ordinal))
            {
                return null;
            }

            return username;
        }
    }
}
