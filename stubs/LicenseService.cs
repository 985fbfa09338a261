// Stand-in for the maker's licence service, which cannot be had here: it refuses every key.
namespace LicenseService
{
    public static class LicenseServer
    {
        /// <summary>
        /// Asks whether the key licenses the licence id of the product; the answer is always no.
        /// </summary>
        public static bool isValid(string product, string id, string key)
        {
            return false;
        }
    }
}
