/*
 * Tests MigrationExecutor through three classes built on DatabaseTest's temporary folder. The
 * backup tests check where the copy lands, its name and bytes, and how failed results behave. The
 * rollback tests check that restoring brings back the backup's rows and that bad results are
 * refused. The migrate tests check that the generic, by-type and direct paths leave the same
 * applied migration and that unfit context types are rejected.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Evvovik.Data.Entity.Example;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Evvovik.Data.Entity.Tests
{
    public class BackupTests : DatabaseTest
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BackupDatabase_CopiesRelativeDataSourceFoundBesideEntryAssembly(bool entryAssemblyIsFile)
        {
            // The bytes need not form a real database because the copy is only compared byte for
            // byte.
            byte[] content = { 1, 2, 3, 4 };
            File.WriteAllBytes(Path.Combine(this.Folder, "app.db"), content);
            string entryAssembly = this.Folder;
            // In both cases "app.db" must resolve to Folder/app.db, so BackupDatabase has to use a
            // file path's folder, or the path itself when it is a folder.
            if (entryAssemblyIsFile) {
                entryAssembly = Path.Combine(this.Folder, "Caller.dll");
                File.WriteAllBytes(entryAssembly, new byte[0]);
            }
            string backupFolder = Path.Combine(this.Folder, "backups");

            BackupResult result = this.Executor.BackupDatabase(entryAssembly, "Data Source=app.db", backupFolder);

            Assert.True(result.Successful);
            Assert.Equal(Path.Combine(this.Folder, "app.db"), result.DatabaseFilePath);
            Assert.Equal(backupFolder, Path.GetDirectoryName(result.BackupFilePath));
            // The backup keeps the stem and extension and inserts an underscore, eight digits,
            // another underscore and six digits.
            Assert.Matches(@"^app_\d{8}_\d{6}\.db$", Path.GetFileName(result.BackupFilePath));
            Assert.Equal(content, File.ReadAllBytes(result.BackupFilePath));
        }

        [Fact]
        public void BackupDatabase_AfterMigrate_HoldsMigratedTable()
        {
            string connectionString = this.ConnectionString("app.db");
            // Migrating creates the file. Opening the backup as its own database and counting zero
            // rows shows that the Notes table was copied.
            this.Executor.Migrate<NotesContext>(connectionString);

            BackupResult result = this.Executor.BackupDatabase(this.Folder, connectionString, Path.Combine(this.Folder, "backups"));

            Assert.Equal(0, this.CountNotes("Data Source=" + result.BackupFilePath));
        }

        [Fact]
        public void BackupDatabase_MissingOrUnnamedDatabase_Fails()
        {
            // A missing file returns the shared FileNotFound instance, and reading its paths
            // throws.
            BackupResult result = this.Executor.BackupDatabase(this.Folder, this.ConnectionString("missing.db"), this.Folder);

            Assert.Same(BackupResult.FileNotFound, result);
            Assert.False(result.Successful);
            Assert.Throws<InvalidOperationException>(() => result.DatabaseFilePath);
            Assert.Throws<InvalidOperationException>(() => result.BackupFilePath);
            // A connection string with no Data Source throws instead of returning a failed result.
            Assert.Throws<InvalidOperationException>(() => this.Executor.BackupDatabase(this.Folder, "Mode=ReadOnly", this.Folder));
        }
    }

    public class RollbackTests : DatabaseTest
    {
        [Fact]
        public void RollbackMigration_RestoresRowsOfTheBackup()
        {
            string connectionString = this.ConnectionString("app.db");
            this.Executor.Migrate<NotesContext>(connectionString);
            // One note is added before the backup and one after it, so the rollback must bring the
            // count from 2 back to 1.
            this.AddNote(connectionString);
            BackupResult backup = this.Executor.BackupDatabase(this.Folder, connectionString, Path.Combine(this.Folder, "backups"));
            this.AddNote(connectionString);
            Assert.Equal(2, this.CountNotes(connectionString));

            this.Executor.RollbackMigration(backup);

            Assert.Equal(1, this.CountNotes(connectionString));
        }

        [Fact]
        public void RollbackMigration_FailedOrMissingBackup_Throws()
        {
            // This result was built by hand and points at a backup file that was never written. It
            // is rejected with ArgumentException, while a failed result gives
            // InvalidOperationException.
            var deleted = new BackupResult(Path.Combine(this.Folder, "app.db"), Path.Combine(this.Folder, "deleted.db"));

            Assert.Throws<InvalidOperationException>(() => this.Executor.RollbackMigration(BackupResult.FileNotFound));
            Assert.Throws<ArgumentException>(() => this.Executor.RollbackMigration(deleted));
        }
    }

    public class MigrateTests : DatabaseTest
    {
        [Fact]
        public async Task Migrate_AppliesMigrationsOfTheContext()
        {
            string generic = this.ConnectionString("generic.db");
            string byType = this.ConnectionString("type.db");
            string direct = this.ConnectionString("direct.db");

            // Each file is migrated a different way: the generic method, the Type overload, and
            // ApplyMigrations on an open context.
            this.Executor.Migrate<NotesContext>(generic);
            await this.Executor.MigrateAsync(typeof(NotesContext), byType);
            using (NotesContext ctx = this.Open(direct)) {
                ctx.ApplyMigrations();
            }

            foreach (string connectionString in new[] { generic, byType, direct }) {
                Assert.Equal(0, this.CountNotes(connectionString));
                using (NotesContext ctx = this.Open(connectionString)) {
                    // GetAppliedMigrations reads the history table, so each file must list exactly
                    // the one migration.
                    Assert.Equal(new[] { "20260801000000_CreateNotes" }, ctx.Database.GetAppliedMigrations());
                }
            }
        }

        [Fact]
        public async Task MigrateAsync_UnfitContextType_Throws()
        {
            string connectionString = this.ConnectionString("app.db");

            // A type that is no context fails straight away with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => this.Executor.MigrateAsync(typeof(string), connectionString));
            // ThrowsAsync matches the exact type, so the wrapper is caught as Exception and its
            // inner exception is checked separately.
            Exception ex = await Assert.ThrowsAsync<Exception>(() => this.Executor.MigrateAsync(typeof(UntypedOptionsContext), connectionString));
            Assert.IsType<InvalidOperationException>(ex.InnerException);
        }

        /// <summary>
        /// Its constructor takes untyped DbContextOptions, which is the shape the executor cannot
        /// build.
        /// </summary>
        private class UntypedOptionsContext : SqliteDatabaseContext
        {
            public UntypedOptionsContext(DbContextOptions options) : base(options)
            {
            }
        }
    }
}
