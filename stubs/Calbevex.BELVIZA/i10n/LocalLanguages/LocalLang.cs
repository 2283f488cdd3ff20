// Stand-in for the localized message strings (English only).
namespace Calbevex.BELVIZA.i10n.LocalLanguages
{
    public static class LocalLang
    {
        public static string CertificateError
        {
            get { return "Certificate error: "; }
        }

        public static string FingerTimeout
        {
            get { return "No finger was placed on the sensor in time."; }
        }
    }
}
