/*
 * Wraps one SQLite connection and an optional transaction over a document table, where each row
 * stores a JSON document, written and read with Newtonsoft.Json and keyed by collection and id.
 * The connection opens lazily on the first command. BeginDbTransaction starts one transaction that
 * every later command on the same instance joins, until CommitAndDisposeAsync commits it or
 * disposing its handle rolls it back. The static helpers build a short-lived instance on
 * ConnectionString, so they run outside any scoped transaction.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Data;

/// <summary>
/// The server's SQLite file: one connection per lifetime scope, its transaction, and the one
/// table <c>Documents(Collection, Id, Json)</c> that every typed store wraps.
/// </summary>
public sealed class DbConnections : IDisposable
{
    /// <summary>Set at start from DataDir; the static stores reach the same file through it.</summary>
    public static string ConnectionString { get; set; } = "Data Source=Server.db";

    /// <summary>The DataDir setting (default Data), relative to the content root.</summary>
    public static string DataDir(IConfiguration configuration, IHostEnvironment environment) =>
        Path.Combine(environment.ContentRootPath, configuration["DataDir"] ?? "Data");

    /// <summary>
    /// Built from ConnectionString when the instance is created, so a later change to
    /// ConnectionString affects only new instances.
    /// </summary>
    private readonly SqliteConnection _connection = new(ConnectionString);
    /// <summary>
    /// Non-null only between BeginDbTransaction and a commit or rollback; Command attaches it to
    /// every command.
    /// </summary>
    private SqliteTransaction? _transaction;

    public static void CreateSchema()
    {
        using var db = new DbConnections();
        // IF NOT EXISTS lets this run on every start without touching existing rows. The composite
        // primary key is what SaveAsync's ON CONFLICT upsert depends on.
        db.Execute("CREATE TABLE IF NOT EXISTS Documents(Collection TEXT, Id TEXT, Json TEXT, PRIMARY KEY(Collection, Id))");
    }

    public async Task<IDisposable> OpenDbConnectionIfClosedAsync(CancellationToken cancellationToken)
    {
        // If the connection is already open, the returned handle does nothing, so only the call
        // that opened the connection closes it.
        if (_connection.State == System.Data.ConnectionState.Open)
            return new Handle(() => { });
        await _connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return new Handle(() =>
        {
            // The close is skipped while a transaction is open, so the transaction isn't cut off
            // under its owner.
            if (_transaction == null)
                _connection.Close();
        });
    }

    /// <summary>A nested begin joins the open transaction; only the outermost commit commits.</summary>
    public IDisposable BeginDbTransaction()
    {
        // A nested call gets a handle without a transaction, so disposing it or committing through
        // it leaves the outer transaction alone.
        if (_transaction != null)
            return new Handle(() => { });
        Open();
        _transaction = _connection.BeginTransaction();
        // Captured so the handle can tell whether its own transaction is still the current one.
        var transaction = _transaction;
        return new Handle(() =>
        {
            // After a commit _transaction is null and nothing is rolled back; without a commit,
            // disposing the handle rolls back.
            if (_transaction == transaction)
            {
                transaction.Rollback();
                _transaction = null;
            }
        }, transaction);
    }

    public Task CommitAndDisposeAsync(IDisposable transaction, CancellationToken cancellationToken)
    {
        // Only the handle that carries the current transaction commits; a nested handle has a null
        // Transaction and goes straight to Dispose.
        if (transaction is Handle { Transaction: { } owned } && owned == _transaction)
        {
            owned.Commit();
            _transaction = null;
        }
        // Runs after the commit cleared _transaction, so the handle's rollback branch is skipped.
        transaction.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// ORDER BY rowid returns rows in insertion order; an upsert that updates a row keeps its rowid
    /// and its place.
    /// </summary>
    public Task<T[]> GetAllAsync<T>(string collection, CancellationToken cancellationToken = default) =>
        Task.FromResult(Query("SELECT Json FROM Documents WHERE Collection = $c ORDER BY rowid", ("$c", collection))
            .Select(row => JsonConvert.DeserializeObject<T>(row)!).ToArray());

    /// <summary>
    /// With no matching row the result is default(T), which is null for reference types.
    /// </summary>
    public Task<T?> GetAsync<T>(string collection, string id, CancellationToken cancellationToken = default) =>
        Task.FromResult(Query("SELECT Json FROM Documents WHERE Collection = $c AND Id = $i", ("$c", collection), ("$i", id))
            .Select(JsonConvert.DeserializeObject<T>).FirstOrDefault());

    public Task SaveAsync<T>(string collection, string id, T value, CancellationToken cancellationToken = default)
    {
        // Saving ("License", "License") twice leaves one row that holds the second JSON.
        Execute("INSERT INTO Documents(Collection, Id, Json) VALUES($c, $i, $j) ON CONFLICT(Collection, Id) DO UPDATE SET Json = excluded.Json",
            ("$c", collection), ("$i", id), ("$j", JsonConvert.SerializeObject(value)));
        return Task.CompletedTask;
    }

    /// <summary>
    /// True only when a row with that collection and id existed and was removed.
    /// </summary>
    public Task<bool> DeleteAsync(string collection, string id, CancellationToken cancellationToken = default) =>
        Task.FromResult(Execute("DELETE FROM Documents WHERE Collection = $c AND Id = $i", ("$c", collection), ("$i", id)) > 0);

    /// <summary>Deletes the collection's rows whose JSON property equals the value; all of them when no property is given.</summary>
    public Task<int> DeleteWhereAsync(string collection, string? property = null, object? value = null, CancellationToken cancellationToken = default) =>
        Task.FromResult(property == null
            ? Execute("DELETE FROM Documents WHERE Collection = $c", ("$c", collection))
            : Execute("DELETE FROM Documents WHERE Collection = $c AND json_extract(Json, '$.' || $p) = $v", ("$c", collection), ("$p", property), ("$v", value!)));

    /// <summary>For the static stores: the same file through the static connection string.</summary>
    public static async Task<int> DeleteWhereStaticAsync(string collection, string property, object value)
    {
        // Uses its own instance, so it never joins a transaction on a scoped instance, and its
        // connection is disposed when the call ends.
        using var db = new DbConnections();
        return await db.DeleteWhereAsync(collection, property, value).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // An uncommitted transaction is disposed before its connection.
        _transaction?.Dispose();
        _connection.Dispose();
    }

    private void Open()
    {
        if (_connection.State != System.Data.ConnectionState.Open)
            _connection.Open();
    }

    private SqliteCommand Command(string sql, (string Name, object Value)[] parameters)
    {
        Open();
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        // Microsoft.Data.Sqlite requires a command to name the connection's open transaction;
        // outside a transaction this is null.
        command.Transaction = _transaction;
        // AddWithValue infers the SQLite type from the value, so an int compares as an integer
        // against json_extract's result.
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        return command;
    }

    private int Execute(string sql, params (string, object)[] parameters)
    {
        using var command = Command(sql, parameters);
        // Returns the number of rows changed, which DeleteAsync and DeleteWhereAsync report back.
        return command.ExecuteNonQuery();
    }

    private List<string> Query(string sql, params (string, object)[] parameters)
    {
        using var command = Command(sql, parameters);
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(reader.GetString(0));
        return rows;
    }

    /// <summary>
    /// The disposable returned by the open and transaction methods; its Transaction lets
    /// CommitAndDisposeAsync recognise the outermost handle.
    /// </summary>
    private sealed class Handle(Action dispose, SqliteTransaction? transaction = null) : IDisposable
    {
        public SqliteTransaction? Transaction { get; } = transaction;

        public void Dispose() => dispose();
    }
}
