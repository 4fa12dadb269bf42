/*
 * Holds the collector's persisted state and network helpers. Settings, the daily schedule and the
 * data token are written to a temporary ".new" file that then replaces or becomes the real file,
 * so a reader never sees a half-written file. Settings and token are encrypted with DPAPI for the
 * current user; the schedule is plain JSON. Every collector POST goes through
 * SoccerConnection.Post. SoccerRetryWindow paces retries after failures, and
 * SoccerObservationUpload keeps a sample pending until the server acknowledges it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Windows.Forms;

internal sealed class SoccerClientSettings
{ internal const string DefaultMain = "https://www.main-portal.example";

    /// <summary>
    /// Upper bound that Load enforces on max_pages; the lower bound is 1.
    /// </summary>
    internal const int MaxPages = 6;

    public string quamedex_url { get; set; }
    public string server_id { get; set; }
    public string server_name { get; set; }
    public string server_url { get; set; }
    public string device { get; set; }
    public int max_pages { get; set; }

    /// <summary>
    /// The value from DataServerDirectory.Url must use HTTPS, otherwise this throws; Load calls it
    /// only as a check on quamedex_url.
    /// </summary>
    internal static string MainAddress(string address)
    { string url=DataServerDirectory.Url(address);
      if ((new Uri(url)).Scheme!=Uri.UriSchemeHttps) throw new InvalidOperationException("PMGO 主服地址请使用 HTTPS");
      return url;
    }


    /// <summary>
    /// Throws when no sub-server has been picked; otherwise the picked service_url goes through
    /// DataServerDirectory.Url.
    /// </summary>
    internal static string Route(DataServerChoice selected)
    { if (selected == null) throw new InvalidOperationException("请从 PMGO 列表选择上报子服务器");
      return DataServerDirectory.Url(selected.service_url);
    }

    /// <summary>
    /// Plain concatenation, so server_url is expected without a trailing slash, e.g.
    /// ".../api/collector/soccer/observe".
    /// </summary>
    internal string CollectorEndpoint(string action)
    { return server_url + "/api/collector/soccer/" + action; }


    /// <summary>
    /// Returns null only when the file is missing. A file that exists but cannot be decrypted,
    /// parsed or validated throws instead.
    /// </summary>
    internal static SoccerClientSettings Load(string path)
    {
        if (!File.Exists(path)) return null;
        byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        var serializer=new JavaScriptSerializer();
        SoccerClientSettings value = serializer.Deserialize<SoccerClientSettings>(Encoding.UTF8.GetString(plain));
        // max_pages must be 1 to MaxPages, device non-blank and at most 80 characters, and
        // server_id non-blank.
        if (value == null || value.max_pages < 1 || value.max_pages > MaxPages
           || String.IsNullOrWhiteSpace(value.device) || value.device.Length > 80
           || String.IsNullOrWhiteSpace(value.server_id)) throw new InvalidDataException("保存的足球子服配置无效");
        // quamedex_url is only checked here; server_url is replaced by its DataServerDirectory.Url
        // form.
        MainAddress(value.quamedex_url);value.server_url=DataServerDirectory.Url(value.server_url);

        return value;
    }

    internal void Save(string path)
    {
        // Writing beside the target and then swapping means a crash mid-write leaves the previous
        // settings intact.
        string temporary = path + ".new";
        var serializer = new JavaScriptSerializer();
        byte[] plain = Encoding.UTF8.GetBytes(serializer.Serialize(this));
        File.WriteAllBytes(temporary, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }
}

/// <summary>
/// Detects a match clock that has stopped advancing during the first or second half.
/// </summary>
internal sealed class FootballClockWatch
{ string phase;int minute;DateTime changed,lastSample;
  /// <summary>
  /// Returns true once the same stage and minute have been seen for more than 5 minutes of
  /// continuous sampling. After that it returns true again every further 5 minutes while the clock
  /// stays stuck.
  /// </summary>
  internal bool Observe(string stage,int? current,DateTime now)
  { if ((stage!="first" && stage!="second") || current==null || current.Value<0 || current.Value>180)
     { phase=null;return false; }
    // The stall timer restarts when the stage or minute changes, when time goes backwards, or when
    // samples are more than 15 s apart. A gap in sampling is therefore never counted as a stall.
    if (stage!=phase || current.Value!=minute || now<lastSample || now-lastSample>TimeSpan.FromSeconds(15))
      changed=now;
    phase=stage;minute=current.Value;lastSample=now;
    if (now-changed<=TimeSpan.FromMinutes(5)) return false;
    // Restarting the timer here is what spaces repeated reports 5 minutes apart.
    changed=now;
    return true;
  }
}

internal static class SoccerConnection
{ internal static string ProxyAddress(string text)
  { text=(text??"").Trim();
    if (text.Length==0) return "";
    // A bare "host:port" is given an http scheme so that only the authority has to be typed.
    if (!text.Contains("://")) text="http://"+text;
    Uri uri; if (text.Any(Char.IsWhiteSpace) || !Uri.TryCreate(text,UriKind.Absolute,out uri) || uri.Scheme!="http" || uri.Port<1 || uri.UserInfo.Length!=0 || uri.AbsolutePath!="/" || uri.Query.Length!=0 || uri.Fragment.Length!=0)
      throw new ArgumentException("代理留空表示直连，或填写 HTTP / Clash Mixed 地址，例如 127.0.0.1:7890");
    return uri.GetLeftPart(UriPartial.Authority);
  }
  internal static HttpClientHandler Handler(string proxy)
  { proxy=ProxyAddress(proxy);
    // Redirects are not followed, so a redirect response reaches Post as a non-success status.
    return new HttpClientHandler { AllowAutoRedirect=false, UseProxy=proxy.Length>0, Proxy=proxy.Length==0?null:new WebProxy(proxy,false), MaxConnectionsPerServer=16 };
  }
  /// <summary>
  /// Chromium command-line switches for the WebView2 browser environment. With no proxy,
  /// the browser is forced to connect directly rather than use system proxy settings.
  /// </summary>
  internal static string BrowserArguments(string proxy)
  { proxy=ProxyAddress(proxy);return proxy.Length==0?"--no-proxy-server":"--proxy-server="+proxy; }
  /// <summary>
  /// An acknowledgement is an object carrying a boolean "close" entry; its value is not inspected.
  /// </summary>
  internal static bool ValidAcknowledgement(object data) { var value=data as IDictionary<string,object>;object closeValue; return value!=null && value.TryGetValue("close",out closeValue) && closeValue is bool; }
  /// <summary>
  /// Returns the response's "data" value, or null when an observe POST gets 409. Own error messages
  /// embed route, and the outer catches use that to tell them apart. The caller's cancellation is
  /// rethrown as is, another cancellation such as a timeout becomes a timeout error, and foreign
  /// HttpRequestExceptions are wrapped as connection failures.
  /// </summary>
  internal static async Task<object> Post(HttpClient http,JavaScriptSerializer json,SoccerClientSettings target,string secret,string path,object payload,bool checkConnection,string proxy,CancellationToken cancellation)
  { string endpoint=target.CollectorEndpoint(path); string mode=String.IsNullOrEmpty(proxy)?"直连":"显式代理", route=mode+" · POST "+endpoint;
    try{ using(var request=new HttpRequestMessage(HttpMethod.Post,endpoint))
      { request.Headers.Add("X-Data-Token",secret);request.Headers.Accept.ParseAdd("application/json");
        request.Content=new StringContent(json.Serialize(payload),Encoding.UTF8,"application/json");
        using(var response=await http.SendAsync(request,cancellation))
        { if (response.StatusCode==HttpStatusCode.Conflict && path=="observe") return null;
          // Known statuses get a hint suffix; 400 is read as a version mismatch only when
          // checkConnection is set.
          if (!response.IsSuccessStatusCode) { string message=response.StatusCode==HttpStatusCode.Unauthorized?" · 数据 Token 无效":response.StatusCode==HttpStatusCode.NotFound?" · 节点未部署足球 V2 接口":response.StatusCode==HttpStatusCode.BadRequest&&checkConnection?" · 接口版本不兼容":response.StatusCode==HttpStatusCode.ServiceUnavailable?" · 节点比分服务暂不可用":""; string server=response.Headers.Server.ToString();
          // The Server header is stripped of control characters and cut to 80 characters before it
          // goes into the message. The thrown exception keeps the status code for callers.
          server=new string(server.Where(c=>!Char.IsControl(c)).Take(80).ToArray()); throw new SoccerHttpException(response.StatusCode,"足球 V2 HTTP "+(int)response.StatusCode+"（"+route+(server.Length==0?"":" · Server="+server)+message+"）"); }
          string text=await response.Content.ReadAsStringAsync();
          try{ var document=json.Deserialize<Dictionary<string,object>>(text);object data;
               // Accepted only when the body is a JSON object with non-null data, any "status" is
               // not "error", and observe data passes ValidAcknowledgement. Parse errors fall
               // through to the format error below.
               if (document!=null && document.TryGetValue("data",out data) && data!=null && (!document.TryGetValue("status",out object state) || Convert.ToString(state)!="error") && (path!="observe" || ValidAcknowledgement(data)))
                 return data;
             }catch(ArgumentException){}catch(InvalidOperationException){}
          throw new HttpRequestException("足球 V2 响应格式无效（"+route+"）");
        }
      }
    }catch(OperationCanceledException ex){ if (cancellation.IsCancellationRequested) throw; throw new HttpRequestException("足球 V2 请求超时（"+route+"）",ex); }
     catch(HttpRequestException ex){ if (ex.Message.Contains(route)) throw; throw new HttpRequestException("足球 V2 连接失败（"+route+"）",ex); }
  }
}
internal sealed class SoccerHttpException:HttpRequestException
{ internal HttpStatusCode StatusCode{get;private set;}
  internal SoccerHttpException(HttpStatusCode statusCode,string message):base(message){StatusCode=statusCode;}
}

/// <summary>
/// Each Failed call sets the next attempt 2, 4, 8, then at most 10 seconds after now (failures 1,
/// 2, 3, 4 and more).
/// </summary>
internal sealed class SoccerRetryWindow
{ DateTime nextLog;
  internal int Failures{get;private set;} internal DateTime NextAttempt{get;private set;}
  internal bool Ready(DateTime now){ return now>=NextAttempt; }
  /// <summary>
  /// The return value allows a log line at most once every 30 seconds; the counter is capped so it
  /// cannot overflow.
  /// </summary>
  internal bool Failed(DateTime now){ Failures=Math.Min(Failures+1,1000000);NextAttempt=now.AddSeconds(Math.Min(10,Math.Pow(2,Math.Min(Failures,4))));if (now<nextLog) return false;nextLog=now.AddSeconds(30);return true; }
  /// <summary>
  /// Returns true when this success ends a run of failures, and clears the log throttle as well.
  /// </summary>
  internal bool Succeeded(){ bool recovered=Failures>0;Failures=0;NextAttempt=nextLog=DateTime.MinValue;return recovered; }
}
internal sealed class SoccerObservationUpload
{ internal int Sequence;internal Dictionary<string,object> Pending;
  internal readonly SoccerRetryWindow Retry=new SoccerRetryWindow();
  /// <summary>
  /// Pending stays set on a null (409) reply or any exception, so the same sample is sent again.
  /// Only an acknowledged sample advances Sequence from its "seq" entry and clears Pending.
  /// </summary>
  internal async Task<object> Submit(Func<Dictionary<string,object>,Task<object>> send)
  { Dictionary<string,object> sample=Pending; if (sample==null) throw new InvalidOperationException("没有待上报采样");
    object data=await send(sample); if (data==null) return null; if (!SoccerConnection.ValidAcknowledgement(data)) throw new HttpRequestException("足球 V2 确认响应格式无效，保留原采样"); Sequence=Convert.ToInt32(sample["seq"]); Pending=null;return data;
  }
}

internal sealed class CalendarSchedule
{ internal const string DefaultTimes="06:00,14:00,20:00";
  public string times=DefaultTimes;public bool enabled=true;public double next_at;
  /// <summary>
  /// Accepts hours with an optional minute, e.g. "20:00, 6，14：00" becomes "06:00,14:00,20:00".
  /// Times are sorted and duplicates collapse. An empty item, as from a trailing comma, fails the
  /// match and throws.
  /// </summary>
  internal static string Normalize(string value)
  { if (String.IsNullOrWhiteSpace(value) || value.Length>512) throw new InvalidOperationException("请填写每日时刻，例如 06:00,14:00,20:00（北京时间）");
    var minutes=new SortedSet<int>();
    foreach(string item in Regex.Split(value.Trim(),@"[,，;；、\s]+")) {
      Match m=Regex.Match(item,@"^([0-9]{1,2})(?:[:：]([0-9]{2}))?$");int hour=m.Success?Int32.Parse(m.Groups[1].Value):-1,minute=m.Success&&m.Groups[2].Success?Int32.Parse(m.Groups[2].Value):0;
      if (hour<0 || hour>23 || minute>59) throw new InvalidOperationException("采集时刻应为00:00至23:59，用逗号分隔");
      minutes.Add(hour*60+minute);
    }
    // The limit applies after duplicates are removed.
    if (minutes.Count>24) throw new InvalidOperationException("每日最多设置24个采集时刻");
    return String.Join(",",minutes.Select(n=>(n/60).ToString("00",CultureInfo.InvariantCulture)+":"+(n%60).ToString("00",CultureInfo.InvariantCulture)));
  }
  internal static double Stamp(DateTimeOffset at)
  { return (at-new DateTimeOffset(1970,1,1,0,0,0,TimeSpan.Zero)).TotalSeconds; }
  /// <summary>
  /// Returns Unix seconds of the next listed time in UTC+8, strictly after now unless inclusive is
  /// set.
  /// </summary>
  internal static double Next(string value,DateTimeOffset now,bool inclusive=false)
  { DateTimeOffset beijing=now.ToOffset(TimeSpan.FromHours(8)),midnight=new DateTimeOffset(beijing.Year,beijing.Month,beijing.Day,0,0,0,TimeSpan.FromHours(8));
    int[] values=Normalize(value).Split(',').Select(s=> Int32.Parse(s.Substring(0,2))*60+Int32.Parse(s.Substring(3,2))).ToArray();
    // Times are ascending, so the first match is the earliest, e.g. at 13:00 with the default
    // times this gives 14:00 today.
    foreach(int minute in values){DateTimeOffset at=midnight.AddMinutes(minute);if (inclusive?at>=beijing:at>beijing) return Stamp(at);}
    // Nothing left today, so the first time of tomorrow is used; Normalize guarantees at least one
    // value.
    return Stamp(midnight.AddDays(1).AddMinutes(values[0]));
  }
  /// <summary>
  /// A missing file gives the defaults. A missing or non-finite next_at is recomputed inclusively
  /// and saved at once.
  /// </summary>
  internal static CalendarSchedule Load(string path,DateTimeOffset now)
  { CalendarSchedule saved=File.Exists(path)?new JavaScriptSerializer().Deserialize<CalendarSchedule>(File.ReadAllText(path)):new CalendarSchedule();if (saved==null) throw new InvalidOperationException("定时配置为空，请重新保存");
    saved.times=Normalize(saved.times);if (saved.next_at<=0 || Double.IsNaN(saved.next_at) || Double.IsInfinity(saved.next_at)) { saved.next_at=Next(saved.times,now,true); saved.Save(path); }
    return saved;
  }
  internal void Save(string path)
  { Directory.CreateDirectory(Path.GetDirectoryName(path));string temporary=path+".new";File.WriteAllText(temporary,new JavaScriptSerializer().Serialize(this),new UTF8Encoding(false));if (File.Exists(path)) File.Replace(temporary,path,null);else File.Move(temporary,path); }
  /// <summary>
  /// The due time is kept unless the times changed, the schedule is being switched on, or none was
  /// set. Fields change only after the file is saved.
  /// </summary>
  internal void Configure(string value,bool active,string path,DateTimeOffset now)
  { string normalized=Normalize(value);CalendarSchedule next=new CalendarSchedule { times=normalized,enabled=active,next_at=next_at };if (times!=normalized || (!enabled && active) || next_at<=0) next.next_at=Next(normalized,now,true);next.Save(path);times=next.times;enabled=next.enabled;next_at=next.next_at; }
  /// <summary>
  /// Returns true once per due slot. Advancing exclusively from now keeps a slot equal to now from
  /// being claimed twice.
  /// </summary>
  internal bool Claim(string path,DateTimeOffset now)
  { if (!enabled || next_at>Stamp(now)) return false;Advance(path,now);return true; }
  /// <summary>
  /// Moves past an overdue slot without reporting it, even when the schedule is disabled.
  /// </summary>
  internal void SkipElapsed(string path,DateTimeOffset now)
  { if (next_at<=Stamp(now)) Advance(path,now); }
  void Advance(string path,DateTimeOffset now)
  { CalendarSchedule next=new CalendarSchedule { times=times,enabled=enabled,next_at=Next(times,now) };next.Save(path);next_at=next.next_at; }
}

internal static class SharedDataToken
{ static readonly string DirectoryPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PMGODataConnection");static readonly string TokenPath=Path.Combine(DirectoryPath,"token.dat");
  /// <summary>
  /// A token is "dct1_" followed by exactly 64 lowercase hex digits.
  /// </summary>
  internal static bool IsShared(string token) { return token!=null && Regex.IsMatch(token,@"\Adct1_[0-9a-f]{64}\z"); }
  internal static string Require(string input)
  { string secret=TrimPaste(input);
    // Strips one pair of surrounding quotes, straight, backtick or curly, left from copying, and
    // trims again inside them.
    if (secret.Length>=2) { char first=secret[0],last=secret[secret.Length-1]; if ((first==last && (first=='"' || first=='\'' || first=='`')) || (first=='“' && last=='”')) secret=TrimPaste(secret.Substring(1,secret.Length-2)); }
    if (secret.Length==0) throw new InvalidOperationException("请先填写 PMGO 数据 Token");
    if (!IsShared(secret)) throw new InvalidOperationException("数据 Token 格式有误，请重新复制");
    return secret;
  }
  static string TrimPaste(string value)
  { return (value??"").Trim().Trim('\uFEFF','\u200B').Trim(); }
  /// <summary>
  /// Returns fallback when the file is missing, unreadable or not decryptable, or holds an invalid
  /// token.
  /// </summary>
  internal static string Read(string fallback)
  { try { if (!File.Exists(TokenPath)) return fallback??"";
      string value=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(TokenPath),null,DataProtectionScope.CurrentUser));
      return IsShared(value)?value:(fallback??"");
    }catch(IOException){return fallback??"";}catch(UnauthorizedAccessException){return fallback??"";}catch(CryptographicException){return fallback??"";} }
  /// <summary>
  /// Invalid tokens and tokens equal to the stored one are ignored. The named mutex serializes
  /// writers across processes of the same session, waiting at most 3 seconds. An abandoned mutex
  /// counts as acquired, and it is released only when held.
  /// </summary>
  internal static void Save(string token)
  { if (!IsShared(token) || Read("")==token) return;
    using(var mutex=new Mutex(false,@"Local\PMGODataConnection.Token"))
    { bool owned=false;try{ try{owned=mutex.WaitOne(TimeSpan.FromSeconds(3));}catch(AbandonedMutexException){owned=true;} if(!owned) throw new IOException("无法保存数据 Token，请稍后重试");Directory.CreateDirectory(DirectoryPath);string tmp=TokenPath+".new";File.WriteAllBytes(tmp,ProtectedData.Protect(Encoding.UTF8.GetBytes(token),null,DataProtectionScope.CurrentUser));if (File.Exists(TokenPath)) File.Replace(tmp,TokenPath,null);else File.Move(tmp,TokenPath);}finally{if(owned) mutex.ReleaseMutex();}
    }
  }
}

internal sealed class DataServerChoice
{ public string id {get;set;}
  public string name {get;set;}
  public string provider {get;set;}
  public string public_ip {get;set;}
  public string service_url {get;set;}
  /// <summary>
  /// Display text, e.g. "name · ip · provider".
  /// </summary>
  public override string ToString(){ return name+" · "+public_ip+" · "+provider; }
}
internal sealed class DataDirectorySettings
{ public string quamedex_url { get; set; }
  public List<DataServerChoice> servers { get; set; }
  public Dictionary<string,string> targets { get; set; }
  /// <summary>
  /// The constructor makes sure the server list and targets are never null, even when a
  /// deserialized document omits them.
  /// </summary>
  public DataDirectorySettings(){ quamedex_url=""; servers=new List<DataServerChoice>(); targets=new Dictionary<string,string>(); }
}
