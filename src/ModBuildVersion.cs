/*
 * Holds the add-on's build version as a compile-time string constant.
 */
namespace HazelStakes
{
    internal static class ModBuildVersion
    {
        internal const string Value = "0.1.1";
    }
}
