/*
 * Gathers every conversation id through a paged listing callback, then applies a provider
 * continuation to them in chunks and keeps one receipt per chunk. Collect follows cursors until
 * one is null, deduplicating ids, and fails on a repeated cursor so a looping listing cannot run
 * forever. If any chunk fails, Apply restores the chunks already done in reverse order.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using RenteVik.Next.Adapters.Codex;

namespace RenteVik.Configurator;

/// <summary>Collects conversation ids and rebinds them to a target provider in bounded batches.</summary>
public static class ProviderBindingMigration
{
    public static async Task<string[]> Collect(
        Func<string?, CancellationToken, Task<ConversationPage>> list, CancellationToken token)
    {
        HashSet<string> ids = new(StringComparer.Ordinal);
        HashSet<string> cursors = new(StringComparer.Ordinal);
        string? cursor = null;
        do
        {
            ConversationPage page = await list(cursor, token);
            foreach (ConversationChoice row in page.Items)
            {
                ids.Add(row.Id);
            }
            cursor = page.Cursor;
            if (cursor is not null && !cursors.Add(cursor))
            {
                throw new IOException("THREAD_LIST_CURSOR_REPEATED");
            }
        }
        while (cursor is not null);
        // Each id appears once, in set order, which may differ from the listing order.
        return [.. ids];
    }

    public static async Task<string[]> Apply(string[] ids, IReadOnlySet<string> owned,
        string target, ConversationContinuation operation, CancellationToken token)
    {
        List<string> receipts = [];
        try
        {
            // One receipt covers at most 100 threads.
            foreach (string[] part in ids.Chunk(100))
            {
                // Each chunk targets ProviderIdentity.Id with "preserve" and the target, so 250
                // ids yield three receipts covering 100, 100 and 50 ids.
                receipts.Add(await operation.Apply(part, owned,
                    new(ProviderIdentity.Id, "preserve", target, null), token, true));
            }
            return [.. receipts];
        }
        catch
        {
            foreach (string receipt in receipts.AsEnumerable().Reverse())
            {
                // A failed restore does not stop the others, and the original error is rethrown.
                try { await operation.Restore(receipt, CancellationToken.None); }
                catch { }
            }
            throw;
        }
    }
}
