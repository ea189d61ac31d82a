/*
 * File and network helpers for saving and fetching JSON and raw files. GetWritePath decides where
 * writable files live and creates their folder. The network calls block on HttpClient results, and
 * the JSON readers return default when the data is missing instead of throwing.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Godot;

namespace Utils;

public static class Helper
{
    /// <summary>
    /// Get save path
    /// </summary>
    /// <param name="path">Should not have a prefix</param>
    /// <returns>The actual path</returns>
    public static string GetWritePath(string path)
    {
        if (OS.HasFeature("android") || !OS.HasFeature("template"))
        {
            path = ProjectSettings.GlobalizePath("user://" + path);
            string? dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir!);
            }
        }
        else
        {
            path = "./" + path;
            string? dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir!);
            }
        }
        return path;
    }

    public static byte[]? GetNetworkFile(string address)
    {
        using var http = new HttpClient();
        var res = http.GetAsync(address).Result;
        // Any status other than 200, including other success codes, counts as missing; network
        // errors still throw.
        if (res.StatusCode != HttpStatusCode.OK)
            return null;
        return res.Content.ReadAsByteArrayAsync().Result;
    }

    public static T? GetNetworkJson<T>(string address, string? saveTo = null)
    {
        byte[]? d = null;
        try
        {
            // Download errors are swallowed and reported as default, but a JSON parse error below
            // still throws.
            d = GetNetworkFile(address);
        }
        catch (Exception)
        {
        }

        if (d == null)
            return default;

        // The raw bytes are written before parsing, so a malformed response is still saved.
        if (saveTo != null)
        {
            using var fs = new FileStream(saveTo, FileMode.Create);
            fs.Write(d);
            fs.Close();
        }
        return JsonSerializer.Deserialize<T>(d);
    }

    public static byte[]? GetLocalFile(string address)
    {
        if (!File.Exists(address))
            return null;
        return File.ReadAllBytes(address);
    }

    public static T? GetSavedJson<T>(string address)
    {
        if (GetLocalFile(address) == null)
            return default;
        // Reads the file a second time here, and malformed JSON throws.
        return JsonSerializer.Deserialize<T>(GetLocalFile(address)!);
    }

    public static void SaveJson(string address, string json)
    {
        // FileMode.Create truncates any existing file before writing.
        using var fs = new FileStream(address, FileMode.Create);
        fs.Write(Encoding.UTF8.GetBytes(json));
        fs.Close();
    }
}
