/*
 * Groups character rows under a name; an empty or null name marks the ungrouped bucket, shown with
 * a localized label.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CalviVik.Manager.Localization;

namespace CalviVik.Manager.ViewModels;

public sealed class GroupViewModel : ObservableObject
{
    public GroupViewModel(string name)
    {
        Name = name;
    }

    public string Name { get; }
    public bool IsUngrouped => string.IsNullOrEmpty(Name);
    public string DisplayName => IsUngrouped ? Loc.Get("Ungrouped") : Name;
    public ObservableCollection<CharacterViewModel> Characters { get; } = new();
    /// <summary>
    /// Counts watched characters over all characters, e.g. two of five gives "2/5".
    /// </summary>
    public string Summary => $"{Characters.Count(c => c.Instance.Watched)}/{Characters.Count}";
}
