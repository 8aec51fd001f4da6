namespace Quanera.Shared
{

    /// <summary>
    /// Les deux canaux eNet d'une connexion : un fiable (commandes d'écran, ce que chaque
    /// action demande d'arriver et d'arriver dans l'ordre) et un volatil (les positions
    /// des autres, dont la suivante périme toute perte).
    /// </summary>
    public static class CanauxReseau
    {
        /// <summary>
        /// The channel ids are indexes into the channels opened on the connection, so both ends
        /// must keep 0 and 1 and open at least two channels.
        /// </summary>
        public const byte Fiable = 0;
        public const byte Volatil = 1;

        /// <summary>Données jointes à la déconnexion volontaire (« QUIT »).</summary>
        public const uint VoluntaryDisconnectData = 0x51554954; // "QUIT"

        /// <summary>
        /// Matching is ordinal and case-sensitive, so "Pos" goes on the reliable channel.
        /// </summary>
        static readonly string[] Volatils = { "pos", "world" };

        /// <summary>Les seuls canaux logiques envoyés sur le canal volatil.</summary>
        public static bool EstVolatil(string canal) =>
            !string.IsNullOrEmpty(canal) && System.Array.Exists(Volatils,
                c => System.String.Equals(c, canal, System.StringComparison.Ordinal));

        /// <summary>Le canal qu'un message sur le canal logique donné doit prendre — inconnus ou fiables : toujours <see cref="Fiable"/>.</summary>
        public static byte CanalDe(string canal) => EstVolatil(canal) ? Volatil : Fiable;
    }
}
