using Keynotes.Core.Models;

namespace Keynotes.Core.Services;

/// <summary>
/// The decision a sync engine should take when reconciling a local keynote with its origin counterpart.
/// </summary>
/// <param name="KeynoteId">Id of the keynote being reconciled.</param>
/// <param name="Action">What to do.</param>
public sealed record MergeDecision(string KeynoteId, MergeAction Action);
