// Replacement for the tool library com.rallarex.working.tool (not to be had here): JSON through Newtonsoft.Json, HTTP through HttpClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;

namespace com.rallarex.working.tool
{
    public class PkgVo
    {
        public string[] pkgIDs { get; set; }
    }

    public static class YwJson
    {
        public static T JsonParse<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string ToJson(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }

    public static class YwHttpWorker
    {
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>GET url into saveDir under the URL path's last segment; the file's path, or "" when the download fails.</summary>
        public static string DownloadFile(string url, string saveDir)
        {
            try
            {
                using (HttpResponseMessage response = Client.GetAsync(url).Result.EnsureSuccessStatusCode())
                {
                    Directory.CreateDirectory(saveDir);
                    string[] segments = new Uri(url).Segments;
                    string path = Path.Combine(saveDir, Uri.UnescapeDataString(segments[segments.Length - 1]));
                    File.WriteAllBytes(path, response.Content.ReadAsByteArrayAsync().Result);
                    return path;
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>Multipart upload of the file; the JSON answer, or an empty pkgIDs on failure.</summary>
        public static PkgVo PostFile(string url, string path)
        {
            try
            {
                using (FileStream file = File.OpenRead(path))
                using (MultipartFormDataContent form = new MultipartFormDataContent())
                {
                    form.Add(new StreamContent(file), "file", Path.GetFileName(path));
                    using (HttpResponseMessage response = Client.PostAsync(url, form).Result.EnsureSuccessStatusCode())
                    {
                        return YwJson.JsonParse<PkgVo>(response.Content.ReadAsStringAsync().Result);
                    }
                }
            }
            catch (Exception)
            {
                return new PkgVo { pkgIDs = new string[0] };
            }
        }

        /// <summary>Form POST of the pairs key, value, ...; the answer's text, or "" on failure.</summary>
        public static string Post(string url, string[] pairs)
        {
            List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                fields.Add(new KeyValuePair<string, string>(pairs[i], pairs[i + 1]));
            }
            try
            {
                using (HttpResponseMessage response = Client.PostAsync(url, new FormUrlEncodedContent(fields)).Result)
                {
                    return response.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
