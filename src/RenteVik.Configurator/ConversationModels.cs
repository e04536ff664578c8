using System.Collections.Generic;

namespace RenteVik.Configurator;
public sealed record ConversationChoice(string Id,string Title,string Provider);
public sealed record ConversationPage(IReadOnlyList<ConversationChoice> Items,string Cursor,
    bool PendingRecovery=false);
/// <summary>
/// A core connection that resumes threads; Resume with an expected binding switches the thread to it.
/// </summary>
public interface IThreadBindingClient : IAsyncDisposable
{
    Task<ConversationBinding?> Resume(string id, ConversationBinding? expected, CancellationToken token);
}
/// <summary>
/// A null Effort is treated as any effort when bindings are compared.
/// </summary>
public sealed record ConversationBinding(string Id,string Model,string Provider,string Effort);
