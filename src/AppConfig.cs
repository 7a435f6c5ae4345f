namespace Blaze
{
    /// <summary>
    /// The app's settings, read from AppConfig.json beside the scripts' assembly.
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// The resource server's address (no trailing slash); its bfs/ folder is served there.
        /// </summary>
        public string res_server;
    }
}
