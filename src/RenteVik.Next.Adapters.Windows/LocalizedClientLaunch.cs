/*
 * Starts a bundled launcher process to prepare a local proxy connection. It polls a status file
 * that the launcher writes until the file reports a PAC URL, an error or a timeout. It then checks
 * the PAC script served at that URL. Launch wires Prepare into LocalizedClientLaunch.Run, which
 * throws for any state that is not ready and only then calls the activation callback with the URL.
 * Status lines are pipe-separated tokens that Parse maps to LOCALIZATION_* codes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RenteVik.Next.Adapters.Windows;

public sealed class LocalizationSupport
{
    /// <summary>
    /// Available checks each of these paths relative to the component root; index 0 is the
    /// executable that Prepare starts.
    /// </summary>
    private static readonly string[] Required=["RenteVik-Codex-Launcher.exe","payload/Mihomo/mihomo.exe","licenses/Mihomo-LICENSE.txt"];
    private readonly string component;
    private readonly string status;
    public LocalizationSupport(string componentRoot,string statusDirectory){component=componentRoot;status=statusDirectory;}
    public bool Available=>Required.All(name=>File.Exists(Path.Combine(component,name)));
    public async Task<LocalizationState> Launch(IProgress<RenteVik.Next.Application.OperationProgress>? progress,System.Threading.CancellationToken cancellation)
    {
        LocalizationState? result=null;
        // result keeps Prepare's state so Launch can return it; Run throws for non-ready states,
        // so Launch only returns after activation has run.
        await LocalizedClientLaunch.Run(async ct=>{var prepared=await Prepare(progress,ct);result=prepared;return prepared;},async pac=>{
            var client=await new WindowsAppx(null,null,null).Inspect(cancellation);
            await Task.Run(()=>OfficialClientActivation.Activate(client,pac),cancellation);
        },cancellation);
        return result!;
    }
    public async Task<LocalizationState> Prepare(IProgress<RenteVik.Next.Application.OperationProgress>? progress,System.Threading.CancellationToken cancellation)
    {
        if(!Available)return new LocalizationState("LOCALIZATION_COMPONENT_MISSING",false,false);
        // The directory is created and restricted before the launcher is told to write into it.
        Directory.CreateDirectory(status);ManagedPaths.Restrict(status);
        // A fresh random name per call keeps one run from reading another run's status.
        var path=Path.Combine(status,Guid.NewGuid().ToString("N")+".status");
        var start=new ProcessStartInfo(Path.Combine(component,Required[0]))
        {WorkingDirectory=component,UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden};
        start.ArgumentList.Add("--prepare-connection");start.ArgumentList.Add("--status");start.ArgumentList.Add(path);
        using var process=Process.Start(start)??throw new IOException("LOCALIZATION_START_FAILED");
        var timer=Stopwatch.StartNew();
        // Polls every 250 ms for up to 210 seconds, about 840 rounds.
        while(timer.Elapsed<TimeSpan.FromSeconds(210))
        {
            cancellation.ThrowIfCancellationRequested();
            // Exit is sampled before the read, so a final status written just before exit is still
            // read below.
            var exited=process.HasExited;
            // A missing file, one over 1024 bytes, or a read IOException leaves code empty, which
            // Parse maps to LOCALIZATION_STARTING, so polling simply continues.
            var code="";try{if(File.Exists(path)&&new FileInfo(path).Length<=1024)code=File.ReadAllText(path).Trim();}catch(IOException){}
            var state=Parse(code);
            if(state.Ready)return await VerifyPac(state,cancellation);
            // A DEGRADED status is returned as retrying rather than waited on.
            if(state.Retrying||Error(state.Code))return state;
            progress?.Report(new(state.Code,default,default,true));
            // An exit is only reported after its last status has been handled, so this code means
            // the launcher ended without a ready or terminal status.
            if(exited)return new("LOCALIZATION_EXITED_BEFORE_READY",false,false);
            await Task.Delay(250,cancellation);
        }
        return new("LOCALIZATION_WAIT_TIMEOUT",false,false);
    }
    /// <summary>
    /// Splits on '|' and switches on the first token; for example
    /// "ERROR|SUBSCRIPTION_FETCH_FAILED|TIMEOUT" gives LOCALIZATION_FETCH_FAILED_TIMEOUT, while an
    /// empty or unknown status gives LOCALIZATION_STARTING.
    /// </summary>
    public static LocalizationState Parse(string code)
    {
        var parts=code.Split('|');
        return parts[0]switch
        {
            "READY"when IsPacUrl(parts.ElementAtOrDefault(1))=>new("LOCALIZATION_READY",true,false,parts[1]),
            "READY"=>new("LOCALIZATION_PROTOCOL_MISMATCH",false,false),
            "DEGRADED"=>new("LOCALIZATION_RETRYING",false,true),
            "ERROR"=>new(parts.ElementAtOrDefault(1)switch
            {
                "LAUNCHER_INIT"=>"LOCALIZATION_INIT_FAILED","MANAGED_FILES_MISSING"=>"LOCALIZATION_FILES_MISSING",
                "SUBSCRIPTION_INVALID"=>"LOCALIZATION_SUBSCRIPTION_INVALID","SUBSCRIPTION_FETCH_FAILED"=>"LOCALIZATION_FETCH_FAILED"+SubscriptionSuffix(parts.ElementAtOrDefault(2),true),
                "CONNECTION_NOT_READY"=>"LOCALIZATION_CONNECTION_NOT_READY","ACTIVATION_FAILED"=>"LOCALIZATION_ACTIVATION_FAILED",
                "KEY_REQUIRED"=>"LOCALIZATION_KEY_REQUIRED","ACCESS_DENIED"=>"LOCALIZATION_ACCESS_DENIED","CONFIG_INVALID"=>"LOCALIZATION_CONFIG_INVALID",
                "SERVICE_UNAVAILABLE"=>"LOCALIZATION_SERVICE_UNAVAILABLE",_=>"LOCALIZATION_UNKNOWN_ERROR"},false,false),
            "STAGE"=>parts.ElementAtOrDefault(1)switch{"SUBSCRIPTION"=>new("LOCALIZATION_FETCH_CONFIG"+SubscriptionSuffix(parts.ElementAtOrDefault(2),false),false,false),
                "PROVIDER"=>new("LOCALIZATION_CONNECT_NODE",false,false),
                "TUNNEL" when IsProbeResult(parts.ElementAtOrDefault(2))=>new("LOCALIZATION_PROBE_"+parts[2],false,false),
                "TUNNEL"=>new("LOCALIZATION_PROBE",false,false),_=>new("LOCALIZATION_STARTING",false,false)},
            _=>new("LOCALIZATION_STARTING",false,false)
        };
    }
    /// <summary>
    /// Appends "_" plus the value only if it has at most 80 characters and matches the allowed set,
    /// such as "DIRECT_TIMEOUT_SYSTEM_PROXY_HTTP_502" for failures or "SYSTEM_PROXY_READY" for
    /// stages; otherwise it appends nothing.
    /// </summary>
    private static string SubscriptionSuffix(string?value,bool failure)
    {
        var pattern=failure
            ?"\\A(?:TIMEOUT|INVALID_ADDRESS|DIRECT_(?:TIMEOUT|TLS_ERROR|NETWORK_ERROR|INVALID_CONTENT|HTTP_[1-5][0-9]{2})_SYSTEM_PROXY_(?:TIMEOUT|TLS_ERROR|NETWORK_ERROR|INVALID_CONTENT|HTTP_[1-5][0-9]{2}))\\z"
            :"\\A(?:DIRECT|SYSTEM_PROXY)(?:_(?:READY|(?:TIMEOUT|TLS_ERROR|NETWORK_ERROR|INVALID_CONTENT|HTTP_[1-5][0-9]{2})))?\\z";
        return value is not null&&value.Length<=80&&Regex.IsMatch(value,pattern)?"_"+value:"";
    }
    /// <summary>
    /// Accepts TIMEOUT, TLS_ERROR, CONNECT_ERROR or HTTP_100 to HTTP_599, so
    /// "STAGE|TUNNEL|HTTP_503" becomes LOCALIZATION_PROBE_HTTP_503.
    /// </summary>
    private static bool IsProbeResult(string? result)=>result is "TIMEOUT"or"TLS_ERROR"or"CONNECT_ERROR"
        ||result is not null&&Regex.IsMatch(result,"\\AHTTP_[1-5][0-9]{2}\\z");
    public static bool IsPacUrl(string? value)=>Uri.TryCreate(value,UriKind.Absolute,out var uri)
        &&uri.Scheme=="http"&&uri.Host=="127.0.0.1"&&uri.Port is>0 and<65536&&uri.AbsolutePath=="/proxy.pac"
        &&uri.UserInfo.Length==0&&uri.Query.Length==0&&uri.Fragment.Length==0;
    /// <summary>
    /// Fetches the PAC directly, without a proxy or redirects, with a 5 s timeout and a 4096-byte
    /// cap. The body must match the single-host template exactly; any mismatch or fetch failure
    /// yields LOCALIZATION_PAC_UNAVAILABLE.
    /// </summary>
    private static async Task<LocalizationState> VerifyPac(LocalizationState state,System.Threading.CancellationToken cancellation)
    {
        using var handler=new HttpClientHandler{UseProxy=false,AllowAutoRedirect=false};
        using var http=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(5),MaxResponseContentBufferSize=4096};
        try
        {
            var body=await http.GetStringAsync(state.PacUrl,cancellation);
            // The template allows up to five digits, so 99999 would match; the separate range
            // check rejects it.
            if(Regex.IsMatch(body,@"\Afunction FindProxyForURL\(url, host\) \{ if \(host\.toLowerCase\(\) === 'ab\.chatgpt\.com'\) return 'PROXY 127\.0\.0\.1:(?<port>[0-9]{1,5}); DIRECT'; return 'DIRECT'; \}\z")
                &&int.TryParse(Regex.Match(body,@"127\.0\.0\.1:([0-9]+)").Groups[1].Value,out var port)&&port is>0 and<65536)return state;
        }
        catch(Exception error)when(error is HttpRequestException or IOException or OperationCanceledException)
        {
            // An HttpClient timeout also throws OperationCanceledException, but the token is not
            // cancelled then, so it falls through to LOCALIZATION_PAC_UNAVAILABLE; only a real
            // cancellation propagates.
            cancellation.ThrowIfCancellationRequested();
        }
        return new("LOCALIZATION_PAC_UNAVAILABLE",false,false);
    }
    /// <summary>
    /// These are the terminal codes that stop Prepare's polling; progress codes such as
    /// LOCALIZATION_CONNECT_NODE are not listed, and the prefix check covers every suffixed
    /// LOCALIZATION_FETCH_FAILED variant.
    /// </summary>
    private static bool Error(string code)=>code.StartsWith("LOCALIZATION_FETCH_FAILED",StringComparison.Ordinal)||code is "LOCALIZATION_KEY_REQUIRED"or"LOCALIZATION_ACCESS_DENIED"
            or"LOCALIZATION_FILES_MISSING"or"LOCALIZATION_UNKNOWN_ERROR"or"LOCALIZATION_CONFIG_INVALID"
            or"LOCALIZATION_SERVICE_UNAVAILABLE"or"LOCALIZATION_INIT_FAILED"or"LOCALIZATION_SUBSCRIPTION_INVALID"or"LOCALIZATION_CONNECTION_NOT_READY"
            or"LOCALIZATION_ACTIVATION_FAILED" or "LOCALIZATION_PROTOCOL_MISMATCH";
}
public static class LocalizedClientLaunch
{
    public static async Task Run(Func<System.Threading.CancellationToken,Task<LocalizationState>> prepare,
        Func<string,Task> activate,System.Threading.CancellationToken cancellation)
    {
        var state=await prepare(cancellation);
        cancellation.ThrowIfCancellationRequested();
        // If the state is ready but its URL fails the check, LOCALIZATION_PAC_UNAVAILABLE is
        // thrown; otherwise the state's own code is the exception message.
        if(!state.Ready||state.Retrying||!LocalizationSupport.IsPacUrl(state.PacUrl))
            throw new IOException(state.Ready?"LOCALIZATION_PAC_UNAVAILABLE":state.Code);
        await activate(state.PacUrl!);
    }
}
