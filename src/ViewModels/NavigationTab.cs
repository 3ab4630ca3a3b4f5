/*
 * Names the four navigation tabs: dashboard, history, templates and settings.
 */
namespace LantaRa.ViewModels;

public enum NavigationTab
{
    Dashboard,
    History,
    Templates,
    Settings
}
