/*
 * A shared base that gives view models property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Torletec.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
