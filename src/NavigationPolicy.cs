using System;

internal static class NavigationPolicy
{
    /// <summary>
    /// True when the address has the game site's scheme, host (case-insensitive) and port.
    /// </summary>
    public static bool Game(Uri uri){var site=new Uri(Launcher.GameSite);return uri.Scheme==site.Scheme&&string.Equals(uri.Host,site.Host,StringComparison.OrdinalIgnoreCase)&&uri.Port==site.Port;}
    /// <summary>
    /// "game" for a game-site address, "checkout" for one at /checkout or below it, "google" for an
    /// https address on accounts.google.com, and "other" for anything else.
    /// </summary>
    public static string Kind(string url){
        Uri uri;if(!Uri.TryCreate(url,UriKind.Absolute,out uri))return "other";
        if(Game(uri))return uri.AbsolutePath=="/checkout"||uri.AbsolutePath.StartsWith("/checkout/",StringComparison.Ordinal)?"checkout":"game";
        return uri.Scheme==Uri.UriSchemeHttps&&string.Equals(uri.Host,"accounts.google.com",StringComparison.OrdinalIgnoreCase)?"google":"other";
    }
}
