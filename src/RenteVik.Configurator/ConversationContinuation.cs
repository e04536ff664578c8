/*
 * Switches a set of conversation threads to a target model and provider through short-lived
 * clients from the connect delegate, keeping a JSON receipt of each step so an interrupted switch
 * can be undone. Apply reads the current bindings, saves a "prepared" receipt, writes and reads
 * back the new bindings, saves them, and then checks them again on a new connection before marking
 * the receipt "committed". Any failure after the first save goes to Rollback, which writes back
 * the prior bindings and checks them, then records "rolled_back" or "rollback_required". While a
 * receipt is still pending, Apply is blocked until RecoverPending handles it; Restore undoes a
 * committed switch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenteVik.Next.Adapters.Windows;

namespace RenteVik.Configurator;
public sealed class ConversationContinuation
{
    /// <summary>
    /// Each phase opens and disposes its own client, so each readback that checks persistence goes
    /// through a connection separate from the one that wrote.
    /// </summary>
    private readonly Func<CancellationToken,Task<IThreadBindingClient>> connect;
    private readonly string directory;
    private readonly Action assertExited;
    public ConversationContinuation(Func<CancellationToken,Task<IThreadBindingClient>> connect,
        string directory,Action assertExited){this.connect=connect;this.directory=directory;this.assertExited=assertExited;}
    /// <summary>
    /// Writes to a uniquely named temporary file, flushes it to disk, then replaces or moves it
    /// over the receipt, so a partly written receipt only exists under the temporary name.
    /// </summary>
    private void Save(string file,ContinuationReceipt receipt)
    {
        ManagedPaths.RejectLinks(directory);Directory.CreateDirectory(directory);
        ManagedPaths.Restrict(directory);var temp=file+".next-"+Guid.NewGuid().ToString("N");
        using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
            JsonSerializer.Serialize(stream,receipt);stream.Flush(true);
        }
        if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);
    }
    public async Task<string> Apply(IReadOnlyList<string> ids,IReadOnlySet<string> allowed,
        ConversationBinding target,CancellationToken token,bool preserveSelection=false)
    {
        // Takes 1 to 100 distinct ids, the same limits Read enforces; for example ["a","a"] fails
        // because the distinct count 1 differs from 2.
        if(ids.Count is < 1 or > 100||ids.Distinct().Count()!=ids.Count)
            throw new InvalidDataException("THREAD_SELECTION_INVALID");
        if(HasPending())throw new IOException("THREAD_RECOVERY_PENDING");
        assertExited();
        var receipt=new ContinuationReceipt("switch-"+Guid.NewGuid().ToString("N"),DateTimeOffset.UtcNow,
            target.Model,target.Provider,[],"prepared",null,target.Effort,preserveSelection,null);
        var file=Path.Combine(directory,receipt.Id+".json");var original=new List<ConversationBinding>();
        // A null expected binding only reads the current binding. Every provider is checked
        // against allowed before anything is written, and no receipt exists yet if this fails.
        var client=await connect(token);try{foreach(var id in ids){var prior=await client.Resume(id,null,token);
            if(!allowed.Contains(prior.Provider))throw new IOException("THREAD_PROVIDER_NOT_MANAGED");original.Add(prior);}}
        finally{if(client!=null)await client.DisposeAsync();}
        // The receipt with the original bindings is saved before any change, so a crash from here
        // on leaves a "prepared" receipt that Pending finds.
        receipt=receipt with{Previous=original.ToArray()};Save(file,receipt);var applied=new List<ConversationBinding>();
        try{
            assertExited();client=await connect(token);
            try{foreach(var prior in original){token.ThrowIfCancellationRequested();assertExited();
                // Applied is still null here, so Expected builds the binding from the target
                // settings.
                var expected=Expected(receipt,prior);var actual=await client.Resume(prior.Id,expected,token);
                if(!Matches(actual,expected))throw new IOException("THREAD_BINDING_READBACK_FAILED");applied.Add(actual);}}
            finally{if(client!=null)await client.DisposeAsync();}
        }catch{if(File.Exists(file))await Rollback(original,file,receipt);throw;}
        // After this save, Expected returns the exact readback values, including whatever effort
        // the client reported.
        receipt=receipt with{Applied=applied.ToArray()};Save(file,receipt);
        try{
            assertExited();client=await connect(token);
            try{foreach(var prior in original){
                // Record inequality is stricter than Matches: Effort must also match when it is
                // null.
                if(await client.Resume(prior.Id,null,token)!=Expected(receipt,prior))
                    throw new IOException("THREAD_BINDING_PERSISTENCE_FAILED");}
                // The commit save is inside the try, so if it fails the switch is rolled back.
                Save(file,receipt with{State="committed"});return receipt.Id;}
            finally{if(client!=null)await client.DisposeAsync();}
        }catch{await Rollback(original,file,receipt);throw;}
    }
    /// <summary>
    /// Uses the Applied entry with the same Id if there is one; otherwise builds the full target
    /// binding, or with PreserveSelection only changes the provider. Example: prior (t1,m1,p1,high)
    /// and target (m2,p2,low) give (t1,m2,p2,low), or (t1,m1,p2,high) when preserving.
    /// </summary>
    private static ConversationBinding Expected(ContinuationReceipt receipt,ConversationBinding prior)
    {
        var exact=receipt.Applied?.SingleOrDefault(binding=>binding.Id==prior.Id);
        if(exact!=null)return exact;
        if(!receipt.PreserveSelection)
            return new ConversationBinding(prior.Id,receipt.TargetModel,receipt.TargetProvider,receipt.TargetEffort);
        return prior with{Provider=receipt.TargetProvider};
    }
    /// <summary>
    /// A null expected Effort matches any actual effort.
    /// </summary>
    private static bool Matches(ConversationBinding actual,ConversationBinding expected)=>
        actual.Id==expected.Id&&actual.Model==expected.Model&&actual.Provider==expected.Provider&&
        (expected.Effort==null||actual.Effort==expected.Effort);
    /// <summary>
    /// Uses CancellationToken.None so the caller's cancellation cannot stop an undo partway. Any
    /// failure, including from assertExited, is replaced by THREAD_ROLLBACK_REQUIRED after that
    /// state is saved.
    /// </summary>
    private async Task Rollback(IReadOnlyList<ConversationBinding> original,string file,ContinuationReceipt receipt)
    {
        try{assertExited();var client=await connect(CancellationToken.None);
            try{foreach(var prior in original)if(!Matches(await client.Resume(prior.Id,prior,CancellationToken.None),prior))
                    throw new IOException("THREAD_ROLLBACK_READBACK_FAILED");}
            finally{if(client!=null)await client.DisposeAsync();}
            assertExited();client=await connect(CancellationToken.None);
            try{foreach(var prior in original)if(!Matches(await client.Resume(prior.Id,null,CancellationToken.None),prior))
                    throw new IOException("THREAD_ROLLBACK_PERSISTENCE_FAILED");}
            finally{if(client!=null)await client.DisposeAsync();}
            Save(file,receipt with{State="rolled_back"});
        }catch{Save(file,receipt with{State="rollback_required",Failure="THREAD_ROLLBACK_REQUIRED"});
            throw new IOException("THREAD_ROLLBACK_REQUIRED");}
    }
    private static ContinuationReceipt Read(string file)
    {
        // The 1 MiB size cap is checked before the file is read or deserialized.
        ManagedPaths.RejectLinks(file);if(new FileInfo(file).Length>1048576)throw new IOException("THREAD_RECEIPT_INVALID");
        var receipt=JsonSerializer.Deserialize<ContinuationReceipt>(File.ReadAllBytes(file))??
            throw new IOException("THREAD_RECEIPT_INVALID");
        // The Id must match the file name, and Previous must hold 1 to 100 entries with distinct
        // GUID ids in "D" format. Applied, if present, must pair one-to-one with those ids and
        // carry the target provider, and State must be one of four known values.
        if(receipt.Id!=Path.GetFileNameWithoutExtension(file)||receipt.Previous is not { } entries||entries.Length is <1 or>100||
            entries.Any(p=>p==null||!Guid.TryParseExact(p.Id,"D",out _)||string.IsNullOrWhiteSpace(p.Model)||string.IsNullOrWhiteSpace(p.Provider))||
            entries.Select(p=>p.Id).Distinct().Count()!=entries.Length||
            receipt.Applied is { } applied&&(applied.Length!=entries.Length||
                applied.Any(p=>p==null||string.IsNullOrWhiteSpace(p.Model))||
                applied.Select(p=>p.Id).Distinct().Count()!=entries.Length||
                applied.Any(p=>p.Provider!=receipt.TargetProvider||entries.All(old=>old.Id!=p.Id)))||
            string.IsNullOrWhiteSpace(receipt.TargetModel)||string.IsNullOrWhiteSpace(receipt.TargetProvider)||
            receipt.State is not ("prepared" or "committed" or "rolled_back" or "rollback_required")
        )throw new IOException("THREAD_RECEIPT_INVALID");return receipt;
    }
    /// <summary>
    /// Enumeration is lazy and Read throws on an invalid receipt, so one bad file makes HasPending
    /// and RecoverPending throw. Only "prepared" and "rollback_required" receipts are returned.
    /// </summary>
    private IEnumerable<(string File, ContinuationReceipt Receipt)> Pending()
    {
        ManagedPaths.RejectLinks(directory);if(!Directory.Exists(directory))yield break;
        foreach(var file in Directory.EnumerateFiles(directory,"switch-*.json"))
        {
            var receipt=Read(file);
            if(receipt.State is "prepared" or "rollback_required")yield return(file,receipt);
        }
    }
    public bool HasPending()=>Pending().Any();
    public async Task RecoverPending(CancellationToken token)
    {
        assertExited();
        // Newest first, so a later switch is undone before an earlier one that touched the same
        // threads.
        foreach(var item in Pending().OrderByDescending(p=>p.Receipt.Time))
        {
            var client=await connect(token);
            try
            {
                foreach(var prior in item.Receipt.Previous)
                {
                    var actual=await client.Resume(prior.Id,null,token);
                    // Each thread must be at either its original binding or its switched binding;
                    // anything else means a change outside this receipt, and recovery stops before
                    // writing.
                    if(!Matches(actual,prior)&&!Matches(actual,Expected(item.Receipt,prior)))
                        throw new IOException("THREAD_BINDING_CHANGED");
                }
            }finally{if(client!=null)await client.DisposeAsync();}
            await Rollback(item.Receipt.Previous,item.File,item.Receipt);
        }
    }
    public async Task Restore(string receiptId,CancellationToken token)
    {
        // The id is checked against its exact format before it becomes part of a path, so no
        // separator or extra name part can reach Path.Combine.
        if(!System.Text.RegularExpressions.Regex.IsMatch(receiptId,@"\Aswitch-[0-9a-f]{32}\z"))
            throw new InvalidDataException("THREAD_RECEIPT_INVALID");
        var file=Path.Combine(directory,receiptId+".json");ManagedPaths.RejectLinks(file);
        var receipt=Read(file);if(receipt.State!="committed")throw new IOException("THREAD_RECEIPT_NOT_COMMITTED");
        assertExited();var client=await connect(token);
        try{foreach(var prior in receipt.Previous)
            if(await client.Resume(prior.Id,null,token)!=Expected(receipt,prior))
                throw new IOException("THREAD_BINDING_CHANGED");}
        finally{if(client!=null)await client.DisposeAsync();}
        await Rollback(receipt.Previous,file,receipt);
    }
}
