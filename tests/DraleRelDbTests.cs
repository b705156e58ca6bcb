/*
 * Tests DraleRel's database layer: rows survive dispose and reopen with or without Compact, a
 * table file altered to look like an interrupted rewrite still opens, reads and writes stay
 * correct while Compact runs in a loop, two-key index queries return the right rows, and BulkWrite
 * excludes bulk reads and writes. Each test uses its own folder under local app data through Open,
 * which maps both row types and initializes the instance. Each test disposes the instance before
 * reopening the same folder, so a reopen reads only what reached the files.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraleRel;
using Windows.Storage;
using Xunit;

namespace Tests
{
    /// <summary>The database core of DraleRel: table files, restart, deletion, index queries, the bulk lock.</summary>
    public class DraleRelDbTests
    {
        /// <summary>
        /// Maps AdSession and NetworkRequest by Id and then calls Initialize, mapping before
        /// initializing. OpenIfExists reuses the folder, so a second Open on the same name sees the
        /// rows written earlier.
        /// </summary>
        private static DbInstance Open(string name)
        {
            var folder = ApplicationData.Current.LocalFolder.CreateFolderAsync(name, CreationCollisionOption.OpenIfExists).AsTask().GetAwaiter().GetResult();
            var db = new DbInstance(name, folder);
            db.Map<AdSession>().Automap(i => i.Id);
            // The StateWhen index keys each request on State and then When, and
            // TwoKeyIndexQueriesCompareStateFirstThenTime depends on that order.
            db.Map<NetworkRequest>().Automap(i => i.Id).WithIndex("StateWhen", i => i.State, i => i.When);
            db.Initialize();
            return db;
        }

        [Fact]
        public void RowsSurviveAReopen_DeletionsAndResizedUpdatesStick()
        {
            var db = Open("db-reopen");
            var table = db.Table<AdSession>();
            var a = new AdSession { Placement = "a" };
            var b = new AdSession { Placement = "b" };
            var c = new AdSession { Placement = "c" };
            // In one batch, b is saved again after gaining a click and a longer placement, and a
            // is deleted. Both changes must stick after the reopen.
            db.BulkWrite(() =>
            {
                table.Save(a);
                table.Save(b);
                table.Save(c);
                b.Clicks.Add("download");
                b.Placement = "a much longer placement than before";
                table.Save(b);
                table.DeleteByKey(a.Id);
            });
            db.Dispose();

            // The first pass checks the table as reopened; the second pass compacts it first, and
            // both must give the same rows.
            foreach (var compact in new[] { false, true })
            {
                db = Open("db-reopen");
                table = db.Table<AdSession>();
                if (compact) table.Compact();
                var rows = table.LoadAll().OrderBy(s => s.Placement).ToList();
                // Sorting by placement puts b's new placement, which starts with "a much", before
                // "c".
                Assert.Equal(new[] { b.Placement, "c" }, rows.Select(s => s.Placement));
                Assert.Equal(new[] { "download" }, rows[0].Clicks);
                Assert.Null(table.LoadByKey(a.Id));
                db.Dispose();
            }
        }

        [Fact]
        public void ARewriteCutShortByAStopLeavesATableThatOpensAndReportsTheIncompleteWrite()
        {
            var db = Open("db-stop");
            var table = db.Table<AdSession>();
            var session = new AdSession { Placement = "short" };
            table.Save(session);
            session.Placement = "a longer placement";
            table.Save(session);
            db.Dispose();
            // The file as a stop between the rewrite's two writes leaves it: the write flag set, the old copy live.
            var path = Path.Combine(ApplicationData.Current.LocalFolder.Path, "db-stop", "AdSession.db");
            var bytes = File.ReadAllBytes(path);
            bytes[4] = DBFileHeader.WRITE_FLAG;
            // This offset is the last byte of the first record header, which comes straight after
            // the file header, where the short first copy was written.
            bytes[DBFileHeader.Length + DBObjectHeader.Length - 1] = 0;
            File.WriteAllBytes(path, bytes);

            db = Open("db-stop");
            table = db.Table<AdSession>();
            // Despite the write flag, the load still returns the longer placement.
            Assert.Equal("a longer placement", table.LoadByKey(session.Id).Placement);
            // CheckHeader throws when the write flag is set.
            Assert.ThrowsAny<Exception>(() => table.CheckHeader());
            db.Dispose();
        }

        [Fact]
        public async Task ReadsAndWritesDuringACompactFindTheCompactedRecords()
        {
            var db = Open("db-compact");
            var table = db.Table<AdSession>();
            var sessions = Enumerable.Range(0, 10).Select(i => new AdSession { Placement = "p" + i }).ToList();
            foreach (var s in sessions) table.Save(s);
            var done = false;
            // Compact runs repeatedly on a dedicated long-running thread until done is set, so
            // every save and load below races with it.
            var compacting = Task.Factory.StartNew(() => { while (!done) table.Compact(); }, TaskCreationOptions.LongRunning);
            try
            {
                for (int i = 0; i < 500; i++)
                {
                    // A longer record is appended and its old copy marked deleted, which the next Compact drops.
                    sessions[i % 10].Placement += "x";
                    table.Save(sessions[i % 10]);
                    // Each load reads the session five places ahead, a record that may be moving
                    // while it is read.
                    Assert.Equal(sessions[(i + 5) % 10].Placement, table.LoadByKey(sessions[(i + 5) % 10].Id).Placement);
                }
            }
            finally { done = true; }
            // WaitAsync throws if the loop has not ended within 20 seconds.
            await compacting.WaitAsync(TimeSpan.FromSeconds(20));
            db.Dispose();

            db = Open("db-compact");
            // After 500 rounds, each of the ten sessions has gained 50 "x"s, and all ten final
            // placements must be found after the reopen.
            Assert.Equal(sessions.Select(s => s.Placement).OrderBy(p => p), db.Table<AdSession>().LoadAll().Select(s => s.Placement).OrderBy(p => p));
            db.Dispose();
        }

        [Fact]
        public void TwoKeyIndexQueriesCompareStateFirstThenTime()
        {
            var db = Open("db-index");
            var table = db.Table<NetworkRequest>();
            var now = DateTime.Now;
            var due = new NetworkRequest { Url = "due", When = now.AddMinutes(-1) };
            var later = new NetworkRequest { Url = "later", When = now.AddMinutes(5) };
            var soon = new NetworkRequest { Url = "soon", When = now.AddMinutes(1) };
            var sent = new NetworkRequest { Url = "sent", When = now.AddMinutes(-2), State = NetworkRequestState.SENT };
            var done = new NetworkRequest { Url = "done", When = now.AddMinutes(-3), State = NetworkRequestState.DONE };
            // The three requests without a State keep the type's default, which the NEW queries
            // below expect.
            foreach (var r in new[] { due, later, soon, sent, done }) table.Save(r);

            // Keys compare State first, so sent and done do not match even though their times are
            // earlier than now.
            Assert.Equal(new[] { "due" }, table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").LessThan(NetworkRequestState.NEW, now, true).ToList().Select(r => r.Url));
            // Between now and a year ahead, in index order, soon comes before later.
            var waiting = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").GreaterThan(NetworkRequestState.NEW, now, true).LessThan(NetworkRequestState.NEW, now.AddDays(365), true);
            Assert.Equal(new[] { "soon", "later" }, waiting.ToList().Select(r => r.Url));
            Assert.Equal("soon", table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").GreaterThan(NetworkRequestState.NEW, now, true).Take(1).ToList()[0].Url);
            // sent comes before done although done is older, because State is compared before
            // When.
            Assert.Equal(new[] { "sent", "done" }, table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").GreaterThan(NetworkRequestState.SENT, DateTime.MinValue, true).ToList().Select(r => r.Url));
            db.Dispose();
        }

        [Fact]
        public async Task ABulkWriteExcludesReadsAndWrites()
        {
            var db = Open("db-lock");
            int readers = 0, writers = 0, overlap = 0;
            Action write = () =>
            {
                // A writer counts an overlap if another writer or any reader is inside.
                if (Interlocked.Increment(ref writers) > 1 || readers > 0) Interlocked.Increment(ref overlap);
                Thread.Sleep(100);
                Interlocked.Decrement(ref writers);
            };
            Action read = () =>
            {
                Interlocked.Increment(ref readers);
                // A reader counts an overlap only when a writer is inside, so two readers may
                // overlap each other.
                if (writers > 0) Interlocked.Increment(ref overlap);
                Thread.Sleep(100);
                Interlocked.Decrement(ref readers);
            };
            // All four operations start together, and each sleeps 100 ms so that any overlap would
            // be caught.
            await Task.WhenAll(db.BulkWriteAsync(write), db.BulkReadAsync(read), db.BulkWriteAsync(write), db.BulkReadAsync(read));
            Assert.Equal(0, overlap);
            db.Dispose();
        }
    }
}
