/*
 * Lists the licence notice levels None, Warning, Critical and Locked, valued 0 to 3.
 */
namespace StageCueLive.Server.Services.Licensing;

public enum LicenseNoticeLevel
{
    None,
    Warning,
    Critical,
    Locked
}
