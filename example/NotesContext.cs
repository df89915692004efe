using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Evvovik.Data.Entity.Example
{
    /// <summary>
    /// A note, the one entity of the example's database.
    /// </summary>
    public class Note
    {
        /// <summary>
        /// Gets or sets the key of the note.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the text of the note.
        /// </summary>
        public string Text { get; set; }
    }

    /// <summary>
    /// The caller's own context, as the library expects it: one public constructor taking <see cref="DbContextOptions{T}"/>.
    /// </summary>
    public class NotesContext : SqliteDatabaseContext<NotesContext>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotesContext"/> class.
        /// </summary>
        public NotesContext(DbContextOptions<NotesContext> options) : base(options)
        {
        }

        /// <summary>
        /// Gets or sets the notes.
        /// </summary>
        public DbSet<Note> Notes { get; set; }
    }

    /// <summary>
    /// The one migration of <see cref="NotesContext"/>: creates the Notes table.
    /// </summary>
    [DbContext(typeof(NotesContext))]
    [Migration("20260801000000_CreateNotes")]
    public class CreateNotes : Migration
    {
        /// <inheritdoc/>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "Notes",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false).Annotation("Sqlite:Autoincrement", true),
                    Text = table.Column<string>(nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_Notes", x => x.Id));
        }
    }
}
