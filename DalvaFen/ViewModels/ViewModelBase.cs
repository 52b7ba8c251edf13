using CommunityToolkit.Mvvm.ComponentModel;

namespace DalvaFen.ViewModels;

/// <summary>
/// Base class for all ViewModels; provides INotifyPropertyChanged via CommunityToolkit.Mvvm.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
