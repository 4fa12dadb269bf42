/*
 * Stand-in for Microsoft.Web.WebView2.Core, compiled instead of the WebView2 package when the
 * program is built off Windows, where the Edge runtime does not exist. It is not the WebView2 SDK:
 * it holds only the members that Program.cs uses. The environment starts one headless Debian
 * chromium and speaks its DevTools protocol over a WebSocket; each CoreWebView2 is one page target
 * on its own flattened session. Events and task results come back on the thread that created the
 * page, as WebView2's do.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core {
    /// <summary>
    /// Mimics the WebView2 core types on one headless chromium: the environment drives it over a
    /// single DevTools WebSocket and matches each reply to its command by id, and each CoreWebView2
    /// is a page target whose navigation and new-window events come from protocol events.
    /// </summary>
    public sealed class CoreWebView2EnvironmentOptions {
        internal readonly string Arguments;
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { Arguments = additionalBrowserArguments ?? ""; }
    }

    public sealed class CoreWebView2Environment {
        internal readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> waiting = new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        readonly ConcurrentDictionary<string, CoreWebView2> pages = new ConcurrentDictionary<string, CoreWebView2>();
        int lastId;

        /// <summary>
        /// Starts chromium on userDataFolder with the given switches and a DevTools port of its own
        /// choosing, which it writes to DevToolsActivePort.
        /// </summary>
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) {
            // A null userDataFolder throws here, while WebView2 then picks a default folder beside
            // the program.
            Directory.CreateDirectory(userDataFolder);
            string portFile = Path.Combine(userDataFolder, "DevToolsActivePort");
            File.Delete(portFile);
            string arguments = "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync --remote-debugging-port=0 --user-data-dir=\"" + userDataFolder + "\" " + options.Arguments + " about:blank";
            // A null browserExecutableFolder runs a program named chromium, where WebView2 would
            // use the installed runtime.
            var browser = Process.Start(new ProcessStartInfo(Path.Combine(browserExecutableFolder ?? "", "chromium"), arguments) { UseShellExecute = false });
            // The browser ends with the program, or with the AppDomain that a test runner unloads.
            EventHandler end = (sender, args) => { try { browser.Kill(); } catch { } };
            AppDomain.CurrentDomain.ProcessExit += end;
            AppDomain.CurrentDomain.DomainUnload += end;
            string[] lines = new string[0];
            for (int wait = 0; lines.Length < 2; wait++) {
                if (browser.HasExited || wait > 200) throw new InvalidOperationException("chromium 未能启动");
                await Task.Delay(100).ConfigureAwait(false);
                try { lines = File.ReadAllLines(portFile); } catch (IOException) { }
            }
            var environment = new CoreWebView2Environment();
            await environment.socket.ConnectAsync(new Uri("ws://127.0.0.1:" + lines[0].Trim() + lines[1].Trim()), CancellationToken.None).ConfigureAwait(false);
            _ = environment.Receive();
            await environment.Send(null, "Target.setDiscoverTargets", "{\"discover\":true}").ConfigureAwait(false);
            return environment;
        }

        /// <summary>
        /// Opens a new page target and attaches to it; the page is registered before its domains
        /// are enabled so that none of its events is lost.
        /// </summary>
        internal async Task<CoreWebView2> CreatePage() {
            // Without a SynchronizationContext, the default one posts events to the thread pool;
            // WebView2 must instead be used on a UI thread and raises its events there.
            var context = SynchronizationContext.Current ?? new SynchronizationContext();
            string target = (string)(await Send(null, "Target.createTarget", "{\"url\":\"about:blank\"}"))["targetId"];
            string session = (string)(await Send(null, "Target.attachToTarget", Json.Serialize(new { targetId = target, flatten = true })))["sessionId"];
            var page = new CoreWebView2(this, target, session, context);
            pages[session] = page;
            await Send(session, "Page.enable", "{}");
            await Send(session, "Network.enable", "{}");
            return page;
        }

        internal void Forget(CoreWebView2 page) {
            CoreWebView2 removed;
            pages.TryRemove(page.Session, out removed);
            CloseTarget(page.Target);
        }

        internal void CloseTarget(string target) { Send(null, "Target.closeTarget", Json.Serialize(new { targetId = target })).ContinueWith(task => task.Exception); }

        /// <summary>
        /// Sends one command, on the browser (session null) or on a page's session, and returns its
        /// result; a protocol error throws with the browser's message.
        /// </summary>
        internal async Task<Dictionary<string, object>> Send(string session, string method, string parameters) {
            int id = Interlocked.Increment(ref lastId);
            var reply = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            waiting[id] = reply;
            string message = "{\"id\":" + id + ",\"method\":" + Json.Serialize(method) + (session == null ? "" : ",\"sessionId\":" + Json.Serialize(session)) + ",\"params\":" + parameters + "}";
            await sending.WaitAsync().ConfigureAwait(false);
            try { await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            catch { waiting.TryRemove(id, out reply); throw; }
            finally { sending.Release(); }
            var document = await reply.Task.ConfigureAwait(false);
            object error, result;
            if (document.TryGetValue("error", out error)) throw new InvalidOperationException(method + ": " + Convert.ToString(((IDictionary<string, object>)error)["message"]));
            return document.TryGetValue("result", out result) ? (Dictionary<string, object>)result : new Dictionary<string, object>();
        }

        async Task Receive() {
            var buffer = new byte[65536];
            var message = new MemoryStream();
            try {
                while (socket.State == WebSocketState.Open) {
                    var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    var document = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                    object id, method, session, parameters;
                    TaskCompletionSource<Dictionary<string, object>> reply;
                    document.TryGetValue("params", out parameters);
                    var values = parameters as Dictionary<string, object> ?? new Dictionary<string, object>();
                    if (document.TryGetValue("id", out id)) { if (waiting.TryRemove(Convert.ToInt32(id), out reply)) reply.TrySetResult(document); }
                    else if (!document.TryGetValue("method", out method)) continue;
                    else if (document.TryGetValue("sessionId", out session)) { CoreWebView2 page; if (pages.TryGetValue((string)session, out page)) page.Handle((string)method, values); }
                    else if ((string)method == "Target.targetCreated") {
                        // A page that another page opened is a new window request of its opener.
                        var target = values["targetInfo"] as Dictionary<string, object>;
                        string opener = Text(target, "openerId");
                        foreach (var page in pages.Values.Where(page => opener.Length > 0 && page.Target == opener)) page.WindowOpened(Text(target, "targetId"));
                    }
                }
            } catch (WebSocketException) { }
            foreach (var reply in waiting.Values) reply.TrySetException(new InvalidOperationException("chromium 连接已断开"));
        }

        internal static string Text(Dictionary<string, object> values, string key) { object value; return values != null && values.TryGetValue(key, out value) ? Convert.ToString(value) : ""; }
    }

    public sealed class CoreWebView2Settings {
        readonly CoreWebView2 page;
        internal CoreWebView2Settings(CoreWebView2 owner) { page = owner; }
        /// <summary>
        /// UserAgent can only be set here, and the override is sent without waiting for it; in
        /// WebView2 it can also be read.
        /// </summary>
        public string UserAgent { set { page.Command("Emulation.setUserAgentOverride", new { userAgent = value }); } }
        /// <summary>
        /// These two only store a value, start false and change nothing in the page; in WebView2
        /// both default to true, and setting them false turns the context menu and DevTools off.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigation) { Uri = uri; NavigationId = navigation; }
        public string Uri { get; private set; }
        public ulong NavigationId { get; private set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        internal CoreWebView2NavigationCompletedEventArgs(ulong navigation, bool success, int status) { NavigationId = navigation; IsSuccess = success; HttpStatusCode = status; }
        public ulong NavigationId { get; private set; }
        public bool IsSuccess { get; private set; }
        public int HttpStatusCode { get; private set; }
    }

    /// <summary>
    /// Only Handled is offered, and chromium has already opened the new target when the event runs,
    /// so Handled true closes it again; WebView2 raises the event before any window exists and also
    /// gives the requested Uri.
    /// </summary>
    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2 {
        readonly CoreWebView2Environment environment;
        readonly SynchronizationContext context;
        internal readonly string Target, Session;
        ulong lastNavigation, loading;
        int status;
        string source = "about:blank";
        public CoreWebView2Settings Settings { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        internal CoreWebView2(CoreWebView2Environment owner, string target, string session, SynchronizationContext creator) {
            environment = owner; Target = target; Session = session; context = creator; Settings = new CoreWebView2Settings(this);
        }

        public void Navigate(string uri) { Start(uri, "Page.navigate", environment.Json.Serialize(new { url = uri })); }
        internal void Reload() { Start(source, "Page.reload", "{}"); }

        /// <summary>
        /// Raises NavigationStarting; a cancelled navigation completes unsuccessfully without
        /// loading, and any other completes when the page's load event fires, or at once when
        /// chromium reports that it failed.
        /// </summary>
        void Start(string uri, string method, string parameters) {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, ++lastNavigation);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { Complete(starting.NavigationId, false, 0); return; }
            source = uri; loading = starting.NavigationId; status = 0;
            environment.Send(Session, method, parameters).ContinueWith(task => {
                object error;
                if (task.IsFaulted || task.Result.TryGetValue("errorText", out error) && Convert.ToString(error).Length > 0) Complete(starting.NavigationId, false, status);
            });
        }

        void Complete(ulong navigation, bool loaded, int code) {
            if (loading == navigation) loading = 0;
            context.Post(state => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(navigation, loaded && code < 400, code)), null);
        }

        internal void Handle(string method, Dictionary<string, object> values) {
            if (method == "Network.responseReceived" && CoreWebView2Environment.Text(values, "type") == "Document" && CoreWebView2Environment.Text(values, "frameId") == Target) status = Convert.ToInt32(CoreWebView2Environment.Text(values["response"] as Dictionary<string, object>, "status"));
            else if (method == "Page.loadEventFired" && loading != 0) Complete(loading, true, status);
        }

        internal void WindowOpened(string target) {
            context.Post(state => {
                var request = new CoreWebView2NewWindowRequestedEventArgs();
                NewWindowRequested?.Invoke(this, request);
                if (request.Handled) environment.CloseTarget(target);
            }, null);
        }

        internal void Command(string method, object parameters) { environment.Send(Session, method, environment.Json.Serialize(parameters)).ContinueWith(task => task.Exception); }
        internal void Close() { environment.Forget(this); }

        public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) {
            return environment.Json.Serialize(await environment.Send(Session, methodName, parametersAsJson));
        }

        /// <summary>
        /// The script's completion value as JSON text; undefined, a thrown error or a value that
        /// cannot be serialized give "null", as in WebView2.
        /// </summary>
        public async Task<string> ExecuteScriptAsync(string javaScript) {
            Dictionary<string, object> reply;
            try { reply = await environment.Send(Session, "Runtime.evaluate", environment.Json.Serialize(new { expression = javaScript, returnByValue = true })); }
            catch (InvalidOperationException) { return "null"; }
            object value;
            return !reply.ContainsKey("exceptionDetails") && ((Dictionary<string, object>)reply["result"]).TryGetValue("value", out value) ? environment.Json.Serialize(value) : "null";
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
            return (string)(await environment.Send(Session, "Page.addScriptToEvaluateOnNewDocument", environment.Json.Serialize(new { source = javaScript })))["identifier"];
        }
    }
}
