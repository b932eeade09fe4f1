/*
 * Exercises the server's plumbing on a fully started program. The checks cover Basic sign-in
 * against anonymous requests, TripleDesCipher keys that are tied to a data directory and survive a
 * restart, ElementCipher refusing work before it has a key, and nested database transactions that
 * commit only at the outermost level.
 */
using System.Net;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Server.Tests;

public class InfrastructureTests
{
    [Fact]
    public async Task Server_answers_signed_in_requests_and_refuses_anonymous_ones()
    {
        using var factory = new ServerFactory();
        // The admin gets 204 because no license has been stored yet, so the response has no body.
        // Client(null) sends no Authorization header and gets 401.
        Assert.Equal(HttpStatusCode.NoContent, (await factory.Client().GetAsync("/ui-api/license")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.Client(null).GetAsync("/ui-api/license")).StatusCode);
    }

    [Fact]
    public void TripleDesCipher_keys_survive_a_restart_and_differ_between_data_dirs()
    {
        string encrypted;
        var dataDir = Directory.CreateTempSubdirectory("mt-server-").FullName;
        using (var first = new ServerFactory { DataDir = dataDir })
        {
            // CreateClient starts the program, which loads the keys for this data directory.
            // TripleDesCipher is static and uses the keys of the server started most recently.
            first.CreateClient();
            encrypted = TripleDesCipher.Encrypt("secret");
        }

        using (var restarted = new ServerFactory { DataDir = dataDir })
        {
            restarted.CreateClient();
            // A server restarted on the same data directory can decrypt what the first server
            // encrypted.
            Assert.Equal("secret", TripleDesCipher.Decrypt(encrypted));
        }

        using var other = new ServerFactory();
        other.CreateClient();
        // A server on a new data directory produces different ciphertext for the same text.
        Assert.NotEqual(encrypted, TripleDesCipher.Encrypt("secret"));
    }

    [Fact]
    public void ElementCipher_round_trips_and_refuses_use_before_its_key_is_set()
    {
        var element = new XElement("Settings", new XElement("Server", "http://localhost"));
        // Clears the private static ReportKeyAccessor field through reflection, so that a key set
        // by an earlier test cannot hide the not-initialized error.
        typeof(ElementCipher).GetField("ReportKeyAccessor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        Assert.Equal("Encryption is not initialized.", Assert.Throws<InvalidOperationException>(() => ElementCipher.EncryptElement(element)).Message);

        // A 32-byte key and a 16-byte IV are enough for the round trip; the values themselves play
        // no part in the test.
        ElementCipher.SetKey(new byte[32]);
        ElementCipher.SetIv(new byte[16]);
        Assert.True(XNode.DeepEquals(element, ElementCipher.DecryptElement(ElementCipher.EncryptElement(element))));
    }

    [Fact]
    public async Task Only_the_outermost_commit_commits_and_an_uncommitted_transaction_rolls_back()
    {
        using var factory = new ServerFactory();
        using (var scope = factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<DbConnections>();
            // The outer transaction is disposed without a commit, so committing the inner one does
            // not persist the save and the value of "1" is rolled back.
            using (db.BeginDbTransaction())
            {
                var inner = db.BeginDbTransaction();
                await db.SaveAsync("Test", "1", 1);
                await db.CommitAndDisposeAsync(inner, default);
            }

            Assert.Null(await db.GetAsync<int?>("Test", "1"));
            var transaction = db.BeginDbTransaction();
            await db.SaveAsync("Test", "2", 2);
            await db.CommitAndDisposeAsync(transaction, default);
        }

        // A new DbConnections created outside the scope reads the static connection string, which
        // shows that the outer commit of "2" reached the database.
        using var other = new DbConnections();
        Assert.Equal(2, await other.GetAsync<int?>("Test", "2"));
    }
}
