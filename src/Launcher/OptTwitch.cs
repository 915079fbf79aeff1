namespace Launcher_vellelix.Launcher
{
    /// <summary>
    /// Option "Activer Twitch" : transmet les propriétés du compte (twitch_access_token) au jeu.
    /// </summary>
    public static class OptTwitch
    {
        public static bool EnableTwitch = false;
    }
}
