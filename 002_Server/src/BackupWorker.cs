/// <summary>
/// Makes a periodic backup. It runs five seconds after start and then a minute after each pass,
/// holding a gate lease while it asks the manager for a backup and trims sync data, and calls
/// db.Touch when the manager's state changed or the pass failed.
/// </summary>
internal sealed class BackupWorker(BackupManager manager, MaintenanceGate gate,
    Store db) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The lease is disposed at the end of the try block, so the backup and the trim
                // both run while it is held.
                await using var lease = await gate.Enter(false, stoppingToken);
                var before = manager.State();
                await manager.Create(false, stoppingToken);
                DataSyncFeatures.Trim(db);
                // A silent periodic backup must never make the visible data
                // look changed.
                if (manager.State() != before) db.Touch();
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            { break; }
#pragma warning disable CA1031 // Never disturb the serving host for a failed periodic copy.
            catch (Exception) { db.Touch(); }
#pragma warning restore CA1031
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
        }
    }
}
