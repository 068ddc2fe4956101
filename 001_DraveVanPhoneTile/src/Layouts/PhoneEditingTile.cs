/*
 * Declares the sync, capture and source state sets for phone layout editing. It also declares the
 * asynchronous backend contract used to push, list, fetch, rename and delete layouts and to read
 * community layouts and intents.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DraveVan.PhoneTile.Layouts;
internal enum LayoutSyncState { Unsynced, Synced, SummaryOnly, Ready }
public enum LayoutSyncOutcome
{
    Ok,
    ReauthRequired,
    OwnerNotEstablished,
    Retryable,
    Rejected,
    NotFound,
    NotWired,
    /// <summary>
    /// Synced is an alias of Ok (0), so both names test as the same outcome.
    /// </summary>
    Synced = Ok,
 }
internal enum LayoutCaptureStatus { Idle, Saving }
internal enum LayoutSource { Portal, Capture, Community, Local }
/// <summary>
/// Every call takes an access token first and a CancellationToken last; the two listing calls also
/// take a cursor string.
/// </summary>
internal interface ILayoutBackend
{
    Task<LayoutPushResult> PushLayoutAsync(string token, LayoutPushRequest request, CancellationToken cancellationToken);
    Task<LayoutListResult> ListLayoutsAsync(string token, string cursor, CancellationToken cancellationToken);
    Task<LayoutRevisionResult> FetchRevisionAsync(string token, string revisionId, CancellationToken cancellationToken);
    Task<LayoutMutationResult> RenameLayoutAsync(string token, string layoutId, string name, CancellationToken cancellationToken);
    Task<LayoutMutationResult> DeleteLayoutAsync(string token, string layoutId, CancellationToken cancellationToken);
    Task<LayoutListResult> ListCommunityAsync(string token, string cursor, CancellationToken cancellationToken);
    /// <summary>
    /// Returns the same LayoutListResult type as the listing calls, but is selected by a layout id
    /// rather than a cursor.
    /// </summary>
    Task<LayoutListResult> FetchIntentsAsync(string token, string layoutId, CancellationToken cancellationToken);
}
