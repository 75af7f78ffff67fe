/*
 * Loads app settings synchronously and saves them asynchronously.
 */
using FakeDilation.Models;

namespace FakeDilation.Services;

public interface ISettingsService
{
    AppSettings Load();
    Task SaveAsync(AppSettings settings);
}
