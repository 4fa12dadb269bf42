/*
 * Runs the two page scripts in a real chromium, on pages that are built here and served by
 * LocalServer. Browser is an xUnit class fixture, so one chromium and one site serve every test in
 * PageReaderTests. Each Load serves a page at its path and opens it in a new view. Each script
 * returns JSON text, which the tests parse and check field by field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

/// <summary>
/// One browser, as Open makes it, and the pages that the tests serve to it.
/// </summary>
public sealed class Browser : IDisposable {
    /// <summary>
    /// Pages are looked up by request path on the server's thread; a path that is not here gets a
    /// 404.
    /// </summary>
    internal readonly Dictionary<string, string> Pages = new Dictionary<string, string>();
    internal readonly LocalServer Site;
    readonly List<WebView2> views = new List<WebView2>();
    /// <summary>
    /// Started in the constructor and awaited by each Load, so chromium starts once and every view
    /// shares it.
    /// </summary>
    readonly Task<CoreWebView2Environment> environment;

    public Browser() {
        // The tests pump no WinForms messages, so a control must not take over their threads.
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
        Site = new LocalServer((request, body) => { string page; return Pages.TryGetValue(request.Url.AbsolutePath, out page) ? Tuple.Create(200, page) : Tuple.Create(404, "<p>none"); });
        // Uses a fixed profile folder under the temp directory; an empty proxy gives
        // --no-proxy-server.
        environment = CoreWebView2Environment.CreateAsync(null, Path.Combine(Path.GetTempPath(), "soccer-tests-browser"), new CoreWebView2EnvironmentOptions(SoccerConnection.BrowserArguments("")));
    }

    /// <summary>
    /// Serves html at path and loads it in a new view, waiting for the navigation as
    /// NavigateSource does.
    /// </summary>
    internal async Task<WebView2> Load(string path, string html) {
        lock (Pages) Pages[path] = html;
        var view = new WebView2();
        views.Add(view);
        await view.EnsureCoreWebView2Async(await environment);
        // Success is asserted, so a page missing from Pages fails the test here rather than in the
        // script checks.
        var loaded = new TaskCompletionSource<bool>();
        view.CoreWebView2.NavigationCompleted += (sender, args) => loaded.TrySetResult(args.IsSuccess);
        view.CoreWebView2.Navigate(Site.Address + path);
        Assert.True(await loaded.Task);
        return view;
    }

    /// <summary>
    /// Disposing a view closes its page target in chromium; the site stops after the views.
    /// </summary>
    public void Dispose() { foreach (var view in views) view.Dispose(); Site.Dispose(); }
}

/// <summary>
/// reader.js and leisu-precollection.js in Chromium through the WebView2 stand-in, run as Read
/// and ReadSchedulePage run them, on pages in the markup of shared/leisu-markup.md.
/// </summary>
public class PageReaderTests : IClassFixture<Browser> {
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly string Reader = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reader.js"));
    static readonly string ListReader = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "leisu-precollection.js"));
    const string Head = "<!doctype html><meta charset=utf-8><meta name=viewport content='width=device-width'><body style='margin:0'>";
    readonly Browser browser;

    public PageReaderTests(Browser shared) { browser = shared; }

    static string MatchPage(string score, string status) {
        return Head + "<div class=match-header><div class=match-header__home><span class=team-name>曼联</span></div><div class=match-header__score>" + score + "</div><div class=match-header__away><span class=team-name> 切尔西 </span></div><div class=match-header__status>" + status + "</div></div>";
    }

    static string ListPage(string date, int count, string extra, string scroller = "<div class=match-list__scroller style='width:440px;height:300px;overflow-y:auto'>") {
        // Item ids count up from 4012345 and kickoff times from 20:30, one minute apart: index 29
        // gives 20:59 and index 30 gives 21:00. Each item is 50px high, so 40 items make 2000px of
        // content.
        string items = string.Concat(Enumerable.Range(0, count).Select(index => "<div class=match-item data-id=" + (4012345 + index) + " style='height:50px'><span class=match-item__league>英超</span><span class=match-item__time>" + (20 + (30 + index) / 60) + ":" + ((30 + index) % 60).ToString("00") + "</span><span class=match-item__home>曼联</span><span class=match-item__away>切尔西</span></div>"));
        return Head + "<header style='height:40px'>" + (date == null ? "" : "<span class=schedule-date>" + date + "</span>") + "</header>" + scroller + items + extra + "</div>";
    }

    async Task<IDictionary<string, object>> Scan(WebView2 view, string path) {
        // The list script reads its inputs from window.__soccerScan, which is set in the same
        // evaluation: the capture time in Unix seconds and the path being checked.
        string setup = "window.__soccerScan=" + Json.Serialize(new { captured = 1765800000L, path = path }) + ";";
        return (IDictionary<string, object>)Json.DeserializeObject(await view.ExecuteScriptAsync(setup + ListReader));
    }

    [Fact]
    public async Task ReaderGivesTheSecondHalfScoreAndMinuteWithAddedTime() {
        var view = await browser.Load("/live/detail-4012345", MatchPage("2 - 1", "下半场 90+3'"));
        // The match reader needs no setup. The trimmed away name and the minute 93, from 90+3,
        // show that spaces and added time are handled.
        var read = (IDictionary<string, object>)Json.DeserializeObject(await view.ExecuteScriptAsync(Reader));
        Assert.Equal(browser.Site.Address + "/live/detail-4012345", read["url"]);
        Assert.Equal("曼联", read["home_name"]);
        Assert.Equal("切尔西", read["away_name"]);
        Assert.Equal("second", read["stage"]);
        Assert.Equal(93, read["minute"]);
        Assert.Equal(2, read["home"]);
        Assert.Equal(1, read["away"]);
    }

    [Theory]
    [InlineData("VS", "未开始", "pending", null, 0)]
    [InlineData("0 - 1", "上半场 45+2'", "first", 47, 0)]
    [InlineData("3 - 1", "上半场 23'", "first", 23, 3)]
    [InlineData("1 - 1", "中场", "half", null, 1)]
    [InlineData("4 - 2", "完场", "final", null, 4)]
    [InlineData("", "", "", null, 0)]
    public async Task ReaderMapsEachStatus(string score, string status, string stage, int? minute, int home) {
        // The path comes from a hash of the score and status, so each case loads its own page;
        // Math.Abs keeps a minus sign out of the path.
        var view = await browser.Load("/live/detail-" + Math.Abs((score + status).GetHashCode()), MatchPage(score, status));
        var read = (IDictionary<string, object>)Json.DeserializeObject(await view.ExecuteScriptAsync(Reader));
        // The last case, with an empty score and status, gives an empty stage, no minute and 0 for
        // home.
        Assert.Equal(stage, read["stage"]);
        Assert.Equal(minute, (int?)read["minute"]);
        Assert.Equal(home, read["home"]);
    }

    [Fact]
    public async Task PrecollectionReadsADayListAtItsEnd() {
        var view = await browser.Load("/live/saicheng-20251216", ListPage("2025-12-16", 3, "<div class=match-list__end>没有更多了</div>"));
        var snapshot = await Scan(view, "/live/saicheng-20251216");
        var first = (IDictionary<string, object>)((IList<object>)snapshot["fixtures"])[0];
        Assert.Equal(3, ((IList<object>)snapshot["fixtures"]).Count);
        Assert.Equal("4012345", first["id"]);
        // 1765888200 is 2025-12-16 12:30 UTC, which is the listed 20:30 read as UTC+8.
        Assert.Equal(1765888200, first["kickoff"]);
        Assert.Equal("曼联 切尔西 英超", first["home"] + " " + first["away"] + " " + first["league"]);
        Assert.Equal(new object[] { true, true, false, false, false }, new[] { "ready", "bottom", "wrong_page", "empty", "blocked" }.Select(key => snapshot[key]));
    }

    [Theory]
    [InlineData("/live/saicheng-20251217", "2025-12-16", 2, "", "wrong_page")]
    [InlineData("/live/saicheng-20251218", "2025-12-18", 0, "<div class=match-list__empty>暂无比赛</div>", "empty")]
    [InlineData("/live/saicheng-20251219", "2025-12-19", 2, "<div class=verify-mask>验证</div>", "blocked")]
    public async Task PrecollectionNoticesAWrongEmptyOrBlockedDay(string path, string shown, int count, string extra, string flag) {
        // A shown date that differs from the date in the path sets wrong_page, the empty marker
        // sets empty and the verify mask sets blocked. Only blocked clears ready, and the fixtures
        // are counted in every case.
        var snapshot = await Scan(await browser.Load(path, ListPage(shown, count, extra)), path);
        foreach (string key in new[] { "wrong_page", "empty", "blocked" }) Assert.Equal(key == flag, snapshot[key]);
        Assert.Equal(flag != "blocked", snapshot["ready"]);
        Assert.Equal(count, ((IList<object>)snapshot["fixtures"]).Count);
    }

    [Fact]
    public async Task PrecollectionTakesHomeKickoffsFromTheServerDataOnceHydrated() {
        string initial = "<script>window.__soccerHomeInitial=[{\"id\":\"4012345\",\"kickoff\":1765888200},{\"id\":\"4012346\",\"kickoff\":1765890000}]</script>";
        // This list has no date, and while its scroller carries data-ssr-matches, hydrated stays
        // false. Once the attribute is removed, kickoffs come from window.__soccerHomeInitial: the
        // second is 21:00 UTC+8, not the 20:31 shown in the markup.
        var view = await browser.Load("/", initial + ListPage(null, 2, "", "<div class=match-list__scroller data-ssr-matches='[]' style='height:300px;overflow-y:auto'>"));
        var snapshot = await Scan(view, "/");
        Assert.Equal(false, snapshot["hydrated"]);
        Assert.Equal(false, snapshot["wrong_page"]);
        await view.ExecuteScriptAsync("document.querySelector('.match-list__scroller').removeAttribute('data-ssr-matches')");
        snapshot = await Scan(view, "/");
        Assert.Equal(true, snapshot["hydrated"]);
        Assert.Equal(new object[] { 1765888200, 1765890000 }, ((IList<object>)snapshot["fixtures"]).Select(row => ((IDictionary<string, object>)row)["kickoff"]));
    }

    [Fact]
    public async Task PrecollectionSwipesInTheListAndPutsARewoundListBack() {
        var view = await browser.Load("/live/saicheng-20251220", ListPage("2025-12-20", 40, ""));
        var snapshot = await Scan(view, "/live/saicheng-20251220");
        // On the first scan the list is at the top of its 2000px content and not at the bottom; x,
        // y and distance are the values the script gives for a 440 by 300 scroller below a 40px
        // header.
        Assert.Equal(new object[] { 0, 2000, false, 220, 280, 150, false }, new[] { "top", "height", "bottom", "x", "y", "distance", "rewound" }.Select(key => snapshot[key]));
        await view.ExecuteScriptAsync("document.querySelector('.match-list__scroller').scrollTop = 900");
        Assert.Equal(900, (await Scan(view, "/live/saicheng-20251220"))["top"]);
        // Once the list has been seen at 900, setting it back to 0 makes the next scan report
        // rewound, with top at 900 again.
        await view.ExecuteScriptAsync("document.querySelector('.match-list__scroller').scrollTop = 0");
        snapshot = await Scan(view, "/live/saicheng-20251220");
        Assert.Equal(true, snapshot["rewound"]);
        Assert.Equal(900, snapshot["top"]);
    }
}
