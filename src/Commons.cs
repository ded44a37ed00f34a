using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Torvoza.Brineren.Commons
{
    /// <summary>
    /// Names of the appSettings read through Common.GetSettingsValue.
    /// </summary>
    public enum ConfigSettingsEnums
    {
        ConnectionString,
        ShowDebugInfo,
        APIURL,
        RootUrl
    }

    /// <summary>
    /// AES key and IV of the shop keys stored in the database.
    /// </summary>
    public static class GlobalStaticVariable
    {
        public static readonly string SetKEY = "Tv0zaBr1nerenKey";
        public static readonly string SetVI = "Tv0zaBr1nerenIV0";
    }

    /// <summary>
    /// Lenient conversions of JSON tokens and setting text.
    /// </summary>
    public static class CustomConvert
    {
        public static T JsonToAnonymousType<T>(string json, T anonymousTypeObject)
        {
            return JsonConvert.DeserializeAnonymousType(json, anonymousTypeObject);
        }

        public static bool ToBool(object value)
        {
            return bool.TryParse(ToString(value), out var result) && result;
        }

        public static int ToInt32(object value)
        {
            return int.TryParse(ToString(value), out var result) ? result : 0;
        }

        public static string ToString(object value)
        {
            return Convert.ToString(value);
        }
    }

    /// <summary>
    /// Key encryption, HTTP and settings helpers.
    /// </summary>
    public static class Common
    {
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// AES-CBC encryption of the text, as Base64.
        /// </summary>
        public static string Encode(string text, string key, string iv)
        {
            return Convert.ToBase64String(CreateAes(key).EncryptCbc(Encoding.UTF8.GetBytes(text), Encoding.UTF8.GetBytes(iv)));
        }

        /// <summary>
        /// Reverses Encode.
        /// </summary>
        public static string Decode(string text, string key, string iv)
        {
            return Encoding.UTF8.GetString(CreateAes(key).DecryptCbc(Convert.FromBase64String(text), Encoding.UTF8.GetBytes(iv)));
        }

        private static Aes CreateAes(string key)
        {
            var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(key);
            return aes;
        }

        /// <summary>
        /// Posts the JSON body and returns the response text.
        /// </summary>
        public static string PostHttpResponse(string url, string body)
        {
            return Http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
        }

        public static string GetSettingsValue(ConfigSettingsEnums setting)
        {
            return ConfigurationManager.AppSettings[setting.ToString()];
        }
    }
}
