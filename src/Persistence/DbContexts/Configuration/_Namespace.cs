namespace dalrimex.History.Persistence.DbContexts.Configuration
{
    /// <summary>
    /// Marks the namespace whose entity configurations HistoryDbContext applies.
    /// </summary>
    internal static class _Namespace
    {
    }
}
