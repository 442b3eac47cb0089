using System;

namespace Updater
{
    // رمزگشایی متن base64 فایل تنظیمات
    public class Base64Decoder
    {
        private char[] source;

        public Base64Decoder(char[] input)
        {
            source = input;
        }

        // بایت های رمزگشایی شده
        public byte[] GetDecoded()
        {
            return Convert.FromBase64CharArray(source, 0, source.Length);
        }
    }
}
