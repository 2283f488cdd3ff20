// Stand-in for the certificate key helpers: they hold NO key; getKey gives null and Decrypt returns the setting as it is.
namespace Calbevex.BELVIZA.Licensing
{
    public static class CertificateCrypto
    {
        public static string getKey()
        {
            return null;
        }
    }

    public static class CertificateCryptoPassword
    {
        /// <summary>
        /// The password is taken as the setting holds it.
        /// </summary>
        public static string Decrypt(string value)
        {
            return value;
        }
    }
}
