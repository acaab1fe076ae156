using System;
using System.Text;

namespace BrameTia.Encoder
{
    /// <summary>
    /// Base64 with the URL-safe alphabet and no padding, as compact JWS uses it.
    /// </summary>
    public static class Base64Url
    {
        public static string EncodeTo(string text)
        {
            return EncodeTo(Encoding.UTF8.GetBytes(text));
        }

        public static string EncodeTo(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Turns a Base64Url text back into standard Base64 with padding.
        /// </summary>
        public static string EncodeFrom(string base64url)
        {
            string base64 = base64url.Replace('-', '+').Replace('_', '/');
            return base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        }
    }
}
