/*
 * Checks whether an app update exists, and applies one.
 */
namespace Draderel.Domain.Interfaces;

public interface IUpdateService
{
    Task<bool> CheckForUpdatesAsync();
    Task UpdateAppAsync();
}
