/*
 * Keeps per-sport data-server choices and a cached server list in a per-user file, and fetches
 * that list from a main server. Url normalizes and checks every address before it is stored or
 * requested. Load decrypts the file and falls back to a fresh settings object when the file cannot
 * be read. Remember and Cache write through Update, which takes a named mutex and does a
 * read-modify-write, so concurrent clients do not overwrite each other's changes; a file that
 * exists but cannot be read fails the save instead of being overwritten. Fetch sends the
 * token request and hands the JSON body to Parse, which drops unusable entries and duplicates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class DataServerDirectory
{
    internal static readonly string[] Sports = { "tennis", "cs2", "dota2", "lol" };
    internal static readonly string[] Names = { "网球尾单", "CS2 尾单", "Dota2 尾单", "LOL 尾单" };
    /// <summary>
    /// All saved state lives in one directory.dat under this folder; the optional root arguments
    /// let callers point Load and Update elsewhere.
    /// </summary>
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUAMEDEXDataConnection");
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1048576 };

    internal static string Url(string value)
    {
        string raw = (value ?? "").Trim();
        if (!Uri.TryCreate(raw.TrimEnd('/'), UriKind.Absolute, out Uri u) || (u.Scheme != "https" && u.Scheme != "http") ||
            string.IsNullOrEmpty(u.Host) || u.Port == 0 || u.UserInfo != "" || u.Query != "" || u.Fragment != "" ||
            (value ?? "").Any(c => char.IsWhiteSpace(c) && c != ' ') || (value ?? "").Contains("\\") ||
            !Regex.IsMatch(u.AbsolutePath, @"^/(?:[A-Za-z0-9_-]+/)*[A-Za-z0-9_-]*$"))
            throw new InvalidOperationException("请输入 HTTP／HTTPS 服务器地址，可包含部署路径前缀");
        return u.AbsoluteUri.TrimEnd('/');
    }

    internal static DataDirectorySettings Load(string root = null, bool saving = false)
    {
        try
        {
            string file = Path.Combine(root ?? Root, "directory.dat");
            if (!File.Exists(file)) return new DataDirectorySettings();
            // The file is encrypted with DPAPI for the current user, so it cannot be decrypted
            // under another Windows account and falls back to fresh settings.
            var data = Json.Deserialize<DataDirectorySettings>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)));
            if (data == null || data.servers == null || data.targets == null) throw new InvalidDataException();
            return data;
        }
        // A save must not overwrite a file that exists but cannot be read right now.
        catch (IOException) when (!saving) { return new DataDirectorySettings(); }
        catch (UnauthorizedAccessException) when (!saving) { return new DataDirectorySettings(); }
        catch (InvalidDataException) { return new DataDirectorySettings(); }
        catch (CryptographicException) { return new DataDirectorySettings(); }
        catch (ArgumentException) { return new DataDirectorySettings(); }
        catch (InvalidOperationException) { return new DataDirectorySettings(); }
    }

    internal static string Target(string sport) { string url; return Load().targets.TryGetValue(sport, out url) ? url : ""; }
    internal static void Remember(string sport, string url, string quamedexUrl, string root = null)
    {
        if (!Sports.Contains(sport)) throw new InvalidOperationException("项目无效");
        string target = Url(url), main = string.IsNullOrWhiteSpace(quamedexUrl) ? "" : Url(quamedexUrl);
        Update(data => { data.targets[sport] = target; if (main != "") data.quamedex_url = main; }, root);
    }
    /// <summary>
    /// Replaces the whole cached list and records the main address, leaving the per-sport targets
    /// unchanged.
    /// </summary>
    internal static void Cache(string main, List<DataServerChoice> servers, string root = null) { main = Url(main); Update(data => { data.quamedex_url = main; data.servers = servers; }, root); }

    private static void Update(Action<DataDirectorySettings> change, string root)
    {
        // The Local\ prefix scopes the mutex to the current session, so only clients in the same
        // session wait on each other.
        using (var gate = new Mutex(false, @"Local\QUAMEDEXDataConnection.Directory"))
        {
            bool owns = false;
            try
            {
                // An abandoned mutex still gives this thread ownership. Saving continues, because
                // the write below replaces the file whole.
                try { owns = gate.WaitOne(TimeSpan.FromSeconds(3)); }
                catch (AbandonedMutexException) { owns = true; }
                if (!owns) throw new IOException("连接配置正在由另一客户端保存，请重试");
                // The file is reloaded inside the lock so changes saved by another client since
                // this one last read it are kept.
                var data = Load(root, true);
                change(data);
                string directory = root ?? Root;
                Directory.CreateDirectory(directory);
                string file = Path.Combine(directory, "directory.dat");
                // Writing to a .new file and then swapping it in means a failed write leaves the
                // old file unchanged.
                File.WriteAllBytes(file + ".new", ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(data)), null, DataProtectionScope.CurrentUser));
                if (File.Exists(file)) File.Replace(file + ".new", file, null); else File.Move(file + ".new", file);
            }
            finally { if (owns) gate.ReleaseMutex(); }
        }
    }

    internal static async Task<List<DataServerChoice>> Fetch(HttpClient http, string main, string token, CancellationToken ct)
    {
        token = SharedDataToken.Require(token);
        using (var request = new HttpRequestMessage(HttpMethod.Get, Url(main) + "/task-servers/api/data-servers"))
        {
            request.Headers.Add("X-Data-Token", token);
            request.Headers.Add("Accept", "application/json");
            using (var response = await http.SendAsync(request, ct).ConfigureAwait(false))
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized) throw new InvalidOperationException("主服拒绝了该 Token，请重新复制");
                int status = (int)response.StatusCode;
                if (status >= 300 && status < 400) throw new InvalidOperationException("地址发生跳转，请核对 QUAMEDEX 主服");
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException("服务器列表读取失败（HTTP " + status + "），请检查 QUAMEDEX 地址及主服版本");
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Cancellation is checked again here because ReadAsStringAsync does not take the
                // token.
                ct.ThrowIfCancellationRequested();
                return Parse(body);
            }
        }
    }

    internal static List<DataServerChoice> Parse(string body)
    {
        // The expected shape is {"status":"success","data":{"servers":[...]}}; any other shape
        // throws.
        var root = Json.Deserialize<Dictionary<string, object>>(body);
        object status, servers;
        Dictionary<string, object> data = root != null && root.TryGetValue("data", out status) ? status as Dictionary<string, object> : null;
        if (root == null || !root.TryGetValue("status", out status) || Convert.ToString(status) != "success" || data == null || !data.TryGetValue("servers", out servers)) throw new InvalidOperationException("QUAMEDEX 返回的服务器列表格式无效");
        // The servers value is turned back into JSON and read again so it maps onto typed
        // DataServerChoice objects.
        var list = Json.Deserialize<List<DataServerChoice>>(Json.Serialize(servers));
        if (list == null) throw new InvalidOperationException("服务器列表为空值");
        var result = new List<DataServerChoice>(); var ids = new HashSet<string>();
        foreach (var item in list)
            if (item != null && !string.IsNullOrWhiteSpace(item.id) && !string.IsNullOrWhiteSpace(item.name)) {
                try { item.service_url = Url(item.service_url); } catch (InvalidOperationException) { continue; }
                // When ids repeat, the first valid entry wins: two entries with id "a" give one
                // result. An entry whose service_url fails Url is skipped before its id is
                // recorded, so a later valid entry with that id can still be kept.
                if (ids.Add(item.id)) result.Add(item);
            }
        return result;
    }
}
