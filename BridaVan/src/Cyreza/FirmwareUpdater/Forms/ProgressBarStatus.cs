/*
 * Named states a progress bar can show: off, measured, or indeterminate.
 */
namespace Cyreza.FirmwareUpdater.Forms
{
    enum ProgressBarStatus
    {
        Disabled = 0,
        Normal = 1,
        UnknownDuration = 2
    }
}
