namespace Quanera.Shared
{
    public static class VersionJeu
    {
        /// <summary>
        /// À remonter avec chaque build poussé au joueur. Le launcher compare cette chaîne
        /// en texte : elle doit être la même dans tous les builds.
        /// </summary>
        public const string Courante = "0.6.19";
    }
}
