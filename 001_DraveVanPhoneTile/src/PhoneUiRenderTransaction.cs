/*
 * Runs project, render and consumeResults in that order; an exception from one step stops the
 * later steps.
 */
namespace DraveVan.PhoneTile;

internal static class PhoneUiRenderTransaction
{
    public static void Run(Action project, Action render, Action consumeResults)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(render);
        ArgumentNullException.ThrowIfNull(consumeResults);
        project();
        render();
        consumeResults();
    }
}
