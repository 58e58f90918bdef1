/*
 * Holds the public RSA key that update signatures are checked against.
 */
namespace TalnoTor.Gemeinsam
{
    // Öffentlicher Schlüssel zur Prüfung der Update-Signatur.
    public static class Schluessel
    {
        /// <summary>
        /// RSAKeyValue XML with modulus and exponent; Updater.Suchen passes it to SignaturGueltig,
        /// and a version whose signature fails against it is not downloaded.
        /// </summary>
        public const string Oeffentlich =
            "<RSAKeyValue><Modulus>zw22uxzYPVKWAdn1+1k7tMITgXe/lSUEWK0Uql0ge9CU9TSMW" +
            "rIQcBEeeh2FtTAvwoHeC9ZJEhxj16v+5AJG239LNNJW+ZrksjioKmfFyltR47jMblVtNjyv" +
            "FHO1xOPGTG+i61NJoKLa4hpjz0seqVK8kL68dz0WfWc5zxPb5xcSVA0U3C+gbfmKWJw6L+S" +
            "CBQ+fl+MTdVIu+3V+gZlQgCckfU2DhEeN5AoRONhrQSdsowh3GavW9q0+WBCX6z6wSWIAm/" +
            "gCO1OeBx9gN50ofnBJXTjOazUwxtwuj5uqWvjWbU8BQcfOwvUevRRIoS5gBdx1RsUOF98UxrvS" +
            "VvMgo43G0ohRkRcdSOLLJxXkBqs1g1OnbRpn3rPCqiujfgOXgCONbHknV0QSj8akKOaARdcVCzngtAs" +
            "2LyXwIUGp22eHnIqmAzoe0AU3+bD5EJTjjwz1KkkDmknhWtlYUaan4os5gURE+403vvEe/dKjNFe5Sa" +
            "BN8GIctZlxPNaFG1gp</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
