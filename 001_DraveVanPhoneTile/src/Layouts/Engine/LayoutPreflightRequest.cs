/*
 * Groups the expected runtime state, revisions, content hash and planned operations into one
 * immutable value, tagged with a sequence number.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;

public sealed record LayoutPreflightRequest(
	LayoutApplyRuntimeTuple ExpectedTuple,
	string ExpectedSaveFingerprint,
	string PropertyCode,
	string CatalogRevision,
	string LayoutRevision,
	string ContentSha256,
	IReadOnlyList<LayoutPlannedOperation> Operations,
	long PreflightSequence);
