/*
 * Holds shared level constants; currently only MaxHeight, fixed at 255.
 */
namespace CompanionApp
{
    /// <summary>
    /// Various constants scattered across the project.
    /// </summary>
    public class MCLevelInfo
    {
        #region Properties
        public const int MaxHeight = 255;
        #endregion
    }
}
