using System;

namespace Evvovik.Data.Entity
{
    /// <summary>
    /// Represents the result of the database backup process of the <see cref="MigrationExecutor"/>.
    /// An instance of this type is returned by <see cref="MigrationExecutor.BackupDatabase"/>.
    /// </summary>
    public class BackupResult
    {
        /// <summary>
        /// One shared failure instance is handed out for every missing database file, so callers
        /// must not compare results by reference expecting distinct objects.
        /// </summary>
        public static readonly BackupResult FileNotFound = BackupResult.Error("Database file not found.");

        private readonly string _databaseFilePath;
        private readonly string _backupFilePath;

        /// <summary>
        /// Gets a value indicating whether the backup operation has succeeded.
        /// </summary>
        public bool Successful { get; }

        /// <summary>
        /// Gets a string representing additional information about the backup process.
        /// </summary>
        /// <example>
        /// In case of an error, this value may contain the message of the exception that occurred during the backup.
        /// </example>
        public string Message { get; }

        /// <summary>
        /// Gets the path to the database file that was backed up from. If the
        /// <see cref="Successful"/> property is <see langword="false" />, an <see cref="InvalidOperationException"/> is thrown instead.
        /// </summary>
        public string DatabaseFilePath
        {
            get
            {
                // Failed results carry null paths, so the getter throws instead of returning null
                // to keep callers from copying to or from a missing file.
                if (!Successful) {
                    throw new InvalidOperationException("Accessing the file path is not permitted if the backup has failed.");
                }

                return this._databaseFilePath;
            }
        }

        /// <summary>
        /// Gets the path to the resulting backup file. If the <see cref="Successful"/> property is <see langword="false" />,
        /// an <see cref="InvalidOperationException"/> is thrown instead.
        /// </summary>
        public string BackupFilePath
        {
            get
            {
                if (!Successful) {
                    throw new InvalidOperationException("Accessing backup file path is not permitted if the backup has failed.");
                }
                return this._backupFilePath;
            }
        }

        /// <summary>
        /// Only this constructor can build a failed result with null paths; the public constructor
        /// always marks success and demands both paths.
        /// </summary>
        private BackupResult(bool successful, string databaseFilePath, string backupFilePath, string message)
        {
            this.Successful = successful;
            this.Message = message;
            this._databaseFilePath = databaseFilePath;
            this._backupFilePath = backupFilePath;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BackupResult"/> class.
        /// </summary>
        /// <param name="databaseFilePath">A full or relative path to the database file that was backed up from.</param>
        /// <param name="backupFilePath">A full or relative path to the resulting backup file.</param>
        public BackupResult(string databaseFilePath, string backupFilePath) : this(true, databaseFilePath, backupFilePath, message: null)
        {
            // The checks run after the chained constructor has already assigned the fields, so a
            // null path still throws before the instance escapes.
            if (databaseFilePath == null) {
                throw new ArgumentNullException(nameof(databaseFilePath));
            }

            if (backupFilePath == null) {
                throw new ArgumentNullException(nameof(backupFilePath));
            }
        }

        /// <summary>
        /// Creates an instance of the <see cref="BackupResult"/> class describing an unsuccessful backup operation.
        /// </summary>
        /// <param name="message">A message representing additional information about the backup process.</param>
        public static BackupResult Error(string message)
        {
            if (message == null) {
                throw new ArgumentNullException(nameof(message));
            }

            // Message is required here because it is the only information a failed result carries.
            return new BackupResult(successful: false, databaseFilePath: null, backupFilePath: null, message: message);
        }
    }
}
