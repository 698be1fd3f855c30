/*
 * Reads .cai documents from a file or from text. JSON nulls are skipped, so a null list or map in
 * the file leaves the document's empty default in place; the text "null" gives a null document,
 * which CaiValidator reports as CAI0001.
 */
namespace CradleLoader.AI.Authoring
{
    using System.IO;
    using Newtonsoft.Json;

    public static class CaiJson
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
        };

        public static CaiDocument Load(string path) => Parse(File.ReadAllText(path));

        public static CaiDocument Parse(string text) => JsonConvert.DeserializeObject<CaiDocument>(text, Settings);
    }
}
