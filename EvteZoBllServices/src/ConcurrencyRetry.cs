namespace EvteZo.Bll;

/// <summary>
/// Retries an action when it lost a race on the database.
///
/// This is needed because order and station numbers are handed out from a shared
/// counter: two waiters saving an order at the same instant can be given the same
/// number. The database then objects to one of the two inserts.
///
/// A retry only helps on an operation that fails *before* anything is written –
/// reading the next number and committing the new order. It must never wrap an
/// operation that changes a row which is read and written in several steps
/// (paying, removing an item, stock-taking): re-running half of those corrupts
/// the data.
/// </summary>
public static class ConcurrencyRetry
{
    /// <summary>
    /// Errors that are tried again: any database update error or any error
    /// reported by the SQL Server driver, also when wrapped as an inner exception.
    /// </summary>
    public static bool IsRetryable(Exception ex)
    {
        // Walks the whole inner-exception chain, so a wrapped database error still counts.
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            // The database rejected the update …
            if (current is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException
                || current is Microsoft.EntityFrameworkCore.DbUpdateException)
                return true;

            // … or the driver reported an error. Matched by type name because the
            // SqlClient package is only referenced transitively.
            if (current.GetType().Name == "SqlException")
                return true;
        }
        return false;
    }

    /// <param name="invoke">The work to retry. Should reach SaveChangesAsync as one unit.</param>
    /// <param name="onRetry">Clears the tracker and recalculates the numbers before retrying.</param>
    /// <param name="maxRetries">The number of attempts in all.</param>
    public static async Task RunAsync(Func<Task> invoke, Action onRetry, int maxRetries = 10)
    {
        // With maxRetries 10, attempts 1 to 9 may retry and the tenth failure propagates. A value
        // of 1 or less never retries.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                await invoke();
                return;
            }
            catch (Exception ex) when (IsRetryable(ex) && attempt < maxRetries)
            {
                // Reset runs before the pause so the next attempt starts from a cleared tracker
                // with fresh numbers.
                onRetry();
                // A random wait of 5 to 39 ms keeps two clashing saves from retrying in lockstep.
                await Task.Delay(Random.Shared.Next(5, 40));
            }
        }
    }
}
