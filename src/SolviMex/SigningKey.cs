namespace SolviMex
{
    /// <summary>
    /// Güncelleme rafını imzalayan ECDSA P-256 açık anahtarı.
    /// </summary>
    public static class SigningKey
    {
        /// <summary>
        /// PEM text made of a header line, base64 body lines and a footer line, separated by \n.
        /// </summary>
        public const string PublicKeyPem =
            "-----BEGIN PUBLIC KEY-----\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9m8Wi3yOi0xwJq39RJ2/zdWUX6H6\n" +
            "4jfB5A1UhJVkhVguc3oHS+3WqH1GT5nyJJnaaTRcRCkH8IrVerOEyA5PFA==\n" +
            "-----END PUBLIC KEY-----";
    }
}
