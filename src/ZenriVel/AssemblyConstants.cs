/*
 * Holds two publication-year strings as compile-time constants.
 */
namespace ZenriVel
{
    internal static class AssemblyConstants
    {
        public const string CurrentPublicationYear = "2020";

        public const string FirstPublicationYear = "2015";
    }
}
