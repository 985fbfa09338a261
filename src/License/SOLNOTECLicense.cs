/*
 * Holds licensing path and name constants and a plain key record. cExtensions, cForce and cDebug
 * are built from cRoot at compile time, while cDevelopment and cSiteSku are standalone names.
 */
namespace SOLNOTEC.License
{
    public static class SOLNOTECLicensePaths
    {
        public const string cRoot = "/user/Data/ThirdParty/SOLNOTEC";
        public const string cExtensions = cRoot + "/extensions";
        public const string cForce = cRoot + "/force";
        public const string cDebug = cRoot + "/debug";
        public const string cDevelopment = "SOLNOTEC.Development.flag";
        public const string cSiteSku = "SOLNOTEC.SOLNOTEC.Site";
        public const string cAll = "ALL";
        public const char cSep = '~';
        public const string cBadKey = "INVALID";
    }



    /// <summary>
    /// As a struct, each copy is independent, and a default instance has null strings and isEntry
    /// false.
    /// </summary>
    public struct SkuKey
    {
        public string sku;
        public string key;
        public string id;
        public string version;
        public bool isEntry;
    }

}
