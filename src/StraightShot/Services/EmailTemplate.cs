/*
 * Reads a bundled HTML file as text and swaps tokens in it, either HTML-encoded through Safe or
 * unchanged through ReplaceRaw.
 */
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace StraightShot.Services
{
    /// <summary>
    /// Loads an HTML template from the app's raw assets and fills its {{tokens}}.
    /// </summary>
    public static class EmailTemplate
    {
        public static string Safe(string s) => WebUtility.HtmlEncode(s ?? "");

        public static async Task<string> LoadFromRawAsync(string name)
        {
            using var stream = await FileSystem.OpenAppPackageFileAsync(name);
            using var reader = new StreamReader(stream);
            return await reader.ReadToEndAsync();
        }

        /// <summary>
        /// Replaces every occurrence of the token, and a null value becomes an empty string.
        /// </summary>
        public static string ReplaceToken(string html, string token, string value) => html.Replace(token, Safe(value));

        /// <summary>
        /// Nothing is encoded here, so the value must already be valid markup.
        /// </summary>
        public static string ReplaceRaw(string html, string token, string value) => html.Replace(token, value ?? "");
    }
}
