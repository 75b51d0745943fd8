namespace LantaNix.Playout.Abstractions.Persistence;

/// <summary>Creates and upgrades the local-only operational database.</summary>
public interface IPlayoutDatabaseInitializer
{
	/// <summary>Applies all outstanding forward-only migrations to the local schema.</summary>
	/// <param name="cancellationToken">Observes application shutdown during database I/O.</param>
	Task InitializeAsync(CancellationToken cancellationToken = default);
}
