/*
 * Maps the domain entities to the database through Entity Framework Core: one DbSet per stored
 * type, plus column lengths, a composite key, an index and explicit delete rules. Deleting a
 * course instance cascades to its class groups, non-course periods, instructor links,
 * questionnaire sessions with their variants, and schedule entries. Deleting an instructor, room
 * or class group mostly clears the foreign keys that point at it. Lesson definitions used by
 * schedule entries, and subjects used by questionnaire sessions, cannot be deleted while those
 * rows remain.
 */
using ZalneRel.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace ZalneRel.Infrastructure.Data;

public class ZalneRelDbContext : DbContext
{
    /// <summary>
    /// The caller supplies the options, so the provider and connection string are chosen outside
    /// this class, for example by the design-time factory.
    /// </summary>
    public ZalneRelDbContext(DbContextOptions<ZalneRelDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each set is returned from Set&lt;T&gt;() on access, so the constructor does not need to
    /// assign any backing fields.
    /// </summary>
    public DbSet<CourseInstance> CourseInstances => Set<CourseInstance>();
    public DbSet<Instructor> Instructors => Set<Instructor>();
    public DbSet<LessonDefinition> LessonDefinitions => Set<LessonDefinition>();
    public DbSet<LostTimeLog> LostTimeLogs => Set<LostTimeLog>();
    public DbSet<ScheduleEntry> ScheduleEntries => Set<ScheduleEntry>();
    public DbSet<AuditLogEntry> AuditLogEntries => Set<AuditLogEntry>();
    public DbSet<Room> Rooms => Set<Room>();
    public DbSet<Subject> Subjects => Set<Subject>();
    public DbSet<ClassGroup> ClassGroups => Set<ClassGroup>();
    public DbSet<NonCoursePeriod> NonCoursePeriods => Set<NonCoursePeriod>();
    public DbSet<CourseInstructor> CourseInstructors => Set<CourseInstructor>();

    public DbSet<QuestionTemplate> QuestionTemplates => Set<QuestionTemplate>();
    public DbSet<QuestionnaireSession> QuestionnaireSessions => Set<QuestionnaireSession>();
    public DbSet<QuestionnaireVariant> QuestionnaireVariants => Set<QuestionnaireVariant>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // HasMaxLength records a column length in the model. SQLite, which the design-time factory
        // uses, does not enforce declared lengths, so longer strings are still stored.
        modelBuilder.Entity<Subject>()
            .Property(x => x.Name)
            .HasMaxLength(200);

        modelBuilder.Entity<Subject>()
            .Property(x => x.ColorHex)
            .HasMaxLength(16);

        modelBuilder.Entity<Subject>()
            .Property(x => x.ShortCode)
            .HasMaxLength(32);

        modelBuilder.Entity<ClassGroup>()
            .Property(x => x.Name)
            .HasMaxLength(100);

        modelBuilder.Entity<ClassGroup>()
            .HasOne(x => x.CourseInstance)
            .WithMany(x => x.ClassGroups)
            .HasForeignKey(x => x.CourseInstanceId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<NonCoursePeriod>()
            .HasOne(x => x.CourseInstance)
            .WithMany(x => x.NonCoursePeriods)
            .HasForeignKey(x => x.CourseInstanceId)
            .OnDelete(DeleteBehavior.Cascade);

        // With a composite key, a given instructor can be linked to a given course only once;
        // saving a duplicate pair fails.
        modelBuilder.Entity<CourseInstructor>()
            .HasKey(x => new { x.CourseInstanceId, x.InstructorId });

        modelBuilder.Entity<CourseInstructor>()
            .HasOne(x => x.CourseInstance)
            .WithMany(x => x.Instructors)
            .HasForeignKey(x => x.CourseInstanceId)
            .OnDelete(DeleteBehavior.Cascade);

        // WithMany() takes no argument because Instructor has no collection of course links.
        // Deleting an instructor still removes its links.
        modelBuilder.Entity<CourseInstructor>()
            .HasOne(x => x.Instructor)
            .WithMany()
            .HasForeignKey(x => x.InstructorId)
            .OnDelete(DeleteBehavior.Cascade);

        // Deleting a class group, subject or instructor keeps the schedule entry and only clears
        // that link. SetNull needs these foreign keys to be nullable.
        modelBuilder.Entity<ScheduleEntry>()
            .HasOne(x => x.ClassGroup)
            .WithMany()
            .HasForeignKey(x => x.ClassGroupId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<ScheduleEntry>()
            .HasOne(x => x.Subject)
            .WithMany()
            .HasForeignKey(x => x.SubjectId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<ScheduleEntry>()
            .HasOne(x => x.Instructor)
            .WithMany()
            .HasForeignKey(x => x.InstructorId)
            .OnDelete(DeleteBehavior.SetNull);

        // Serves lookups of one course's entries by date. Because the course id comes first,
        // filters on the course alone can also use this index.
        modelBuilder.Entity<ScheduleEntry>()
            .HasIndex(x => new { x.CourseInstanceId, x.EntryDate });

        modelBuilder.Entity<QuestionTemplate>()
            .HasOne(x => x.Subject)
            .WithMany()
            .HasForeignKey(x => x.SubjectId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<QuestionTemplate>()
            .HasOne(x => x.Instructor)
            .WithMany()
            .HasForeignKey(x => x.InstructorId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<QuestionnaireSession>()
            .HasOne(x => x.CourseInstance)
            .WithMany()
            .HasForeignKey(x => x.CourseInstanceId)
            .OnDelete(DeleteBehavior.Cascade);

        // Restrict blocks deleting a subject that still has questionnaire sessions; those sessions
        // have to be removed first, for example by deleting their course instance.
        modelBuilder.Entity<QuestionnaireSession>()
            .HasOne(x => x.Subject)
            .WithMany()
            .HasForeignKey(x => x.SubjectId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<QuestionnaireVariant>()
            .HasOne(x => x.Session)
            .WithMany()
            .HasForeignKey(x => x.QuestionnaireSessionId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<CourseInstance>()
            .HasOne(x => x.PrimaryInstructor)
            .WithMany()
            .HasForeignKey(x => x.PrimaryInstructorId)
            .OnDelete(DeleteBehavior.SetNull);

        // LessonDefinition has no instructor navigation, only InstructorId. This call still makes
        // it a real foreign key, which is cleared when the instructor is deleted.
        modelBuilder.Entity<LessonDefinition>()
            .HasOne<Instructor>()
            .WithMany()
            .HasForeignKey(x => x.InstructorId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<LessonDefinition>()
            .HasOne(x => x.PreferredRoom)
            .WithMany()
            .HasForeignKey(x => x.PreferredRoomId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<ScheduleEntry>()
            .HasOne(x => x.CourseInstance)
            .WithMany()
            .HasForeignKey(x => x.CourseInstanceId)
            .OnDelete(DeleteBehavior.Cascade);

        // To retire a lesson definition that is in use, its schedule entries must first be deleted
        // or moved to another definition.
        modelBuilder.Entity<ScheduleEntry>()
            .HasOne(x => x.LessonDefinition)
            .WithMany()
            .HasForeignKey(x => x.LessonDefinitionId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<AuditLogEntry>()
            .Property(x => x.OperatorName)
            .HasMaxLength(200);

        modelBuilder.Entity<AuditLogEntry>()
            .Property(x => x.Organization)
            .HasMaxLength(200);

        modelBuilder.Entity<AuditLogEntry>()
            .Property(x => x.LicenseCode)
            .HasMaxLength(200);

        modelBuilder.Entity<AuditLogEntry>()
            .Property(x => x.ActionType)
            .HasMaxLength(100);

        modelBuilder.Entity<AuditLogEntry>()
            .Property(x => x.EntityType)
            .HasMaxLength(100);

        modelBuilder.Entity<AuditLogEntry>()
            .Property(x => x.EntityId)
            .HasMaxLength(200);

        modelBuilder.Entity<Room>()
            .Property(x => x.Name)
            .HasMaxLength(200);

        modelBuilder.Entity<Room>()
            .Property(x => x.Type)
            .HasMaxLength(100);
    }
}
