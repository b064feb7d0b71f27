namespace ZenriVel
{
    internal static class AssemblyConstants
    {
        /// <summary>
        /// These are kept as constants, so their values are compiled into every assembly that uses
        /// them.
        /// </summary>
        public const string CurrentPublicationYear = "2018";
        public const string FirstPublicationYear = "2015";
    }
}
