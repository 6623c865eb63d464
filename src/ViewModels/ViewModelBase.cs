/*
 * Shared abstract base for view models, adding nothing to ObservableObject.
 */
namespace RAMDash.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

public abstract class ViewModelBase : ObservableObject
{
}
