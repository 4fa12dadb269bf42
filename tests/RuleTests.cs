/*
 * Checks the client's validation rules, failure messages and timing helpers with xUnit, mostly by
 * calling static helpers directly with fixed clock values so no test has to wait on real time.
 * HTTP cases run against a LocalServer that answers with a chosen status and body, and the private
 * Post helper sends every soccer request through SoccerConnection.Post with the same target, token
 * and body. Only the path, the client and the connection-check flag vary between those calls.
 * Candidate selection is reached through reflection because its nested type and method are
 * non-public.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// The rules, branches and error paths that the jobs rest on.
/// </summary>
public class RuleTests {
    /// <summary>
    /// When no client is passed, a fresh HttpClient is built on SoccerConnection.Handler(""), so
    /// the timeout test can supply its own client with a shorter Timeout while every other call
    /// uses the default handler.
    /// </summary>
    static Task<object> Post(LocalServer server, string path, HttpClient http = null, bool checkConnection = false) {
        return SoccerConnection.Post(http ?? new HttpClient(SoccerConnection.Handler("")), new JavaScriptSerializer(), JobTests.Target(server.Address), JobTests.Token, path, new { seq = 1 }, checkConnection, "", CancellationToken.None);
    }

    /// <summary>
    /// The first two cases show trimming, removal of a trailing slash, and acceptance of plain http
    /// with an IP address and port. Each later case is refused for one trait: a non-http scheme, a
    /// query string, user info, a backslash, a tab, or a dot in the path.
    /// </summary>
    [Theory]
    [InlineData(" https://main.example/base/ ", "https://main.example/base")]
    [InlineData("http://10.0.0.1:8080", "http://10.0.0.1:8080")]
    [InlineData("ftp://main.example", null)]
    [InlineData("https://main.example/?x=1", null)]
    [InlineData("https://user@main.example", null)]
    [InlineData("https://main.example/a\\b", null)]
    [InlineData("https://main.example/a\tb", null)]
    [InlineData("https://main.example/a.b", null)]
    public void AddressesAreNormalizedOrRefused(string address, string expected) {
        // A null expected value means the address must be refused with InvalidOperationException
        // rather than normalized.
        if (expected != null) Assert.Equal(expected, DataServerDirectory.Url(address));
        else Assert.Throws<InvalidOperationException>(() => DataServerDirectory.Url(address));
    }

    [Fact]
    public void MainAddressMustUseHttpsAndARouteNeedsAServer() {
        // The main address loses its trailing slash, must be HTTPS and is refused with a fixed
        // message otherwise, while a chosen data server may still use plain http.
        Assert.Equal("https://main.example", SoccerClientSettings.MainAddress("https://main.example/"));
        Assert.Equal("PMGO 主服地址请使用 HTTPS", Assert.Throws<InvalidOperationException>(() => SoccerClientSettings.MainAddress("http://main.example")).Message);
        Assert.Throws<InvalidOperationException>(() => SoccerClientSettings.Route(null));
        Assert.Equal("http://sub.example", SoccerClientSettings.Route(new DataServerChoice { service_url = "http://sub.example/" }));
    }

    [Fact]
    public void ServerListDropsUnusableAndRepeatedEntries() {
        // Of the five entries, the ftp one is dropped, the blank id is dropped, the null entry is
        // skipped, and of the two entries with id "a" only the first is kept. Single() would throw
        // if more than one survived.
        var servers = DataServerDirectory.Parse("{\"status\":\"success\",\"data\":{\"servers\":[{\"id\":\"a\",\"name\":\"x\",\"service_url\":\"ftp://bad\"},{\"id\":\"a\",\"name\":\"first\",\"service_url\":\"http://a.example\"},{\"id\":\"a\",\"name\":\"second\",\"service_url\":\"http://b.example\"},{\"id\":\" \",\"name\":\"n\",\"service_url\":\"http://c.example\"},null]}}");
        Assert.Equal("first", servers.Single().name);
        // A reply whose status is not success is refused, and so is a success reply that has no
        // servers list.
        Assert.Throws<InvalidOperationException>(() => DataServerDirectory.Parse("{\"status\":\"error\",\"data\":{\"servers\":[]}}"));
        Assert.Throws<InvalidOperationException>(() => DataServerDirectory.Parse("{\"status\":\"success\",\"data\":{}}"));
    }

    /// <summary>
    /// Each failing status from the main server maps to its own message, and 500 also puts the
    /// status code into the text.
    /// </summary>
    [Theory]
    [InlineData(401, "主服拒绝了该 Token，请重新复制")]
    [InlineData(302, "地址发生跳转，请核对 QUAMEDEX 主服")]
    [InlineData(500, "服务器列表读取失败（HTTP 500），请检查 QUAMEDEX 地址及主服版本")]
    public async Task ReadingServersExplainsAFailedReply(int status, string message) {
        using (var main = LocalServer.Answering(status, "{}"))
        using (var http = new HttpClient(SoccerConnection.Handler(""))) {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => DataServerDirectory.Fetch(http, main.Address, JobTests.Token, CancellationToken.None));
            Assert.Equal(message, error.Message);
        }
    }

    [Fact]
    public void DirectoryFileThatCannotBeReadGivesFreshSettings() {
        // The "N" format gives a GUID with no hyphens, so each run works in its own empty folder.
        string folder = Path.Combine(Path.GetTempPath(), "soccer-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Plain bytes that were never DPAPI-protected cannot be unprotected, and Load must return
        // empty settings instead of throwing.
        File.WriteAllText(Path.Combine(folder, "directory.dat"), "not encrypted");
        var loaded = DataServerDirectory.Load(folder);
        Assert.Empty(loaded.servers);
        Assert.Equal("", loaded.quamedex_url);
        // This file is validly protected for the current user but has a null servers list, and
        // Load must still give an empty list rather than null.
        File.WriteAllBytes(Path.Combine(folder, "directory.dat"), ProtectedData.Protect(Encoding.UTF8.GetBytes("{\"servers\":null}"), null, DataProtectionScope.CurrentUser));
        Assert.Empty(DataServerDirectory.Load(folder).servers);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void SavedConnectionIsCheckedWhenLoaded() {
        // GetTempFileName creates the file, and deleting it leaves a unique path that does not
        // exist, so Load returns null for a missing file.
        string path = Path.GetTempFileName();
        File.Delete(path);
        Assert.Null(SoccerClientSettings.Load(path));
        var settings = JobTests.Target("http://sub.example/");
        settings.Save(path);
        Assert.Equal("http://sub.example", SoccerClientSettings.Load(path).server_url);
        // One page over MaxPages is reported as InvalidDataException, while the plain-http main
        // address below fails with InvalidOperationException, so the exception type tells the two
        // checks apart.
        settings.max_pages = SoccerClientSettings.MaxPages + 1;
        settings.Save(path);
        Assert.Throws<InvalidDataException>(() => SoccerClientSettings.Load(path));
        settings.max_pages = 1; settings.quamedex_url = "http://main.example";
        settings.Save(path);
        Assert.Throws<InvalidOperationException>(() => SoccerClientSettings.Load(path));
        File.Delete(path);
    }

    [Fact]
    public async Task ObserveConflictIsARefusedLeaseAndOtherRepliesAreChecked() {
        // A 409 reply to observe counts as a refused lease and returns null, but the same status
        // from claim is an error whose message names the status.
        using (var sub = LocalServer.Answering(409, "{}")) {
            Assert.Null(await Post(sub, "observe"));
            Assert.Contains("HTTP 409", (await Assert.ThrowsAsync<SoccerHttpException>(() => Post(sub, "claim"))).Message);
        }
        // A success reply whose close value is a string instead of a boolean, or an error reply
        // whose data is an array, is rejected as malformed.
        using (var sub = LocalServer.Answering(200, "{\"status\":\"success\",\"data\":{\"close\":\"yes\"}}"))
            Assert.Contains("响应格式无效", (await Assert.ThrowsAsync<HttpRequestException>(() => Post(sub, "observe"))).Message);
        using (var sub = LocalServer.Answering(200, "{\"status\":\"error\",\"data\":[]}"))
            Assert.Contains("响应格式无效", (await Assert.ThrowsAsync<HttpRequestException>(() => Post(sub, "claim"))).Message);
        using (var sub = LocalServer.Answering(400, "{}")) {
            // The version-mismatch suffix is added to a 400 message only when checkConnection is
            // true.
            Assert.EndsWith(" · 接口版本不兼容）", (await Assert.ThrowsAsync<SoccerHttpException>(() => Post(sub, "claim", null, true))).Message);
            Assert.DoesNotContain("接口版本不兼容", (await Assert.ThrowsAsync<SoccerHttpException>(() => Post(sub, "claim"))).Message);
        }
    }

    [Fact]
    public async Task TimeoutsAndRefusedConnectionsNameTheRoute() {
        // The server sleeps 1500 ms while the client gives up after 300 ms, so the request times
        // out.
        var slow = new LocalServer((request, body) => { Thread.Sleep(1500); return Tuple.Create(200, "{}"); });
        using (slow)
        using (var http = new HttpClient(SoccerConnection.Handler("")) { Timeout = TimeSpan.FromMilliseconds(300) })
            Assert.StartsWith("足球 V2 请求超时（直连 · POST " + slow.Address, (await Assert.ThrowsAsync<HttpRequestException>(() => Post(slow, "claim", http))).Message);
        // This call comes after the using block has disposed the server, so its address refuses
        // the connection. Both this message and the timeout message name the direct route, the
        // POST method and the address.
        Assert.StartsWith("足球 V2 连接失败（直连 · POST " + slow.Address, (await Assert.ThrowsAsync<HttpRequestException>(() => Post(slow, "claim"))).Message);
        var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // A token cancelled before the call must surface as cancellation rather than as a timeout
        // or a connection failure. ThrowsAnyAsync also accepts subclasses such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SoccerConnection.Post(new HttpClient(), new JavaScriptSerializer(), JobTests.Target(slow.Address), JobTests.Token, "claim", new { }, false, "", cancelled.Token));
    }

    [Fact]
    public async Task UnconfirmedObservationStaysPending() {
        var sample = new Dictionary<string, object> { { "seq", 3 } };
        var upload = new SoccerObservationUpload { Sequence = 2, Pending = sample };
        // A null reply leaves the observation unconfirmed, and so do the empty dictionary and the
        // thrown timeout below, so Pending and Sequence stay at the sample and 2.
        Assert.Null(await upload.Submit(body => Task.FromResult<object>(null)));
        await Assert.ThrowsAsync<HttpRequestException>(() => upload.Submit(body => Task.FromResult<object>(new Dictionary<string, object>())));
        await Assert.ThrowsAsync<TimeoutException>(() => upload.Submit(body => { throw new TimeoutException(); }));
        Assert.Same(sample, upload.Pending);
        Assert.Equal(2, upload.Sequence);
        // Only a reply carrying close = true confirms the sample and advances Sequence from 2 to
        // 3. After that nothing is pending, and a further Submit throws.
        await upload.Submit(body => Task.FromResult<object>(new Dictionary<string, object> { { "close", true } }));
        Assert.Equal(3, upload.Sequence);
        await Assert.ThrowsAsync<InvalidOperationException>(() => upload.Submit(body => Task.FromResult<object>(null)));
    }

    [Fact]
    public void RetriesBackOffAndLogAtMostEveryThirtySeconds() {
        var retry = new SoccerRetryWindow();
        var now = new DateTime(2025, 1, 1);
        // Trace: the first failure logs and waits 2 s, then the next two failures wait longer
        // until the wait is 8 s. At +29 s the delay is 10 s, ending at +39 s. Failed returns true
        // only at +0 s and +30 s, which keeps logging to at most once every 30 s.
        Assert.True(retry.Failed(now));
        Assert.Equal(now.AddSeconds(2), retry.NextAttempt);
        Assert.False(retry.Ready(now.AddSeconds(1)));
        Assert.False(retry.Failed(now));
        Assert.False(retry.Failed(now));
        Assert.Equal(now.AddSeconds(8), retry.NextAttempt);
        Assert.False(retry.Failed(now.AddSeconds(29)));
        Assert.Equal(now.AddSeconds(39), retry.NextAttempt);
        Assert.True(retry.Failed(now.AddSeconds(30)));
        // Succeeded reports recovery once, then returns false, and the reset window is ready at
        // once.
        Assert.True(retry.Succeeded());
        Assert.False(retry.Succeeded());
        Assert.True(retry.Ready(now));
    }

    [Fact]
    public void StalledClockIsReportedEveryFiveMinutes() {
        var watch = new FootballClockWatch();
        var start = new DateTime(2025, 1, 1);
        Func<int, string, int?, bool> at = (seconds, stage, minute) => watch.Observe(stage, minute, start.AddSeconds(seconds));
        // The same stage and minute seen every 10 s are first reported at 310 s, not 300 s, so
        // more than 300 s must pass. The next report comes at 620 s, 310 s after the first.
        for (int seconds = 0; seconds <= 300; seconds += 10) Assert.False(at(seconds, "second", 67));
        Assert.True(at(310, "second", 67));
        for (int seconds = 320; seconds <= 610; seconds += 10) Assert.False(at(seconds, "second", 67));
        Assert.True(at(620, "second", 67));
        // A moving minute, a gap over 15 s, another stage and half time each start the timer again.
        Assert.False(at(630, "second", 68));
        // From 630 s to 935 s is 305 s, but the 305 s gap between samples restarts the timer
        // instead of reporting. The 15 s step to 950 s does not restart it.
        Assert.False(at(935, "second", 68));
        Assert.False(at(950, "second", 68));
        Assert.False(at(1240, "first", 68));
        Assert.False(at(1250, "half", null));
        Assert.False(at(1550, "first", 68));
    }

    /// <summary>
    /// Commas, fullwidth commas, semicolons, ideographic commas and fullwidth colons are all
    /// accepted. A bare hour becomes HH:00, and the result is sorted with duplicates removed. An
    /// empty entry, hour 24, minute 60 or blank input is refused.
    /// </summary>
    [Theory]
    [InlineData("20:00, 6，14：00", "06:00,14:00,20:00")]
    [InlineData("6;06:00、 6", "06:00")]
    [InlineData("6,", null)]
    [InlineData("24:00", null)]
    [InlineData("6:60", null)]
    [InlineData(" ", null)]
    public void ScheduleTimesAreNormalizedOrRefused(string times, string expected) {
        if (expected != null) Assert.Equal(expected, CalendarSchedule.Normalize(times));
        else Assert.Throws<InvalidOperationException>(() => CalendarSchedule.Normalize(times));
    }

    [Fact]
    public void ScheduleAllowsTwentyFourTimesAndWrapsToTomorrow() {
        // The hours 0 to 23 give exactly 24 times, and a 25th time (0:30) is refused with the
        // limit message.
        Assert.Equal(24, CalendarSchedule.Normalize(string.Join(",", Enumerable.Range(0, 24))).Split(',').Length);
        Assert.Equal("每日最多设置24个采集时刻", Assert.Throws<InvalidOperationException>(() => CalendarSchedule.Normalize(string.Join(",", Enumerable.Range(0, 24)) + ",0:30")).Message);
        var evening = new DateTimeOffset(2025, 12, 16, 21, 0, 0, TimeSpan.FromHours(8));
        // At 21:00 both 06:00 and 20:00 have passed, so the next run is 06:00 tomorrow, 9 hours
        // ahead. The true flag lets the current instant itself count, while without it 21:00 moves
        // to the next day.
        Assert.Equal(CalendarSchedule.Stamp(evening.AddHours(9)), CalendarSchedule.Next("6,20", evening));
        Assert.Equal(CalendarSchedule.Stamp(evening), CalendarSchedule.Next("21", evening, true));
        Assert.Equal(CalendarSchedule.Stamp(evening.AddDays(1)), CalendarSchedule.Next("21", evening));
    }

    [Fact]
    public void DisabledScheduleIsNotClaimedButSkipsElapsedTimes() {
        string path = Path.GetTempFileName();
        var now = new DateTimeOffset(2025, 12, 16, 9, 0, 0, TimeSpan.FromHours(8));
        // The schedule is disabled and its next_at lies an hour in the past.
        var schedule = new CalendarSchedule { times = "08:00", enabled = false, next_at = CalendarSchedule.Stamp(now.AddHours(-1)) };
        Assert.False(schedule.Claim(path, now));
        // SkipElapsed moves the missed 08:00 to 08:00 tomorrow, 23 hours ahead, and enabling with
        // the same times keeps that value, so the missed run is not started late.
        schedule.SkipElapsed(path, now);
        Assert.Equal(CalendarSchedule.Stamp(now.AddHours(23)), schedule.next_at);
        schedule.Configure("08:00", true, path, now);
        Assert.Equal(CalendarSchedule.Stamp(now.AddHours(23)), schedule.next_at);
        File.Delete(path);
    }

    [Theory]
    [InlineData("2025-12-16T22:00:00+08:00", "2025-12-16,2025-12-17,2025-12-18")]
    [InlineData("2025-12-16T00:00:00+08:00", "2025-12-16,2025-12-17,2025-12-18")]
    [InlineData("2025-12-16T23:59:59Z", "2025-12-17,2025-12-18,2025-12-19")]
    public void PrecollectionReadsTheThreeBeijingDatesOfTheNext48Hours(string captured, string dates) {
        // Dates are counted in Beijing time (UTC+8). 23:59:59Z is already the 17th there, so the
        // three dates start on the 17th, and 22:00 on the 16th plus 48 hours ends on the 18th.
        Assert.Equal(dates, string.Join(",", SoccerDataChrome.ScheduleDates(DateTimeOffset.Parse(captured).ToUnixTimeSeconds())));
    }

    [Fact]
    public void CandidatesAreNearTheKickoffAndInTheSameLeagueWhenItIsKnown() {
        // The fixture starts at 100000, and the rows kick off 7200 s after it, 7200 s before it
        // and 7201 s after it. The third row is always dropped, which shows a ±7200 s inclusive
        // window. With eng.1 only row 1 is kept, and its padded league name still matches, while
        // chn.1 and ger.1 keep both rows inside the window.
        Type program = typeof(SoccerDataChrome);
        Type fixture = program.GetNestedType("BoardFixture", BindingFlags.NonPublic);
        MethodInfo candidates = program.GetMethod("Candidates", BindingFlags.NonPublic | BindingFlags.Static);
        Func<string, string> pick = league => {
            object target = Activator.CreateInstance(fixture, true);
            fixture.GetField("start").SetValue(target, 100000);
            fixture.GetField("league").SetValue(target, league);
            var rows = new[] { Row("1", 107200, " 英超 "), Row("2", 92800, "西甲"), Row("3", 107201, "英超") };
            return string.Join(",", ((IEnumerable<IDictionary<string, object>>)candidates.Invoke(null, new object[] { target, rows })).Select(row => row["id"]));
        };
        Assert.Equal("1", pick("eng.1"));
        Assert.Equal("1,2", pick("chn.1"));
        Assert.Equal("1,2", pick("ger.1"));
    }

    /// <summary>
    /// Builds one board row with the id, kickoff and league keys that Candidates reads.
    /// </summary>
    static IDictionary<string, object> Row(string id, int kickoff, string league) {
        return new Dictionary<string, object> { { "id", id }, { "kickoff", kickoff }, { "league", league } };
    }
}
