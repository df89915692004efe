using System;
using System.IO;
using System.Linq;
using Evvovik.Data.Entity.Example;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

// The pool of SQLite connections is shared by the whole process, and the rollback test needs its own pooled connection to stay put.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evvovik.Data.Entity.Tests
{
    /// <summary>
    /// Gives each test its own temporary folder, a <see cref="MigrationExecutor"/> and the example's context on a file there.
    /// </summary>
    public abstract class DatabaseTest : IDisposable
    {
        protected readonly string Folder = Directory.CreateTempSubdirectory("evvovik-").FullName;

        protected readonly MigrationExecutor Executor = new MigrationExecutor(NullLoggerFactory.Instance);

        protected string ConnectionString(string fileName)
        {
            return "Data Source=" + Path.Combine(this.Folder, fileName);
        }

        protected NotesContext Open(string connectionString)
        {
            return new NotesContext(new DbContextOptionsBuilder<NotesContext>().UseSqlite(connectionString).Options);
        }

        protected void AddNote(string connectionString)
        {
            using (NotesContext ctx = this.Open(connectionString)) {
                ctx.Notes.Add(new Note { Text = "note" });
                ctx.SaveChanges();
            }
        }

        protected int CountNotes(string connectionString)
        {
            using (NotesContext ctx = this.Open(connectionString)) {
                return ctx.Notes.Count();
            }
        }

        public void Dispose()
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(this.Folder, true);
        }
    }
}
