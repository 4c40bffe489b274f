/*
 * Declares three install states; NotInstalled is zero, so an unset value reads as not installed.
 */
namespace GardeTro.SimpleDiag.ViewModels;

public enum MarketPluginInstallState
{
    NotInstalled,
    Installed,
    HasUpdate
}
