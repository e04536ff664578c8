/*
 * Defines one immutable diagnostic event. A timestamp, a stage and a code are required, and every
 * other measurement, identifier or environment detail is optional and defaults to null, so each
 * event carries only the fields its producer sets. As a sealed positional record, it gets value
 * equality and can be copied with changes through with expressions.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using RenteVik.Next.Application;
using RenteVik.Next.Domain;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
namespace RenteVik.Next.Adapters.Windows;
/// <summary>
/// Because every optional parameter defaults to null, passing them by name keeps calls readable.
/// Appending a new optional parameter at the end keeps existing positional calls compiling, while
/// inserting one earlier would shift them. Equality compares every field, including Failure and
/// CacheComparison through their own equality. Time compares by UTC instant, so the same moment
/// written with different offsets still counts as equal.
/// </summary>
public sealed record DiagnosticEvent(DateTimeOffset Time, string Stage, string Code, int? HttpStatus = null, string? RequestId = null, long? ElapsedMs = null, int? OutboundCount = null, string? OperationId = null, string? Generation = null, string? Model = null, FailureDetails? Failure = null, string? CredentialRef = null, string? CredentialRevision = null, string? ManagerVersion = null, string? BuildId = null, string? AppVersion = null, string? CoreSource = null, string? WindowsVersion = null, string? Architecture = null, string? FinishReason = null, int? TextChars = null, int? ToolItems = null, int? DroppedTools = null, bool? ReasoningPresent = null, long? RequestBytes = null, string? RequestedModel = null, string? Purpose = null, int? ImageItems = null, bool? Elevated = null, string? PackageStatus = null, string? PackageHealth = null, int? InputItemIndex = null, string? InputItemType = null, int? AgentMessages = null, int? HistoryItems = null, int? Notifications = null, int? ReasoningStateOmitted = null, int? ConfigurationUpdates = null, string? RequestedEffort = null, string? ReasoningControl = null, string? WireEffort = null, int? ThinkingBudget = null, int? ImagesInspected = null, int? ImagesPadded = null, int? ImagesUninspected = null, int? MinimumImageWidth = null, int? MinimumImageHeight = null, string? ProviderRequestId = null, string? VisionModel = null, CacheRequestComparison? CacheComparison = null, int? InputTokens = null, int? OutputTokens = null, int? CachedTokens = null, bool? CacheUsageReported = null, int? ProcessId = null, int? ExitCode = null, string? CoreVersion = null);
