namespace Quanera.Launcher.UI.Kit
{
    /// <summary>
    /// Peso tipográfico.
    /// </summary>
    public enum Peso
    {
        /// <summary>
        /// Weights rise with the number; renumbering changes any stored integer value.
        /// </summary>
        Regular = 0,
        SemiBold = 1,
        Bold = 2,
        ExtraBold = 3,
    }
}
