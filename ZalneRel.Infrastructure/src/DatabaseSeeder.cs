/*
 * Fills an empty database with sample courses, instructors, lessons, rooms and two timetable
 * entries. Each table is checked on its own, so a table that already has rows is skipped while
 * empty ones are still filled. Every insert is only staged in the context until the single
 * SaveChanges at the end. A second run finds rows everywhere and adds nothing, which makes the
 * method safe to call at each start.
 */
using System;
using System.Linq;
using ZalneRel.Application.Contracts.Timetables;
using ZalneRel.Infrastructure.Entities;

namespace ZalneRel.Infrastructure
{
    public static class DatabaseSeeder
    {
        /// <summary>
        /// The caller owns the context and its lifetime; the method only adds entities to it and
        /// saves once.
        /// </summary>
        public static void Seed(ZalneRelDbContext db)
        {
            if (!db.Courses.Any())
            {
                // Ids are set here rather than by the database, so the timetable step below can
                // read course.Id before anything is saved.
                var mainCourse = new Course
                {
                    Id = Guid.NewGuid(),
                    Code = "GALMEVIK-A",
                    Name = "Junior Leadership Programme - A",
                    CreatedAt = DateTime.UtcNow,
                    IsLocked = false,
                    IsArchived = false
                };

                var seniorCourse = new Course
                {
                    Id = Guid.NewGuid(),
                    Code = "GALMEVIK-B",
                    Name = "Junior Leadership Programme - B",
                    CreatedAt = DateTime.UtcNow,
                    IsLocked = false,
                    IsArchived = false
                };

                db.Courses.AddRange(mainCourse, seniorCourse);
            }

            if (!db.Instructors.Any())
            {
                // Timetable entries below refer to instructors, lessons and rooms by name text
                // rather than by key, so renaming a sample here does not change the entries that
                // mention it.
                db.Instructors.AddRange(
                    new Instructor
                    {
                        Id = Guid.NewGuid(),
                        Name = "Instructor Smith",
                        Subject = "Leadership"
                    },
                    new Instructor
                    {
                        Id = Guid.NewGuid(),
                        Name = "Instructor Brown",
                        Subject = "Strategy"
                    },
                    new Instructor
                    {
                        Id = Guid.NewGuid(),
                        Name = "Instructor Clark",
                        Subject = "Tactics"
                    });
            }

            if (!db.Lessons.Any())
            {
                db.Lessons.AddRange(
                    new Lesson
                    {
                        Id = Guid.NewGuid(),
                        Title = "Introduction to Leadership",
                        Subject = "Leadership"
                    },
                    new Lesson
                    {
                        Id = Guid.NewGuid(),
                        Title = "Basic Strategy",
                        Subject = "Strategy"
                    },
                    new Lesson
                    {
                        Id = Guid.NewGuid(),
                        Title = "Introduction to Tactics",
                        Subject = "Tactics"
                    });
            }

            if (!db.Rooms.Any())
            {
                // Capacities are plain numbers on the room rows; nothing in this seeding compares
                // them with class sizes.
                db.Rooms.AddRange(
                    new Room
                    {
                        Id = Guid.NewGuid(),
                        Name = "Room A",
                        Capacity = 24
                    },
                    new Room
                    {
                        Id = Guid.NewGuid(),
                        Name = "Room B",
                        Capacity = 24
                    },
                    new Room
                    {
                        Id = Guid.NewGuid(),
                        Name = "Room C",
                        Capacity = 30
                    });
            }

            // Timetable entries look courses up by code, first among the courses added earlier in
            // this same call, which are not saved yet, then among those already stored.
            if (!db.TimetableEntries.Any())
            {
                var course = db.Courses.Local.FirstOrDefault(x => x.Code == "GALMEVIK-A") ?? db.Courses.FirstOrDefault(x => x.Code == "GALMEVIK-A");
                var seniorCourse = db.Courses.Local.FirstOrDefault(x => x.Code == "GALMEVIK-B") ?? db.Courses.FirstOrDefault(x => x.Code == "GALMEVIK-B");

                // If the courses table already held rows without these codes, both lookups return
                // null, no entries are added, and the timetable table stays empty, so the next run
                // tries again.
                if (course is not null)
                {
                    // The two sample entries use different states, Draft for course A and
                    // Confirmed for course B, and different days and slots, so they never share a
                    // slot.
                    db.TimetableEntries.Add(new TimetableEntry
                    {
                        Id = Guid.NewGuid(),
                        CourseId = course.Id,
                        Day = AcademicDay.Monday,
                        SlotIndex = 1,
                        LessonTitle = "Introduction to Leadership",
                        Instructor = "Instructor Smith",
                        Room = "Room A",
                        Status = TimetableEntryStatus.Draft,
                        Notes = "Seed entry",
                        EntryType = "Lesson"
                    });
                }

                if (seniorCourse is not null)
                {
                    db.TimetableEntries.Add(new TimetableEntry
                    {
                        Id = Guid.NewGuid(),
                        CourseId = seniorCourse.Id,
                        Day = AcademicDay.Tuesday,
                        SlotIndex = 2,
                        LessonTitle = "Basic Strategy",
                        Instructor = "Instructor Brown",
                        Room = "Room B",
                        Status = TimetableEntryStatus.Confirmed,
                        Notes = "Seed entry",
                        EntryType = "Lesson"
                    });
                }
            }

            // EF Core wraps SaveChanges in one transaction by default, so a failure leaves none of
            // this call's seed rows in the database.
            db.SaveChanges();
        }
    }
}
