/*
 * Exercises the jobs that need no browser: the server list fetch and its disk cache, the
 * pasted-token check, the authenticated POST to a data server, the proxy setting, the
 * precollection schedule and live observation upload. A LocalServer plays the remote end. xUnit
 * builds a new JobTests for each test, so the constructor and Dispose give every test its own
 * temporary folder and delete it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One test for each job that needs no browser, through the code that the window calls for it.
/// </summary>
public class JobTests : IDisposable {
    /// <summary>
    /// A token in the accepted form: the prefix dct1_ followed by 64 lowercase characters;
    /// uppercase, a 65th character or the prefix dct2_ are refused below.
    /// </summary>
    internal static readonly string Token = "dct1_" + new string('a', 64);
    readonly string folder = Path.Combine(Path.GetTempPath(), "soccer-tests-" + Guid.NewGuid().ToString("N"));

    public JobTests() { Directory.CreateDirectory(folder); }
    public void Dispose() { Directory.Delete(folder, true); }

    /// <summary>
    /// Builds connection settings whose server_url is the given LocalServer address, so Post sends
    /// its requests there.
    /// </summary>
    internal static SoccerClientSettings Target(string address) {
        return new SoccerClientSettings { quamedex_url = "https://main.example", server_id = "sub-1", server_name = "子服", server_url = address, device = "PC1", max_pages = 6 };
    }

    [Fact]
    public async Task ReadServersFetchesTheListAndCachesIt() {
        string body = "{\"status\":\"success\",\"data\":{\"servers\":[{\"id\":\"sub-1\",\"name\":\"足球子服\",\"provider\":\"p\",\"public_ip\":\"10.0.0.1\",\"service_url\":\"http://sub.example/base/\"}]}}";
        using (var main = LocalServer.Answering(200, body))
        using (var http = new HttpClient(SoccerConnection.Handler(""))) {
            // The token goes in wrapped in double quotes, and the header check shows that Fetch
            // sends it without them; the service_url also loses its trailing slash.
            var servers = await DataServerDirectory.Fetch(http, main.Address + "/", "\"" + Token + "\"", CancellationToken.None);
            Assert.Equal("/task-servers/api/data-servers", main.Requests.Single().Key.Url.AbsolutePath);
            Assert.Equal(Token, main.Requests.Single().Key.Headers["X-Data-Token"]);
            Assert.Equal("http://sub.example/base", servers.Single().service_url);
            DataServerDirectory.Cache("https://main.example/", servers, folder);
        }
        // Cache was given the main address with a trailing slash and Load returns it without one;
        // each server displays as name, public IP and provider joined by middle dots.
        var saved = DataServerDirectory.Load(folder);
        Assert.Equal("https://main.example", saved.quamedex_url);
        Assert.Equal("足球子服 · 10.0.0.1 · p", saved.servers.Single().ToString());
        // Holding the cache file open with FileShare.None makes the next Cache throw IOException,
        // and the Load that follows shows that the earlier one-server list survived the failed
        // write.
        using (File.Open(Path.Combine(folder, "directory.dat"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => DataServerDirectory.Cache("https://main.example/", new List<DataServerChoice>(), folder));
        Assert.Single(DataServerDirectory.Load(folder).servers);
    }

    [Fact]
    public void SaveTokenTakesAPastedTokenAndRefusesOthers() {
        // Surrounding spaces, curly quotes, a zero-width space and backticks are stripped before
        // the check; mismatched quotes, as in the loop's third case, are refused.
        Assert.Equal(Token, SharedDataToken.Require(" \u201C" + Token + " \u201D\u200B"));
        Assert.Equal(Token, SharedDataToken.Require("`" + Token + "`"));
        // An empty pair of quotes counts as no token and gets a different message from a malformed
        // token.
        Assert.Equal("请先填写 PMGO 数据 Token", Assert.Throws<InvalidOperationException>(() => SharedDataToken.Require(" \"\" ")).Message);
        foreach (string bad in new[] { Token.ToUpperInvariant(), Token + "0", "'" + Token + "\"", "dct2_" + new string('a', 64) })
            Assert.Equal("数据 Token 格式有误，请重新复制", Assert.Throws<InvalidOperationException>(() => SharedDataToken.Require(bad)).Message);
    }

    [Fact]
    public async Task SaveConnectionVerifiesWithAnEmptyClaim() {
        var json = new JavaScriptSerializer();
        using (var sub = LocalServer.Answering(200, "{\"status\":\"success\",\"data\":[]}"))
        using (var http = new HttpClient(SoccerConnection.Handler(""))) {
            // The claim is sent to /api/collector/soccer/claim with the body serialized as given,
            // and Post returns the data field of the success reply, here an empty list.
            object reply = await SoccerConnection.Post(http, json, Target(sub.Address), Token, "claim", new { collector = "v2", device = "PC1", slots = new int[0] }, true, "", CancellationToken.None);
            Assert.Empty((System.Collections.IList)reply);
            Assert.Equal("/api/collector/soccer/claim", sub.Requests.Single().Key.Url.AbsolutePath);
            Assert.Equal("{\"collector\":\"v2\",\"device\":\"PC1\",\"slots\":[]}", sub.Requests.Single().Value);
        }
        using (var sub = LocalServer.Answering(401, "{}"))
        using (var http = new HttpClient(SoccerConnection.Handler(""))) {
            // A 401 reply becomes a SoccerHttpException that carries the status code, and its
            // message ends with a note that the data token is invalid.
            var refused = await Assert.ThrowsAsync<SoccerHttpException>(() => SoccerConnection.Post(http, json, Target(sub.Address), Token, "claim", new { slots = new int[0] }, true, "", CancellationToken.None));
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.EndsWith(" · 数据 Token 无效）", refused.Message);
        }
    }

    [Fact]
    public void SaveProxyTakesHostAndPortOnly() {
        Assert.Equal("http://127.0.0.1:7890", SoccerConnection.ProxyAddress(" 127.0.0.1:7890 "));
        Assert.Equal("--proxy-server=http://proxy.example:8080", SoccerConnection.BrowserArguments("http://proxy.example:8080/"));
        Assert.Equal("--no-proxy-server", SoccerConnection.BrowserArguments("  "));
        foreach (string bad in new[] { "127.0.0.1:7890/path", "user:pass@127.0.0.1:7890", "https://127.0.0.1:7890", "127.0.0.1:7890?x=1", "127.0.0.1 :7890" })
            Assert.Throws<ArgumentException>(() => SoccerConnection.ProxyAddress(bad));
    }

    [Fact]
    public void ScheduledPrecollectionRunsOncePerDueTime() {
        string path = Path.Combine(folder, "schedule.json");
        // The test starts at 07:00 in UTC+8; Configure sorts the times and pads the bare hour 8 to
        // 08:00.
        var morning = new DateTimeOffset(2025, 12, 16, 7, 0, 0, TimeSpan.FromHours(8));
        var schedule = CalendarSchedule.Load(path, morning);
        schedule.Configure("20:00, 8", true, path, morning);
        Assert.Equal("08:00,20:00", schedule.times);
        // Nothing is due at 07:59. At 08:00 the claim succeeds once, a second claim at the same
        // moment fails, and the stored next_at moves on to 20:00, thirteen hours after 07:00.
        Assert.False(schedule.Claim(path, morning.AddMinutes(59)));
        Assert.True(schedule.Claim(path, morning.AddHours(1)));
        Assert.False(schedule.Claim(path, morning.AddHours(1)));
        Assert.Equal(CalendarSchedule.Stamp(morning.AddHours(13)), CalendarSchedule.Load(path, morning).next_at);
        // A file without next_at gets the next time again, counting one that is due now.
        File.WriteAllText(path, "{\"times\":\"8\",\"enabled\":true}");
        // Loaded at 08:00 with no next_at, the 08:00 time counts as due now, and Load writes
        // next_at back into the file.
        Assert.Equal(CalendarSchedule.Stamp(morning.AddHours(1)), CalendarSchedule.Load(path, morning.AddHours(1)).next_at);
        Assert.Contains("\"next_at\":", File.ReadAllText(path));
    }

    [Fact]
    public async Task LiveReportingUploadsNumberedObservations() {
        // The pending observation has seq 5 and Sequence is 4. Submit posts the pending dictionary
        // unchanged, then takes its seq as the new Sequence and clears Pending.
        var upload = new SoccerObservationUpload { Sequence = 4, Pending = new Dictionary<string, object> { { "job_id", 7 }, { "seq", 5 }, { "phase", "playing" } } };
        using (var sub = LocalServer.Answering(200, "{\"status\":\"success\",\"data\":{\"close\":false}}"))
        using (var http = new HttpClient(SoccerConnection.Handler(""))) {
            await upload.Submit(body => SoccerConnection.Post(http, new JavaScriptSerializer(), Target(sub.Address), Token, "observe", body, false, "", CancellationToken.None));
            Assert.Equal("{\"job_id\":7,\"seq\":5,\"phase\":\"playing\"}", sub.Requests.Single().Value);
        }
        Assert.Equal(5, upload.Sequence);
        Assert.Null(upload.Pending);
    }
}
