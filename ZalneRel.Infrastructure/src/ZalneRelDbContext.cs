/*
 * Defines the EF Core context for the application's entities. It maps five entity types, each with
 * a single Id key, and sets length limits and required columns on their text fields.
 * CourseInstances and ScheduleEntries return the same sets as Courses and TimetableEntries, so
 * both names query and track the same tables.
 */
using ZalneRel.Infrastructure.Entities;
using Microsoft.EntityFrameworkCore;


namespace ZalneRel.Infrastructure
{
    public class ZalneRelDbContext : DbContext
    {
        public ZalneRelDbContext(DbContextOptions<ZalneRelDbContext> options)
            : base(options)
        {
        }

        public DbSet<Course> Courses => Set<Course>();
        public DbSet<Instructor> Instructors => Set<Instructor>();
        public DbSet<Lesson> Lessons => Set<Lesson>();
        public DbSet<Room> Rooms => Set<Room>();
        public DbSet<TimetableEntry> TimetableEntries => Set<TimetableEntry>();
        /// <summary>
        /// This is the same Set&lt;Course&gt; as Courses. An entity loaded through one name is
        /// tracked once in the context and is seen through the other name too.
        /// </summary>
        public DbSet<Course> CourseInstances => Set<Course>();
        /// <summary>
        /// This is the same Set&lt;TimetableEntry&gt; as TimetableEntries.
        /// </summary>
        public DbSet<TimetableEntry> ScheduleEntries => Set<TimetableEntry>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            modelBuilder.Entity<Course>(entity =>
            {
                entity.HasKey(x => x.Id);
                // SQLite does not enforce these lengths when writing; they only shape the column
                // definitions in the model.
                entity.Property(x => x.Code).HasMaxLength(100).IsRequired();
                entity.Property(x => x.Name).HasMaxLength(200).IsRequired();
            });

            modelBuilder.Entity<Instructor>(entity =>
            {
                entity.HasKey(x => x.Id);
                entity.Property(x => x.Name).HasMaxLength(200).IsRequired();
                entity.Property(x => x.Subject).HasMaxLength(200);
            });

            modelBuilder.Entity<Lesson>(entity =>
            {
                entity.HasKey(x => x.Id);
                entity.Property(x => x.Title).HasMaxLength(200).IsRequired();
                entity.Property(x => x.Subject).HasMaxLength(200);
            });

            modelBuilder.Entity<Room>(entity =>
            {
                entity.HasKey(x => x.Id);
                entity.Property(x => x.Name).HasMaxLength(100).IsRequired();
            });

            modelBuilder.Entity<TimetableEntry>(entity =>
            {
                entity.HasKey(x => x.Id);
                entity.Property(x => x.LessonTitle).HasMaxLength(200).IsRequired();
                entity.Property(x => x.Instructor).HasMaxLength(200);
                entity.Property(x => x.Room).HasMaxLength(100);
                // When Notes is left null on insert, EF omits the value and the column default
                // supplies an empty string.
                entity.Property(x => x.Notes).HasDefaultValue(string.Empty);
            });
        }
    }
}
