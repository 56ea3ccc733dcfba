/*
 * Fills an empty database with starter instructors, rooms, one course instance and two lesson
 * definitions. Each table is checked on its own, so only tables with no rows get seed data, and a
 * second run adds nothing to tables that already have rows. Instructors and rooms are saved before
 * the later blocks, which query them back to link the course and lessons. When those tables
 * already held rows, whichever row the database returns first is used.
 */
using System;
using System.Linq;
using ZalneRel.Domain.Entities;

namespace ZalneRel.Infrastructure.Data;

public static class LegacyDatabaseSeeder
{
    public static void Seed(ZalneRelDbContext db)
    {
        // One existing instructor is enough to skip both seed instructors; rows are never merged
        // or topped up.
        if (!db.Instructors.Any())
        {
            var instructor1 = new Instructor
            {
                InstructorId = Guid.NewGuid(),
                Name = "Instructor Smith",
                Initials = "SM",
                ColorHex = "#FFD54F",
                Role = "Leadership"
            };

            var instructor2 = new Instructor
            {
                InstructorId = Guid.NewGuid(),
                Name = "Instructor Brown",
                Initials = "BR",
                ColorHex = "#81C784",
                Role = "Strategy"
            };

            db.Instructors.AddRange(instructor1, instructor2);
            // Saving here lets the FirstOrDefault queries below find these instructors.
            db.SaveChanges();
        }

        if (!db.Rooms.Any())
        {
            var room1 = new Room
            {
                RoomId = Guid.NewGuid(),
                Name = "Room A",
                Type = "Classroom",
                Capacity = 24,
                Notes = "Seed room",
                IsActive = true
            };

            var room2 = new Room
            {
                RoomId = Guid.NewGuid(),
                Name = "Room B",
                Type = "Classroom",
                Capacity = 28,
                Notes = "Seed room",
                IsActive = true
            };

            db.Rooms.AddRange(room1, room2);
            db.SaveChanges();
        }

        if (!db.CourseInstances.Any())
        {
            // No ordering is applied, so the chosen instructor is whichever row comes back first.
            // If there are no instructors, the ?. below stores a null primary instructor.
            var primaryInstructor = db.Instructors.FirstOrDefault();

            // The dates use the local date at the time of seeding, so the course runs from today
            // to 30 days later.
            var course = new CourseInstance
            {
                CourseInstanceId = Guid.NewGuid(),
                CourseName = "Junior Leadership Programme - Alpha",
                StartDate = DateTime.Today,
                EndDate = DateTime.Today.AddDays(30),
                Notes = "Seed course instance",
                DayStartTime = new TimeSpan(9, 0, 0),
                LessonDurationMinutes = 35,
                ShortBreakMinutes = 5,
                LongBreakMinutes = 30,
                LongBreakAfterSlot = 3,
                NormalDaySlotCount = 7,
                ThursdaySlotCount = 6,
                PrimaryInstructorId = primaryInstructor?.InstructorId,
                Status = "Planned"
            };

            db.CourseInstances.Add(course);
            db.SaveChanges();
        }

        if (!db.LessonDefinitions.Any())
        {
            // Queried again because the course block may have been skipped. Both lessons get the
            // same instructor and preferred room, or null ids when those tables are empty.
            var primaryInstructor = db.Instructors.FirstOrDefault();
            var primaryRoom = db.Rooms.FirstOrDefault();

            db.LessonDefinitions.AddRange(
                new LessonDefinition
                {
                    LessonDefinitionId = Guid.NewGuid(),
                    LessonCode = "LEAD-001",
                    Title = "Introduction to Leadership",
                    ShortCode = "LEAD1",
                    InstructorId = primaryInstructor?.InstructorId,
                    PreferredRoomId = primaryRoom?.RoomId,
                    DefaultDurationMinutes = 35,
                    SequenceOrder = 1,
                    Category = "Leadership",
                    Notes = "Seed lesson",
                    IsActive = true
                },
                new LessonDefinition
                {
                    LessonDefinitionId = Guid.NewGuid(),
                    LessonCode = "STRAT-001",
                    Title = "Basic Strategy",
                    ShortCode = "STRAT1",
                    InstructorId = primaryInstructor?.InstructorId,
                    PreferredRoomId = primaryRoom?.RoomId,
                    DefaultDurationMinutes = 35,
                    SequenceOrder = 2,
                    Category = "Strategy",
                    Notes = "Seed lesson",
                    IsActive = true
                });

            // A single save inserts both lessons.
            db.SaveChanges();
        }
    }
}
