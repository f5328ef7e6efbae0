namespace TXTReader.Model
{
    // values of AdUnitConfiguration.UnitType in the app configuration
    public static class AdUnitType
    {
        /// <summary>
        /// Only the banner code has a constant; other codes have none.
        /// </summary>
        public const int Banner = 1;
    }
}
