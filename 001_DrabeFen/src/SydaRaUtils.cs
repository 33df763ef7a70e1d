/*
 * Helpers shared by the pages: the hex and hash encodings of the server protocol, the key that
 * time.php checks, input checks, the picture picker, Unix time and opening the remote page.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Plugin.Media;
using Xamarin.Forms;

namespace DrabeFen
{
    public static class SydaRaUtils
    {
        public static void PrintStackTrace(Exception e)
        {
            Console.Error.WriteLine(e);
        }

        /// <summary>
        /// RemotePage.ClosePage pops the regular stack on iOS and the modal stack elsewhere, so the
        /// page is pushed the same way.
        /// </summary>
        public static Task OpenRemotePage()
        {
            INavigation navigation = Application.Current.MainPage.Navigation;
            return Device.RuntimePlatform == Device.iOS ? navigation.PushAsync(new RemotePage()) : navigation.PushModalAsync(new RemotePage());
        }

        public static string StringToHex(string text)
        {
            return Convert.ToHexString(Encoding.UTF8.GetBytes(text)).ToLower();
        }

        public static string HexToString(string hex)
        {
            return Encoding.UTF8.GetString(Convert.FromHexString(hex));
        }

        /// <summary>The SHA-256 digest of the UTF-8 text, in hex.</summary>
        public static string GetHash(string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>The key that time.php checks, from the setting DRABEFEN_TIME_API_KEY that the game server shares.</summary>
        public static string getTimeAPIKey()
        {
            return Environment.GetEnvironmentVariable("DRABEFEN_TIME_API_KEY") ?? "";
        }

        public static bool IsValidEmail(string email)
        {
            return Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        public static string getLanguageCode()
        {
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
        }

        public static Task<Plugin.Media.Abstractions.MediaFile> PickImage()
        {
            return CrossMedia.Current.PickPhotoAsync();
        }

        public static DateTime GetDateTimeFromUnixTimestamp(int timestamp)
        {
            return DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime;
        }

        public static int GetUnixTimestamp()
        {
            return (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}
