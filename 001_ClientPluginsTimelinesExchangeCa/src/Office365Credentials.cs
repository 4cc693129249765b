/*
 * Holds Office 365 sign-in state for the calendar timeline: an access token and its UTC expiry,
 * the account email, a serialized token cache with its format, and a username and password. Values
 * come from the four-value constructor, from an MSAL AuthenticationResult, or from values stored
 * on an ExchangeCalendarTimeline, and private setters keep these the only writers.
 */
using System;
using Microsoft.Identity.Client;

using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Credentials
{
    internal DateTimeOffset ValidUntilUtc { get; private set; }

    internal string AccessToken { get; private set; }

    internal string Email { get; private set; }

    internal byte[] SerializedTokenCache { get; private set; }

    internal string SerializedTokenCacheFormat { get; private set; }

    internal string Username { get; private set; }

    /// <summary>
    /// Protected by the host; unprotected where it is used.
    /// </summary>
    internal string Password { get; private set; }

    /// <summary>
    /// Leaves the cache format, username and password null.
    /// </summary>
    public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email,
        byte[] serializedTokenCache)
    {
        ValidUntilUtc = validUntilUtc;
        AccessToken = accessToken;
        Email = email;
        SerializedTokenCache = serializedTokenCache;
    }

    public Office365Credentials()
    {
    }

    public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
    {
        // ExpiresOn is converted to UTC to match the property's meaning.
        ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
        AccessToken = authResult.AccessToken;
        Email = authResult.Account.Username;
        SerializedTokenCache = serializedTokenCache;
        SerializedTokenCacheFormat = serializedTokenCacheFormat;
    }

    public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
    {
        try
        {
            ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
        }
        catch (FormatException)
        {
            // An unparsable string falls back to the earliest possible time rather than failing.
            ValidUntilUtc = DateTimeOffset.MinValue;
        }

        AccessToken = timeline.AccessToken;
        // Each element is cast to byte, so values above 255 keep only their low 8 bits (for
        // example 300 becomes 44). A timeline that never stored a cache leaves the field null.
        SerializedTokenCache = timeline.SerializedTokenCache?.Select(a => (byte)a).ToArray();
        SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        Username = timeline.GetPropertyValueOrDefault<string>("Username");
        // Password is read from the timeline's "ClientId" property; a missing property gives null.
        Password = timeline.GetPropertyValueOrDefault<string>("ClientId");
    }
}
