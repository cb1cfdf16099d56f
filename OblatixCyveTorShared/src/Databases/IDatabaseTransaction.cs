using System.Data.Common;

namespace Oblatix.CyveTor.Shared.Databases;

/// <summary>
/// A transaction on its own connection; disposing it without <see cref="Commit" /> rolls back.
/// </summary>
public interface IDatabaseTransaction : IDisposable
{
    DbConnection Connection { get; }

    DbTransaction Transaction { get; }

    void Commit();
}

public sealed class DatabaseTransaction(DbConnection connection, DbTransaction transaction) : IDatabaseTransaction
{
    public DbConnection Connection => connection;

    public DbTransaction Transaction => transaction;

    public void Commit() => transaction.Commit();

    public void Dispose()
    {
        transaction.Dispose();
        connection.Dispose();
    }
}
