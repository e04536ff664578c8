/*
 * Immutable records describing an update in progress and the name of a pending update task.
 */
namespace RenteVik.Configurator.Updates;
public sealed record UpdateJob(string Installation,string PreviousVersion,string Version,int ParentId,long ParentStarted,string Phase,string? Error=null,string Mode="update",string? SourceTask=null);
public sealed record PendingUpdate(string TaskName);
