namespace Quanera.Shared
{
    /// <summary>Toutes les adresses des services du monorepo, à un seul endroit. Rien d'autre dans le code ne doit hardcoder une URL.</summary>
    public static class AdressesQuanera
    {
        public const string Site = "https://portal.example/";
        public const string Api = "https://api.portal.example/";
        public const string Telechargements = "https://dl.portal.example/";

        public const string AuthLive = "https://api.portal.example/auth/";
        public const string AuthPbe = "https://api.portal.example/auth-pbe/";
        public const string Boutique = "https://api.portal.example/shop/";
        public const string Marketing = "https://api.portal.example/marketing/";
        public const string Forum = "https://api.portal.example/forum/";
        public const string Support = "https://api.portal.example/support/";
        public const string SiteApi = "https://api.portal.example/site-api/";
        public const string GameApiLive = "https://api.portal.example/game-api/";
        public const string GameApiPbe = "https://api.portal.example/game-api-pbe/";

        /// <summary>
        /// Page links are compile-time concatenations on Site, so changing Site moves every page
        /// with it.
        /// </summary>
        public const string PageLoja = Site + "loja.php";
        public const string PageBaixar = Site + "baixar.php";
        public const string PageConta = Site + "conta.php";
        public const string PageRanking = Site + "ranking.php";
        public const string PageNovidades = Site + "novidades.php";
        public const string RulesPage = Site + "regras.php";

        // eNet (UDP 9010/9011) ne passe pas par le proxy HTTP/2 : l'hôte reste dédié, distinct de api.*.
        public const string HoteServeurBresil = "br-server.portal.example";
        public const string HoteServeurEurope = "eu-server.portal.example";
        public const string HoteServeurPbe = "pbe-server.portal.example";
        /// <summary>Serveur live actuel : celui du Brésil.</summary>
        public const string HoteServeurLive = HoteServeurBresil;
        /// <summary>
        /// Live and PBE use separate UDP ports, so both servers can run on one host without
        /// clashing.
        /// </summary>
        public const int PortLive = 9010;
        public const int PortPbe = 9011;

        /// <summary>Manifeste d'un canal du jeu.</summary>
        public static string ManifesteJeu(string canal) => $"{Telechargements}jeu/{canal}.json";
        public static string ManifesteLauncher(string canal) => $"{Telechargements}launcher/{canal}.json";

        /// <summary>Les notes de patch du jeu pour un canal.</summary>
        public static string NotasJeu(string canal) => $"{Telechargements}jeu/notas_{canal}.json";

        /// <summary>
        /// These are the channel names the manifest and patch note URLs are built from.
        /// </summary>
        public const string CanalLive = "live";
        public const string CanalPbe = "pbe";
    }
}
