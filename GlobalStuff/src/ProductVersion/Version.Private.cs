/*
 * Holds the product version string as a compile-time constant.
 */
namespace ProductVersion
{
    public static class Version
    {
        public const string ProductVersion = "1.0.181.0";
    }
}
