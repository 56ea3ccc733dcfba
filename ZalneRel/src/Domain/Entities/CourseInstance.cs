namespace ZalneRel.Domain.Entities;

/// <summary>
/// A course run with its dates and slot settings. The key stays Guid.Empty until EF adds the row,
/// so placeholder items such as "(tutti)" can be told apart by an empty id.
/// </summary>
public class CourseInstance
{
    public Guid CourseInstanceId { get; set; }
    public string CourseName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// Slot settings default to the seeded course's day (09:00, 35-minute lessons, 5-minute breaks,
    /// a 30-minute break after slot 3, 7 slots and 6 on Thursday), so a course made by the wizard
    /// has slots too.
    /// </summary>
    public TimeSpan DayStartTime { get; set; } = new(9, 0, 0);
    public int LessonDurationMinutes { get; set; } = 35;
    public int ShortBreakMinutes { get; set; } = 5;
    public int LongBreakMinutes { get; set; } = 30;
    public int LongBreakAfterSlot { get; set; } = 3;
    public int NormalDaySlotCount { get; set; } = 7;
    public int ThursdaySlotCount { get; set; } = 6;

    public Guid? PrimaryInstructorId { get; set; }
    public Instructor? PrimaryInstructor { get; set; }
    public string? Status { get; set; } = "Planned";
    public int StudentCount { get; set; }

    public ICollection<ClassGroup> ClassGroups { get; set; } = new List<ClassGroup>();
    public ICollection<NonCoursePeriod> NonCoursePeriods { get; set; } = new List<NonCoursePeriod>();
    public ICollection<CourseInstructor> Instructors { get; set; } = new List<CourseInstructor>();
}
