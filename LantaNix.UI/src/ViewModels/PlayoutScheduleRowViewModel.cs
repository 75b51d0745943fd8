/*
 * Base record for schedule rows, keyed by Id, reporting block or event kind.
 */
namespace LantaNix.UI.ViewModels;

public abstract record PlayoutScheduleRowViewModel(string Id)
{
    public bool IsBlockRow => this is PlayoutScheduleBlockRowViewModel;

    public bool IsEventRow => this is PlayoutScheduleEventRowViewModel;
}
