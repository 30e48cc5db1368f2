namespace SecuringWebApiUsingApiKey.Middleware
{
    // The settings' connection strings are stored as plain text here: Decrypt applies no cipher
    // and hands the stored text back as it is.
    public static class StringCipher
    {
        public static string Decrypt(string cipherText, string passPhrase)
        {
            return cipherText;
        }
    }
}
