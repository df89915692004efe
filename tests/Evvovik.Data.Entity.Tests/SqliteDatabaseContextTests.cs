/*
 * Checks that the context's BeginTransaction runs at Serializable isolation and that work
 * committed through it is visible from a fresh context.
 */
using System.Data;
using Evvovik.Data.Entity.Example;
using Microsoft.EntityFrameworkCore.Storage;
using Xunit;

namespace Evvovik.Data.Entity.Tests
{
    public class TransactionTests : DatabaseTest
    {
        [Fact]
        public void BeginTransaction_IsSerializableAndCommits()
        {
            string connectionString = this.ConnectionString("app.db");
            this.Executor.Migrate<NotesContext>(connectionString);

            using (NotesContext ctx = this.Open(connectionString))
            using (IDbContextTransaction transaction = ctx.BeginTransaction()) {
                // GetDbTransaction exposes the underlying ADO.NET transaction, whose
                // IsolationLevel shows the level that was requested.
                Assert.Equal(IsolationLevel.Serializable, transaction.GetDbTransaction().IsolationLevel);
                ctx.Notes.Add(new Note { Text = "note" });
                ctx.SaveChanges();
                transaction.Commit();
            }

            // A new context, opened after the first is disposed, shows that the commit reached the
            // file.
            Assert.Equal(1, this.CountNotes(connectionString));
        }
    }
}
