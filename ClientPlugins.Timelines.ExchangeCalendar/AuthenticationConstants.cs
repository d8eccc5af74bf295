/*
 * Fixed sign-in settings: the application's client ID, the redirect URI for interactive login, and
 * the Microsoft Graph scopes requested so the user can read their own profile, other users' basic
 * profiles and calendars.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        // Application (client) ID of the app registration in the Azure portal.
        public const string ClientId = "00000000-0000-0000-0000-000000000000";
        // Redirect URI used by the interactive login.
        public const string ReplyUri = "http://localhost";

        // These are the scopes requested when logging in. See
        // https://learn.microsoft.com/en-us/graph/permissions-reference for more Graph permissions.
        public static string[] GraphScopes = { "User.Read", "User.ReadBasic.All", "Calendars.Read" };
    }
}
