using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using TelvaRia.Infrastructure.Persistance;
using Xunit;

namespace TelvaRia.Tests;

/// <summary>A migrated in-memory SQLite store, handed to the services as their context factory.</summary>
public sealed class TestDb : IDbContextFactory<LocalDbContext>, IDisposable
{
    private readonly SqliteConnection _connection = new("Data Source=:memory:");

    public TestDb()
    {
        _connection.Open();
        using var db = CreateDbContext();
        db.Database.Migrate();
    }

    public LocalDbContext CreateDbContext() =>
        new(new DbContextOptionsBuilder<LocalDbContext>().UseSqlite(_connection).Options);

    public void Dispose() => _connection.Dispose();
}

/// <summary>Tests that write the app's files under AppDataPaths run one at a time.</summary>
[CollectionDefinition(nameof(AppDataFiles), DisableParallelization = true)]
public class AppDataFiles;
