/*
 * Runs the meeting Library through a full life cycle: save, list, load, read audio, expire audio
 * and delete. Sample builds a meeting with a named and an unnamed speaker, one transcript line
 * near the start and one past the hour, minutes with one requirement, and one audio track.
 * SaveAudio writes that track before Library.Save runs, so the track file already exists when the
 * meeting is saved. The class uses the Serial collection because one test swaps
 * ProtectedData.KeyFile, which every save and load reads.
 */
using System.Security.Cryptography;
using IxveLix.Meetings;

namespace IxveLix.Tests;

[Collection("Serial")]
public class LibraryTests
{
    static Meeting Sample(DateTime started)
    {
        var m = new Meeting
        {
            Id = Library.NewId(), Title = "Kick-off ACME", Started = started, Customer = "ACME", Project = "ERP",
            Seconds = 3725, Kind = MeetingKind.Kickoff,
            Speakers = [new Speaker { Id = 0, Name = "Ann", Side = Side.Customer }, new Speaker { Id = 1, Track = 1 }],
            Transcript =
            [
                new Utterance { Start = 5, End = 8, Speaker = 0, Text = "สวัสดีครับ" },
                new Utterance { Start = 3723.4, End = 3725, Speaker = 1, Text = "Thanks" },
            ],
            Minutes = new Minutes { Summary = "Scope agreed", Requirements = [new Requirement { Code = "REQ-001", Fit = Fit.Gap }] },
        };
        // There are 16000 samples of a half-amplitude sine, and the test reads that count back
        // after loading.
        var samples = Enumerable.Range(0, 16000).Select(i => (float)Math.Sin(i / 10.0) * 0.5f).ToArray();
        m.Tracks.Add(new Track { Label = "ไมโครโฟน", File = Library.SaveAudio(m, 0, samples), Seconds = 1 });
        return m;
    }

    [Fact]
    public void MeetingIsSavedListedAndLoadedBack()
    {
        var m = Sample(new DateTime(2026, 12, 1, 9, 30, 0));
        Library.Save(m);

        var entry = Library.All.Single(e => e.Id == m.Id);
        // The whole listing entry is compared as one value, so adding or reordering a field of
        // MeetingEntry changes what this line expects.
        Assert.Equal(new MeetingEntry(m.Id, "Kick-off ACME", m.Started, 3725, "ACME", "ERP", true, true, false), entry);
        var back = Library.Load(m.Id);
        Assert.Equal("Scope agreed", back.Minutes!.Summary);
        Assert.Equal(Fit.Gap, back.Minutes.Requirements[0].Fit);
        Assert.Equal(m.TranscriptText(), back.TranscriptText());
        Assert.Equal(MeetingKind.Kickoff, back.Kind);
        // LoadAudio is expected to give back exactly the 16000 samples that SaveAudio wrote.
        Assert.Equal(16000, Library.LoadAudio(back, back.Tracks[0].File).Length);
        Assert.NotNull(Library.AudioBytes(back, 0));

        // After Delete the meeting is gone from the listing and from Exists, and AudioBytes for
        // track 0 returns null, so its audio is removed as well.
        Library.Delete(m.Id);
        Assert.DoesNotContain(Library.All, e => e.Id == m.Id);
        Assert.False(Library.Exists(m.Id));
        Assert.Null(Library.AudioBytes(back, 0));
    }

    [Fact]
    public void ExpireAudioTouchesOnlyOldMeetings()
    {
        // One meeting is 400 days old and the other 10, so a 365-day limit splits them.
        var old = Sample(DateTime.Now.AddDays(-400));
        var recent = Sample(DateTime.Now.AddDays(-10));
        Library.Save(old);
        Library.Save(recent);

        // A limit of 0 expires nothing, and 365 expires only the 400-day-old meeting, so the
        // return value is the count of meetings changed.
        Assert.Equal(0, Library.ExpireAudio(0));
        Assert.Equal(1, Library.ExpireAudio(365));
        var expired = Library.Load(old.Id);
        // The expired track keeps its entry but loses its file name and gets an AudioDeleted mark,
        // while both transcript lines stay.
        Assert.Equal("", expired.Tracks[0].File);
        Assert.NotNull(expired.AudioDeleted);
        Assert.Equal(2, expired.Transcript.Count);
        Assert.Equal("track0.wav", Library.Load(recent.Id).Tracks[0].File);
        // A second pass returns 0, so meetings whose audio is already gone are not counted again.
        Assert.Equal(0, Library.ExpireAudio(365));
    }

    [Fact]
    public void AnotherUsersMeetingDoesNotOpen()
    {
        // The current key file is kept so the finally block can restore it for every later save
        // and load.
        var key = ProtectedData.KeyFile;
        var m = new Meeting { Id = Library.NewId(), Title = "other", Started = DateTime.Now };
        try
        {
            // Saving with a different key file makes the data unreadable under the usual key, so
            // Load throws a CryptographicException.
            ProtectedData.KeyFile = Path.Combine(TestData.Root, "other-user.key");
            Library.Save(m);
        }
        finally { ProtectedData.KeyFile = key; }

        var ex = Assert.ThrowsAny<CryptographicException>(() => Library.Load(m.Id));
        Assert.Equal("เปิดข้อมูลการประชุมไม่ได้ — ไฟล์ถูกสร้างโดยผู้ใช้ Windows คนอื่น", Errors.Describe(ex));
    }

    [Fact]
    public void TranscriptLinesPastAnHourReadBack()
    {
        var m = Sample(DateTime.Now);
        // Times under an hour print as mm:ss and 3723.4 s prints as 1:02:03. The unnamed speaker
        // with Id 1 is shown by the number 2, one more than its Id.
        Assert.Equal("[00:05] Ann: สวัสดีครับ\n[1:02:03] ผู้พูด 2: Thanks", m.TranscriptText());
        // Clock drops the fraction, 3723.4 becomes 1:02:03, and ParseTime reads that back as 3723.
        Assert.Equal(3723, Ai.Writer.ParseTime(Meeting.Clock(3723.4)));
        // 3599.9 gives 59:59 rather than 1:00:00, so fractions are cut off, not rounded up.
        Assert.Equal("59:59", Meeting.Clock(3599.9));
    }
}
