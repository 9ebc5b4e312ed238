/*
 * Shows the running assembly's version and, on command, passes it to UpdateService and displays
 * the text that comes back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalvitec.UI.Services;

namespace Jalvitec.UI.ViewModels;

public partial class VersionViewModel(UpdateService updates) : ObservableObject
{
    private static readonly Version Running = typeof(VersionViewModel).Assembly.GetName().Version!;

    [ObservableProperty] private string _updateStatus = "";

    public string CurrentVersion { get; } = Running.ToString(3);

    [RelayCommand]
    private async Task CheckForUpdates() => UpdateStatus = await updates.CheckAsync(Running);
}
