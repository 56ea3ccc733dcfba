/*
 * Runs the app's services against a SQLite file in a temporary folder, through a container built
 * like the program's. The context is scoped, and so are the audit logger and the conflict service;
 * the context factory, the profile stores and the questionnaire generator are singletons. Each
 * test seeds rows through a context from Db(), calls a service and checks the results, sometimes
 * reading them back through a second context. Dispose releases the provider before the folder that
 * holds the database file. The xUnit collection "AppData" stops these tests from running in
 * parallel with other tests in that collection.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZalneRel.App.Services;
using ZalneRel.App.Services.Questionnaires;
using ZalneRel.Domain.Entities;
using ZalneRel.Infrastructure.Data;
using ZalneRel.Infrastructure.Services;

namespace ZalneRel.Tests.App;

/// <summary>
/// The program's services on a legacy database in a temporary folder, registered as App.xaml.cs
/// registers them.
/// </summary>
[Collection("AppData")]
public class AppServiceTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly ServiceProvider _services;

    public AppServiceTests()
    {
        // Only the side effect of creating the legacy context is wanted here; it is disposed
        // before the provider's contexts open the same legacy.db file.
        using (_folder.LegacyContext()) { }
        var connection = $"Data Source={_folder.File("legacy.db")}";
        var services = new ServiceCollection();
        // The scoped context and the singleton factory share one connection string, so both reach
        // the same file.
        services.AddDbContext<ZalneRelDbContext>(o => o.UseSqlite(connection), ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        services.AddDbContextFactory<ZalneRelDbContext>(o => o.UseSqlite(connection), ServiceLifetime.Singleton);
        services.AddScoped<AuditLogger>();
        services.AddScoped<ConflictDetectionService>();
        services.AddSingleton<OperatorProfileStore>();
        services.AddSingleton<LicenseProfileStore>();
        services.AddSingleton<QuestionnaireGeneratorService>();
        _services = services.BuildServiceProvider();
    }

    public void Dispose()
    {
        _services.Dispose();
        _folder.Dispose();
    }

    /// <summary>
    /// Each call opens a new scope, so every context it returns is a separate instance with its own
    /// change tracker; callers dispose the context.
    /// </summary>
    private ZalneRelDbContext Db() => _services.CreateScope().ServiceProvider.GetRequiredService<ZalneRelDbContext>();

    /// <summary>
    /// Alpha and Beta both use slot 1 on the same date, Beta nine hours later, and share Smith and
    /// Room A through the one lesson. The test expects both clashes, so entries match on calendar
    /// day and slot, not on exact time. Gamma's two identical entries are in one course and must
    /// not count, either in the full list or for Gamma alone.
    /// </summary>
    [Fact]
    public async Task ConflictDetection_FindsInstructorAndRoomClashesBetweenCoursesOnly()
    {
        using var db = Db();
        var alpha = new CourseInstance { CourseName = "Alpha" };
        var beta = new CourseInstance { CourseName = "Beta" };
        var gamma = new CourseInstance { CourseName = "Gamma" };
        var smith = new Instructor { Name = "Smith" };
        var room = new Room { Name = "Room A" };
        db.AddRange(alpha, beta, gamma, smith, room);
        await db.SaveChangesAsync();
        // The lesson takes the keys of the instructor and room saved above; every entry points at
        // this lesson, so every clash names Smith and Room A.
        var lesson = new LessonDefinition { Title = "Leadership", InstructorId = smith.InstructorId, PreferredRoomId = room.RoomId };
        db.Add(lesson);
        var day = new DateTime(2026, 3, 2);
        ScheduleEntry Entry(CourseInstance course, int slot, DateTime date) => new() { CourseInstanceId = course.CourseInstanceId, LessonDefinitionId = lesson.LessonDefinitionId, EntryDate = date, SlotNumber = slot };
        db.ScheduleEntries.AddRange(Entry(alpha, 1, day), Entry(beta, 1, day.AddHours(9)), Entry(gamma, 2, day), Entry(gamma, 2, day));
        await db.SaveChangesAsync();
        var service = _services.GetRequiredService<ConflictDetectionService>();

        var conflicts = await service.GetConflictsAsync();
        var forGamma = await service.GetConflictsForCourseAsync(gamma.CourseInstanceId);

        // The test expects exactly two conflicts, Instructor then Room, each listing the course
        // names in the order Alpha, Beta.
        Assert.Equal(["Instructor", "Room"], conflicts.Select(x => x.ConflictType));
        Assert.All(conflicts, x => Assert.Equal(["Alpha", "Beta"], x.CourseNames));
        Assert.Equal(("Smith", "Room A"), (conflicts[0].ResourceName, conflicts[1].ResourceName));
        Assert.Empty(forGamma);
    }

    /// <summary>
    /// Alpha has a lesson in slot 1 and Beta a lesson in slot 2 on the same day, both taught by
    /// Smith, so nothing clashes before the fixed event.
    /// </summary>
    [Fact]
    public async Task FixedEventSave_CountsTheClashThatTheReflowMakes_InsideTheOpenTransaction()
    {
        // As LostTimePage joins them: the fixed entry, the reflow and the conflict check on the
        // page's scoped context, before the commit.
        using var db = Db();
        var day = new DateTime(2026, 3, 1);
        var alpha = new CourseInstance { CourseName = "Alpha", StartDate = day, EndDate = day };
        var beta = new CourseInstance { CourseName = "Beta", StartDate = day, EndDate = day };
        var smith = new Instructor { Name = "Smith" };
        db.AddRange(alpha, beta, smith);
        await db.SaveChangesAsync();
        var lesson = new LessonDefinition { Title = "Leadership", InstructorId = smith.InstructorId };
        db.Add(lesson);
        // Only lesson entries carry the lesson, and with it Smith; a fixed entry has no lesson and
        // so no instructor.
        ScheduleEntry Entry(CourseInstance course, int slot, ScheduleEntryType type) => new() { CourseInstanceId = course.CourseInstanceId, LessonDefinitionId = type == ScheduleEntryType.Lesson ? lesson.LessonDefinitionId : null, EntryType = type, EntryDate = day, SlotNumber = slot };
        db.ScheduleEntries.AddRange(Entry(alpha, 1, ScheduleEntryType.Lesson), Entry(beta, 2, ScheduleEntryType.Lesson));
        await db.SaveChangesAsync();

        await using var transaction = await db.Database.BeginTransactionAsync();
        // A fixed entry takes Alpha's slot 1; the reflow is expected to push Alpha's lesson to
        // slot 2, where Beta already has Smith.
        db.ScheduleEntries.Add(Entry(alpha, 1, ScheduleEntryType.Fixed));
        await db.SaveChangesAsync();
        await new ScheduleReflowService(db).ReflowCourseAsync(alpha.CourseInstanceId);
        // Passing the test's own context lets the check see rows written inside the uncommitted
        // transaction; the one expected conflict is Smith in slot 2. The transaction is never
        // committed, so disposing it rolls the changes back.
        var conflicts = await _services.GetRequiredService<ConflictDetectionService>().GetConflictsForCourseAsync(alpha.CourseInstanceId, db);

        Assert.Equal(("Instructor", 2), (Assert.Single(conflicts).ConflictType, conflicts[0].SlotNumber));
    }

    /// <summary>
    /// Six questions with four options each; question q marks option q % 4 as correct, so q = 5
    /// marks option 1. Two variants of five questions are drawn from this pool of six.
    /// </summary>
    [Fact]
    public void QuestionnaireGenerator_WritesVariantsAndKey_WhoseLettersPointAtTheCorrectOptions()
    {
        var course = new CourseInstance { CourseName = "Alpha" };
        var subject = new Subject { Name = "Tattica" };
        // Seeding goes through its own context, which is saved and disposed before the generator
        // runs.
        using (var db = Db())
        {
            db.AddRange(course, subject);
            db.SaveChanges();
            for (var q = 0; q < 6; q++)
            {
                var options = Enumerable.Range(0, 4).Select(o => new QuestionOption { Text = $"Q{q} option {o}", IsCorrect = o == q % 4 }).ToList();
                db.QuestionTemplates.Add(new QuestionTemplate { SubjectId = subject.SubjectId, Text = $"Domanda {q}", OptionsJson = JsonSerializer.Serialize(options) });
            }

            db.SaveChanges();
        }

        var generator = _services.GetRequiredService<QuestionnaireGeneratorService>();
        var request = new QuestionnaireGeneratorService.GenerateRequest
        {
            CourseInstanceId = course.CourseInstanceId,
            SubjectId = subject.SubjectId,
            GroupCount = 2,
            QuestionCount = 5,
            OutputDirectory = _folder.File("out"),
            CourseTitle = "Alpha",
            SubjectName = "Tattica"
        };

        var result = generator.Generate(request);

        Assert.Equal(2, result.VariantPdfPaths.Count);
        Assert.Contains("Questionario — Tattica", TempFolder.PdfPages(result.VariantPdfPaths[0])[0]);
        Assert.Contains("CHIAVI DI CORREZIONE — Tattica", TempFolder.PdfPages(result.AnswerKeyPdfPath)[0]);
        using var check = Db();
        Assert.Single(check.QuestionnaireSessions, x => x.QuestionnaireSessionId == result.SessionId);
        var templates = check.QuestionTemplates.ToDictionary(x => x.QuestionTemplateId);
        var variants = check.QuestionnaireVariants.Where(x => x.QuestionnaireSessionId == result.SessionId).ToList();
        Assert.Equal(2, variants.Count);
        foreach (var variant in variants)
        {
            var questionIds = JsonSerializer.Deserialize<List<Guid>>(variant.QuestionsOrderJson)!;
            var optionOrders = JsonSerializer.Deserialize<List<List<int>>>(variant.OptionsOrderJson)!;
            var letters = JsonSerializer.Deserialize<List<string>>(variant.CorrectAnswersJson)!;
            for (var i = 0; i < questionIds.Count; i++)
            {
                var options = JsonSerializer.Deserialize<List<QuestionOption>>(templates[questionIds[i]].OptionsJson)!;
                // The stored letter picks a displayed position, and the variant's option order
                // maps that position to the template's option. For example, letter "C" gives
                // position 2; if the order for that question is [3, 0, 1, 2], position 2 is
                // template option 1, which must be the correct one.
                Assert.True(options[optionOrders[i][letters[i][0] - 'A']].IsCorrect);
            }
        }

        // The same request is reused with seven questions, one more than the pool holds, and must
        // be refused with a message that names both counts.
        request.QuestionCount = 7;
        var refused = Assert.Throws<InvalidOperationException>(() => generator.Generate(request));
        Assert.StartsWith("Pool insufficiente: 6 domande disponibili, richieste 7.", refused.Message);
    }

    /// <summary>
    /// A separate OperatorProfileStore instance saves the profile, not the container's singleton,
    /// so the logger can only report these names by reading what the store saved.
    /// </summary>
    [Fact]
    public async Task AuditLogger_StoresTheEntryWithTheOperatorProfilesNames()
    {
        new OperatorProfileStore().Save(new OperatorProfile { OperatorName = "Maria Rossi", Organization = "Scuola Alpha", LicenseCode = "UNLICENSED" });

        // AuditLogger is scoped, so it is resolved from a new scope of its own.
        await _services.CreateScope().ServiceProvider.GetRequiredService<AuditLogger>().LogAsync("CREATE", "Room", "42", "Created room 'A'.");

        using var db = Db();
        var entry = Assert.Single(db.AuditLogEntries);
        Assert.Equal(("Maria Rossi", "Scuola Alpha", "UNLICENSED", "CREATE", "Room", "42", "Created room 'A'."),
            (entry.OperatorName, entry.Organization, entry.LicenseCode, entry.ActionType, entry.EntityType, entry.EntityId, entry.Details));
    }
}
