/*
 * Holds the Graph scopes, client id and localhost redirect URI used to build every MSAL client in
 * Office365Authentication.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public static class AuthenticationConstants
	{
		public static string[] GraphScopes = { "Calendars.Read", "User.Read", "SCOPE_PLACEHOLDER_3", "SCOPE_PLACEHOLDER_4" };
		public const string ClientId = "00000000-0000-0000-0000-000000000000";
		public const string ReplyUri = "http://localhost";
	}
}
