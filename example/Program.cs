/*
 * Runs the library against one SQLite file, in order: back the file up, apply the context's
 * migrations, insert one note inside a transaction, and with --rollback restore the backup. The
 * BackupResult from the first step is kept and handed to the rollback, and the backup is taken
 * before migrating, so restoring it undoes both the migration and the insert.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Evvovik.Data.Entity.Example
{
    /// <summary>
    /// Plays the library's caller: backs a database up, migrates it, adds a row in a transaction and,
    /// with --rollback, restores the backup.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the example: <c>&lt;database file&gt; &lt;backup folder&gt; [--rollback]</c>.
        /// </summary>
        public static int Main(string[] args)
        {
            // With fewer than two arguments the program prints usage and exits with code 2 before
            // touching any file.
            if (args.Length < 2) {
                Console.Error.WriteLine("Usage: Evvovik.Data.Entity.Example <database file> <backup folder> [--rollback]");
                return 2;
            }

            // GetFullPath resolves the first argument against the current directory, so the
            // connection string holds an absolute path.
            string connectionString = new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(args[0]) }.ToString();
            DbContextOptions<NotesContext> options = new DbContextOptionsBuilder<NotesContext>().UseSqlite(connectionString).Options;

            // EF Core categories are filtered to Warning so the console mostly shows the example's
            // own lines.
            using (ILoggerFactory loggerFactory = LoggerFactory.Create(logging => logging.AddConsole().AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning))) {
                var executor = new MigrationExecutor(loggerFactory);

                // A failed backup is only reported and the run goes on.
                BackupResult backup = executor.BackupDatabase(AppContext.BaseDirectory, connectionString, Path.GetFullPath(args[1]));
                Console.WriteLine(backup.Successful ? "Backup: " + backup.BackupFilePath : "Backup failed: " + backup.Message);

                executor.Migrate<NotesContext>(connectionString);

                using (var ctx = new NotesContext(options))
                using (IDbContextTransaction transaction = ctx.BeginTransaction()) {
                    ctx.Notes.Add(new Note { Text = "Added " + DateTime.Now });
                    ctx.SaveChanges();
                    transaction.Commit();
                    Console.WriteLine("Rows: " + ctx.Notes.Count());
                }

                // Rollback runs only after a successful backup, since a failed result would make
                // RollbackMigration throw.
                if (args.Length > 2 && args[2] == "--rollback" && backup.Successful) {
                    executor.RollbackMigration(backup);
                    // A fresh context reads the restored file, so the count shows the backup's
                    // rows and no longer includes the one just added.
                    using (var ctx = new NotesContext(options)) {
                        Console.WriteLine("Rows after rollback: " + ctx.Notes.Count());
                    }
                }
            }

            return 0;
        }
    }
}
