using System.Collections.Generic;

namespace RenteVik.Configurator;
public sealed record ConversationChoice(string Id,string Title,string Provider);
public sealed record ConversationPage(IReadOnlyList<ConversationChoice> Items,string Cursor,
    bool PendingRecovery=false);
/// <summary>
/// A null Effort is treated as any effort when bindings are compared.
/// </summary>
public sealed record ConversationBinding(string Id,string Model,string Provider,string Effort);
