/*
 * Fetches the model directory visible to a key with one bounded GET, then checks that the listed
 * ids cover what the key's role needs. Every problem is reported as an OperationFailure whose code
 * starts with the role name. Read enforces a timeout, a byte limit and a strict JSON shape, then
 * hands the distinct ids to ValidateRole, which can also be called on its own. VisibilityFailure
 * attaches counts of what was seen.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using RenteVik.Next.Application;
using RenteVik.Next.Domain;
namespace RenteVik.Configurator;

/// <summary>Bounded main-key discovery/visibility checker; never transmits chat prompts.</summary>
public sealed class ModelDirectoryVerifier(Func<HttpClient>? createClient=null,TimeSpan? timeout=null)
{
    public static readonly Uri Endpoint=new("https://models-gateway.example/v1/models");
    public const int MaximumBytes=2*1024*1024;
    public async Task<string[]> Read(string secret,string role,CancellationToken cancellation=default)
    {
        if(role is not("gpt"or"auto")) throw new ArgumentException("KEY_ROLE_INVALID");
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(timeout??TimeSpan.FromSeconds(25));
        // A supplied factory replaces the default client. The default client has redirects
        // disabled, so a redirect response arrives as a non-success status.
        using var http=createClient?.Invoke()??new HttpClient(new HttpClientHandler{AllowAutoRedirect=false});
        using var request=new HttpRequestMessage(HttpMethod.Get,Endpoint);
        request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",secret);
        // If the caller cancels, the cancellation propagates unchanged, while the deadline firing
        // becomes KEY_CHECK_TIMEOUT. HTTP and stream errors become KEY_CHECK_FAILED and malformed
        // JSON becomes KEY_DIRECTORY_INVALID. The IOException filter lets failures raised inside
        // this block pass through as they are.
        try
        {
            using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,deadline.Token);
            // 401 and 403 map to KEY_REJECTED, and any other non-success status, redirects
            // included, maps to KEY_CHECK_FAILED with the numeric status kept.
            if(!response.IsSuccessStatusCode) throw Failure(role,response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden?"KEY_REJECTED":"KEY_CHECK_FAILED",(int)response.StatusCode);
            // This header check only rejects early; the loop enforces the 2 MiB limit even when no
            // length is sent.
            if(response.Content.Headers.ContentLength>MaximumBytes) throw Failure(role,"KEY_DIRECTORY_INVALID");
            await using var input=await response.Content.ReadAsStreamAsync(deadline.Token);
            using var buffer=new MemoryStream();
            var chunk=new byte[16*1024];
            int read;
            while((read=await input.ReadAsync(chunk,deadline.Token))>0){if(buffer.Length+read>MaximumBytes)throw Failure(role,"KEY_DIRECTORY_INVALID");buffer.Write(chunk,0,read);}
            using var document=JsonDocument.Parse(buffer.ToArray());
            if(document.RootElement.ValueKind!=JsonValueKind.Object||!document.RootElement.TryGetProperty("data",out var data)||data.ValueKind!=JsonValueKind.Array||data.GetArrayLength() is 0 or>10_000) throw Failure(role,"KEY_DIRECTORY_INVALID");
            var ids=new HashSet<string>(StringComparer.Ordinal);
            foreach(var entry in data.EnumerateArray())
            {
                // Each entry needs a non-empty string id of at most 200 characters, and duplicates
                // collapse in the ordinal set.
                if(entry.ValueKind!=JsonValueKind.Object||!entry.TryGetProperty("id",out var id)||id.ValueKind!=JsonValueKind.String||id.GetString() is not {Length:>0 and<=200} model)throw Failure(role,"KEY_DIRECTORY_INVALID");
                ids.Add(model);
            }
            var values=ids.ToArray();
            ValidateRole(role,values);
            return values;
        }
        catch(OperationCanceledException) when(!cancellation.IsCancellationRequested){throw Failure(role,"KEY_CHECK_TIMEOUT");}
        catch(HttpRequestException){throw Failure(role,"KEY_CHECK_FAILED");}
        catch(IOException ex) when(ex is not OperationFailure){throw Failure(role,"KEY_CHECK_FAILED");}
        catch(JsonException){throw Failure(role,"KEY_DIRECTORY_INVALID");}
    }

    public static void ValidateRole(string role,IReadOnlyCollection<string> ids)
    {
        // The "gpt" role needs a conversation model from the family matching its name. The "auto"
        // role needs one from any other family plus one of three image ids. Any other role passes
        // unchecked.
        if(role=="gpt"&&!ids.Any(id=>ProductModels.IsConversation(id)&&ProductModels.FamilyOf(id)=="GPT"))throw VisibilityFailure(role,"KEY_MODELS_MISSING",ids);
        if(role=="auto")
        {
            if(!ids.Any(id=>ProductModels.IsConversation(id)&&ProductModels.FamilyOf(id)!="GPT"))throw VisibilityFailure(role,"KEY_MODELS_MISSING",ids);
            if(!ids.Any(id=>id is "gpt-image-2"or"gpt-image-2-high"or"gpt-image-2.5"))throw VisibilityFailure(role,"KEY_IMAGE_MISSING",ids);
        }
    }
    private static OperationFailure VisibilityFailure(string role,string code,IReadOnlyCollection<string> ids)
    {
        var gpt=ids.Count(id=>ProductModels.IsConversation(id)&&ProductModels.FamilyOf(id)=="GPT");
        var other=ids.Count(id=>ProductModels.IsConversation(id)&&ProductModels.FamilyOf(id)!="GPT");
        var image=ids.Count(id=>id is "gpt-image-2"or"gpt-image-2-high"or"gpt-image-2.5");
        var failure=Failure(role,code);
        // Example: two matching-family models, no others and one image id give a SourceId of
        // "visible_gpt_2_other_0_image_1".
        return new(failure.Details with{SourceId=$"visible_gpt_{gpt}_other_{other}_image_{image}"});
    }
    /// <summary>
    /// Example: role "auto" with code "KEY_REJECTED" yields "AUTO_KEY_REJECTED".
    /// </summary>
    private static OperationFailure Failure(string role,string code,int? status=null)=>new(new FailureDetails(role.ToUpperInvariant()+"_"+code,"KeyVerification","VerifyModelDirectory","DirectoryCheck","0x00000000",status));
}
