using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Evvovik.Data.Entity
{
    /// <summary>
    /// Provides basic SQLite database migration capabilities. Database backups can also be performed by this type.
    /// </summary>
    /// <remarks>
    /// Rollback is supported as well with <see cref="MigrationExecutor"/>. Use <see cref="RollbackMigration(BackupResult)"/> for
    /// a quick restoration of a database backup. However, rollbacks are irreversible since all changes after the creation of a
    /// backup will be lost after a rollback. Only use rollback when you are sure that the migration has failed.
    /// </remarks>
    public class MigrationExecutor
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="MigrationExecutor"/> class.
        /// </summary>
        public MigrationExecutor(ILoggerFactory loggerFactory)
        {
            if (loggerFactory == null) {
                throw new ArgumentNullException(nameof(loggerFactory));
            }

            this._loggerFactory = loggerFactory;
            this._logger = loggerFactory.CreateLogger("Evvovik.Data.Entity.MigrationExecutor");
        }

        /// <summary>
        /// Backups a SQLite database file.
        /// </summary>
        /// <param name="entryAssemblyLocation">The path to the current entry assembly. If the path to the database file provided in <paramref name="connectionString"/> is not absolute, then the value of this parameter will be used as a base path.</param>
        /// <param name="connectionString">A connection string for a SQLite database.</param>
        /// <param name="backupFolder">The path to the folder in which to place the resulting backup file. If the directory does not exist, it will be created.</param>
        /// <returns>The result of the backup process described by an instance of <see cref="BackupResult"/>.</returns>
        public BackupResult BackupDatabase(string entryAssemblyLocation, string connectionString, string backupFolder)
        {
            if (entryAssemblyLocation == null) {
                throw new ArgumentNullException(nameof(entryAssemblyLocation));
            }

            if (connectionString == null) {
                throw new ArgumentNullException(nameof(connectionString));
            }

            if (backupFolder == null) {
                throw new ArgumentNullException(nameof(backupFolder));
            }

            var connectionStringBuilder = new SqliteConnectionStringBuilder(connectionString);

            if (String.IsNullOrWhiteSpace(connectionStringBuilder.DataSource)) {
                throw new InvalidOperationException("The provided connection string does not contain the path to the database file.");
            }

            string databaseFilePath = connectionStringBuilder.DataSource;
            if (!Path.IsPathRooted(databaseFilePath)) {
                // The entry assembly location may be either a folder or a file; its attributes
                // decide whether to use it as is or take its parent directory, and a missing path
                // makes this throw.
                var entryAssemblyAttributes = File.GetAttributes(entryAssemblyLocation);
                string entryAssemblyFolder = entryAssemblyAttributes.HasFlag(FileAttributes.Directory) ? entryAssemblyLocation : Path.GetDirectoryName(entryAssemblyLocation);

                this._logger.LogInformation("The path to database found in connection string is not absolute. Using the path of the currenty entry assembly as the base path: {EntryAssemblyPath}", entryAssemblyFolder);
                // Path.GetDirectoryName returns null for a root path, in which case the relative
                // data source is kept and resolved against the current directory.
                databaseFilePath = entryAssemblyFolder == null ? databaseFilePath : Path.Combine(entryAssemblyFolder, connectionStringBuilder.DataSource);
            }

            if (!File.Exists(databaseFilePath)) {
                this._logger.LogError("Data file not found. Path: {Path}", databaseFilePath);
                // A missing database is reported as a failed result rather than an exception,
                // while I/O errors during the copy below still throw.
                return BackupResult.FileNotFound;
            }

            string databaseFileNameWithoutExtension = Path.GetFileNameWithoutExtension(databaseFilePath);
            string extension = Path.GetExtension(databaseFilePath);
            // The timestamp has one-second resolution, e.g. "app.db" at 14:03:07 on a given day
            // becomes "app_yyyyMMdd_140307.db"; two backups within the same second collide and
            // File.Copy throws because overwrite is not allowed.
            string backupFileName = databaseFileNameWithoutExtension + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + extension;
            string backupDestinationFilePath = Path.Combine(backupFolder, backupFileName);

            if (!Directory.Exists(backupFolder)) {
                Directory.CreateDirectory(backupFolder);
            }

            this._logger.LogInformation("Copying file from \"{SourcePath}\" to \"{DestinationPath}\" ...", databaseFilePath, backupDestinationFilePath);

            // The database is copied as a plain file, so an open connection writing at the same
            // time can leave an inconsistent copy.
            SqliteConnection.ClearAllPools();
            File.Copy(databaseFilePath, backupDestinationFilePath);

            return new BackupResult(databaseFilePath, backupDestinationFilePath);
        }

        /// <summary>
        /// Rollbacks a migration by overwriting a database file with its backup copy.
        /// </summary>
        /// <param name="previousBackup">The result of the previous backup process performed by the <see cref="MigrationExecutor"/>.</param>
        /// <remarks>
        /// Rollback is irreversible since all changes after the creation of a backup will be lost after a rollback. Only use rollback
        /// when you are sure that the migration has failed.
        /// </remarks>
        public void RollbackMigration(BackupResult previousBackup)
        {
            if (previousBackup == null) {
                throw new ArgumentNullException(nameof(previousBackup));
            }

            if (!previousBackup.Successful) {
                throw new InvalidOperationException("Cannot rollback migration because the provided backup result indicates a failure.");
            }

            // Successful already checked above, so reading BackupFilePath cannot throw here.
            if (!File.Exists(previousBackup.BackupFilePath)) {
                throw new ArgumentException($"Backup file not found. Path: {previousBackup.BackupFilePath}", nameof(previousBackup));
            }

            // Overwrite is enabled so the current database file is replaced in place; everything
            // written after the backup is lost.
            SqliteConnection.ClearAllPools();
            File.Copy(previousBackup.BackupFilePath, previousBackup.DatabaseFilePath, true);
        }

        /// <summary>
        /// Applies EF migrations for a database at a specified path.
        /// </summary>
        /// <param name="ctxType">The type of the database context. The provided type must derive from the <see cref="SqliteDatabaseContext"/> and have a single public constructor. The constructor
        /// must accept a single parameter of type <see cref="DbContextOptions{T}"/> where T is of the provided database context type.</param>
        /// <param name="connectionString">Database connection string. The provided connection string must target the SQLite provider.</param>
        public void Migrate(Type ctxType, string connectionString)
        {
            // Blocks on the async path; exceptions arrive wrapped in an AggregateException.
            MigrateAsync(ctxType, connectionString).Wait();
        }

        /// <summary>
        /// Applies EF migrations for a database at a specified path.
        /// </summary>
        /// <param name="ctxType">The type of the database context. The provided type must derive from the <see cref="SqliteDatabaseContext"/> and have a single public constructor. The constructor
        /// must accept a single parameter of type <see cref="DbContextOptions{T}"/> where T is of the provided database context type.</param>
        /// <param name="connectionString">Database connection string. The provided connection string must target the SQLite provider.</param>
        /// <param name="cancellationToken">Propagates notification that migration operations should be cancelled.</param>
        public async Task MigrateAsync(Type ctxType, string connectionString, CancellationToken cancellationToken = default)
        {
            if (ctxType == null) {
                throw new ArgumentNullException(nameof(ctxType));
            }

            if (connectionString == null) {
                throw new ArgumentNullException(nameof(connectionString));
            }

            if (!typeof(SqliteDatabaseContext).GetTypeInfo().IsAssignableFrom(ctxType.GetTypeInfo())) {
                throw new ArgumentException($"The provided type \"{ctxType.Name}\" must derive from \"{nameof(SqliteDatabaseContext)}\".");
            }

            // DbContextOptionsBuilder<T> is built through reflection because the context type is
            // only known at run time, so the resulting options are typed for that context.
            ConstructorInfo optionsBuilderCtor = typeof(DbContextOptionsBuilder<>).MakeGenericType(ctxType).GetTypeInfo().DeclaredConstructors.FirstOrDefault(c => c.GetParameters().Length == 0);
            if (optionsBuilderCtor == null) {
                throw new Exception($"The type \"{nameof(DbContextOptionsBuilder<SqliteDatabaseContext>)}<{ctxType.Name}> has no default constructor.");
            }

            // UseSqlite is applied to the untyped builder, but the Options instance it produces is
            // still the generic DbContextOptions<T> of the constructed builder.
            DbContextOptionsBuilder builder = ((DbContextOptionsBuilder)optionsBuilderCtor.Invoke(new object[0])).UseSqlite(connectionString);

            // The constructor rejects a null factory, so this condition always holds.
            if (this._loggerFactory != null) {
                builder.UseLoggerFactory(this._loggerFactory);
            }

            DbContextOptions options = builder.Options;

            ConstructorInfo ctor;
            try {
                ctor = ctxType.GetTypeInfo().DeclaredConstructors.FirstOrDefault(c =>
                                                                                 {
                                                                                     ParameterInfo[] parameters = c.GetParameters();
                                                                                     // Matches the exact runtime type of the options,
                                                                                     // DbContextOptions<ctxType>; a constructor taking
                                                                                     // the non-generic DbContextOptions is not selected.
                                                                                     return parameters.Length == 1 && parameters[0].ParameterType == options.GetType();
                                                                                 });
                if (ctor == null) {
                    throw new InvalidOperationException($"The provided type does not have a constructor with 1 argument of type \"{nameof(DbContextOptions)}<{ctxType.Name}>\".");
                }
            } catch (Exception ex) {
                // Any failure in the search, including the not-found case just above, is rewrapped
                // so callers see one exception type carrying the inner cause.
                throw new Exception($"Error while searching for a constructor with 1 argument of type \"{nameof(DbContextOptions)}<{ctxType.Name}>\".", ex);
            }

            // The context is disposed right after migrating, which returns its connection to the pool;
            // the file copies of backup and rollback clear the pool so the file is released first.
            using (var ctx = (SqliteDatabaseContext)ctor.Invoke(new object[] { builder.Options })) {
                await ctx.ApplyMigrationsAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Applies EF migrations for a database at a specified path.
        /// </summary>
        /// <typeparam name="T">Database context type.</typeparam>
        /// <param name="connectionString">Database connection string. The provided connection string must target the SQLite provider.</param>
        public void Migrate<T>(string connectionString) where T : SqliteDatabaseContext<T>
        {
            Migrate(typeof(T), connectionString);
        }

        /// <summary>
        /// Applies EF migrations for a database at a specified path.
        /// </summary>
        /// <typeparam name="T">Database context type.</typeparam>
        /// <param name="connectionString">Database connection string. The provided connection string must target the SQLite provider.</param>
        /// <param name="cancellationToken">Propagates notification that migration operations should be cancelled.</param>
        public async Task MigrateAsync<T>(string connectionString, CancellationToken cancellationToken = default) where T : SqliteDatabaseContext<T>
        {
            await MigrateAsync(typeof(T), connectionString, cancellationToken);
        }
    }

}
