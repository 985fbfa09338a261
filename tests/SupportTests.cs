/*
 * Exercises the support helpers, one class each: the scheduler's firing, missing and reset, flag
 * files and atomic writes, fill-in parameters from a data file, byte escaping and hex dumps, the
 * bounded queue, timers, the threaded logger, and analog conversions and ramps. Tests that wait on
 * background threads poll with Wait.For, then sleep to show nothing more arrives. Callbacks lock
 * their lists because they run off the test thread.
 */
using SOLNOTEC.Support;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class SchedulerTests
    {
        [Fact]
        public void EventFiresOnceAtItsTime()
        {
            using (SOLNOTECScheduler scheduler = new SOLNOTECScheduler())
            {
                List<string> fired = new List<string>();
                scheduler.onEventFired = e => { lock (fired) fired.Add(e.name); };
                scheduler.scheduleStart();
                DateTime at = DateTime.Now.AddSeconds(1);
                scheduler.scheduleEvent("one", at);
                // The second event lies an hour ahead, so only the first may fire during the test.
                scheduler.scheduleEvent("later", at.AddHours(1));
                Assert.True(Wait.For(() => fired.Count > 0));
                Assert.True(DateTime.Now >= at);
                // The extra pause shows that the fired event is not repeated.
                Thread.Sleep(600);
                Assert.Equal(new[] { "one" }, fired);
            }
        }

        [Fact]
        public void OverdueEventIsMissedAndResetDropsPending()
        {
            using (SOLNOTECScheduler scheduler = new SOLNOTECScheduler())
            {
                List<string> fired = new List<string>(), missed = new List<string>();
                scheduler.onEventFired = e => { lock (fired) fired.Add(e.name); };
                scheduler.onEventMissed = e => { lock (missed) missed.Add(e.name); };
                scheduler.scheduleStart();
                // An event five minutes overdue goes to onEventMissed, while one twenty seconds
                // late still fires.
                scheduler.scheduleEvent("stalled", DateTime.UtcNow.AddMinutes(-5));
                scheduler.scheduleEvent("late", DateTime.Now.AddSeconds(-20));
                Assert.True(Wait.For(() => missed.Count > 0 && fired.Count > 0));
                Assert.Equal(new[] { "stalled" }, missed);
                Assert.Equal(new[] { "late" }, fired);

                scheduler.scheduleEvent("dropped", DateTime.Now.AddMilliseconds(500));
                // Reset drops the event due in half a second, so the fired list keeps only "late".
                scheduler.scheduleReset();
                Thread.Sleep(1000);
                Assert.Single(fired);
            }
        }
    }

    public class FileTests
    {
        private const string folder = "tests";

        [Fact]
        public void FlagFileReachesOnChanged()
        {
            string name = Guid.NewGuid().ToString("N");
            string directory = SOLNOTECFile.getSOLNOTECDirectory + folder + "/";
            List<bool> changes = new List<bool>();
            SOLNOTECFileFlag flag = new SOLNOTECFileFlag(folder, name);
            flag.onChanged = on => { lock (changes) changes.Add(on); };
            try
            {
                SOLNOTECFile.SetFlag(directory, name, true);
                // Start reports the flag's current state at once, so the first true is in the list
                // before Start returns; later changes arrive asynchronously.
                flag.Start();
                Assert.True(flag.isSet);
                Assert.Equal(new[] { true }, changes);
                SOLNOTECFile.SetFlag(directory, name, false);
                Assert.True(Wait.For(() => changes.Count == 2));
                Assert.Equal(new[] { true, false }, changes);
                SOLNOTECFile.SetFlag(directory, name, true);
                Assert.True(Wait.For(() => changes.Count == 3));
                // After Dispose, flag changes are no longer reported.
                flag.Dispose();
                SOLNOTECFile.SetFlag(directory, name, false);
                Thread.Sleep(1500);
                Assert.Equal(new[] { true, false, true }, changes);
            }
            finally
            {
                // A second Dispose is tolerated, so cleanup runs whether or not the test got this
                // far.
                flag.Dispose();
                SOLNOTECFile.Delete(directory, name);
            }
        }

        [Fact]
        public void AtomicWritesListAndDelete()
        {
            string directory = SOLNOTECFile.getSOLNOTECDirectory + folder + "/" + Guid.NewGuid().ToString("N") + "/";
            try
            {
                Assert.Empty(SOLNOTECFile.List(directory));
                SOLNOTECFile.WriteAtomic(directory, "b.json", "one");
                SOLNOTECFile.WriteAtomic(directory, "b.json", "two");
                SOLNOTECFile.WriteAtomic(directory, "a.json", "three");
                // A leftover temporary file is not listed.
                File.WriteAllText(directory + "c.json" + SOLNOTECFile.tempExtension, "left over");
                Assert.Equal("two", File.ReadAllText(directory + "b.json"));
                // List returns plain names sorted by name, even though b.json was written first,
                // and it accepts a wildcard pattern.
                Assert.Equal(new[] { "a.json", "b.json" }, SOLNOTECFile.List(directory));
                Assert.Equal(new[] { "b.json" }, SOLNOTECFile.List(directory, "b*"));

                // Setting a flag on an existing file keeps its content; clearing it removes the
                // file.
                SOLNOTECFile.SetFlag(directory, "a.json", true);
                Assert.Equal("three", File.ReadAllText(directory + "a.json"));
                SOLNOTECFile.SetFlag(directory, "a.json", false);
                Assert.False(SOLNOTECFile.Exists(directory, "a.json"));
                // Deleting a missing file does not throw.
                SOLNOTECFile.Delete(directory, "a.json");
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void FileEventShowsRenamesOldToNew()
        {
            SOLNOTECFileEvent e = new SOLNOTECFileEvent() { change = SOLNOTECFileChange.Renamed, relativePath = "b.txt", oldRelativePath = "a.txt" };
            // Renames show the old path, an arrow and the new path; other changes show only the
            // path.
            Assert.Equal("Change=Renamed:a.txt -> b.txt", e.ToString());
            e.change = SOLNOTECFileChange.Deleted;
            Assert.Equal("Change=Deleted:b.txt", e.ToString());
        }
    }

    public class FillInsTests
    {
        [Fact]
        public void DataFileSetsParametersAndBrokenOrMissingGivesDefaults()
        {
            Directory.CreateDirectory("data");
            string location = "data/SOLNOTEC.Sun.Tests.fillins.data.json";
            try
            {
                // Keys are matched trimmed and regardless of case, and a later duplicate wins, so
                // "latitude" with "52" replaces " Latitude ".
                File.WriteAllText(location, "[{\"key\":\" Latitude \",\"value\":\" 51.5 \"},{\"key\":\"Empty\",\"value\":\"\"},{\"key\":\"None\",\"value\":null},{\"key\":\"latitude\",\"value\":\"52\"}]");
                FillIns fill = new FillIns(typeof(FillInsTests).Assembly, "fillins");
                Assert.Equal("52", fill.getParameter("LATITUDE ", "0"));
                // An empty value is returned as it is, while a null value, a missing key or a null
                // key give the default.
                Assert.Equal(string.Empty, fill.getParameter("Empty", "x"));
                Assert.Equal("x", fill.getParameter("None", "x"));
                Assert.Equal("x", fill.getParameter("Missing", "x"));
                Assert.Equal("x", fill.getParameter(null, "x"));

                // A file that is not valid JSON gives the default for every key.
                File.WriteAllText(location, "[{\"key\":\"Latitude\",\"value\":\"51.5\"}, broken");
                Assert.Equal("0", new FillIns(typeof(FillInsTests).Assembly, "fillins").getParameter("Latitude", "0"));
            }
            finally
            {
                File.Delete(location);
            }
            // With the file gone, the default comes back too.
            Assert.Equal("0", new FillIns(typeof(FillInsTests).Assembly, "fillins").getParameter("Latitude", "0"));
        }
    }

    public class CopyDumpTests
    {
        [Fact]
        public void EscapesBytesAndHex()
        {
            // An escape takes exactly two hex digits of either case; the ZZ escape and the
            // one-digit escape stay as written.
            Assert.Equal("A\u00ff\\xZZ\\x4", SOLNOTECCopy.ToBinaryString("\\x41\\xFf\\xZZ\\x4"));
            // Each character keeps only its low byte, so U+0134 becomes 0x34.
            Assert.Equal(new byte[] { 0x41, 0xff, 0x34 }, SOLNOTECCopy.StringToBytes("A\u00ff\u0134"));
            Assert.Equal("A\u00ff", SOLNOTECCopy.BytesToString(new byte[] { 0x41, 0xff }));
            // A null array gives an empty string.
            Assert.Equal(string.Empty, SOLNOTECCopy.BytesToString(null));

            // Hex writes the lead text, then each byte as two uppercase digits, separated by
            // spaces.
            Assert.Equal("rx: 41 0A FF", SOLNOTECDump.Hex("rx: ", "A\n\u00ff"));
            // With no bytes, only the lead is returned.
            Assert.Equal("lead", SOLNOTECDump.Hex("lead", new byte[0]));
            string rows = SOLNOTECDump.Hex(null, new byte[21]);
            // Rows hold 20 bytes. The expected text is twenty "00" joined by spaces, then a
            // newline and the 21st "00"; a null lead adds nothing.
            Assert.Equal(string.Join(" ", new string[20]).Replace(" ", " 00").Insert(0, "00") + "\n00", rows);
        }
    }

    public class QueueTimerTests
    {
        [Fact]
        public void QueueRunsItemsInOrderPastAFailure()
        {
            ConcurrentQueue<int> seen = new ConcurrentQueue<int>();
            List<Exception> errors = new List<Exception>();
            // The third argument limits how many items may wait; the next test shows two fit
            // behind the one being handled.
            PCQueue<int> queue = new PCQueue<int>("test", ThreadPriority.Normal, 2);
            queue.onException = (s, e) => errors.Add(e);
            // The handler throws for item 2. The exception goes to onException and the queue
            // carries on with the rest.
            queue.onDequeued = i => { if (i == 2) throw new InvalidOperationException(); seen.Enqueue(i); };
            for (int i = 1; i <= 5; i++) queue.Enqueue(i);
            // Stop lets queued items finish, so all four have been seen when it returns.
            queue.Stop();
            Assert.Equal(new[] { 1, 3, 4, 5 }, seen);
            Assert.Single(errors);
            // After Stop, TryEnqueue refuses and Enqueue is ignored, so item 7 is never handled.
            Assert.False(queue.TryEnqueue(6));
            queue.Enqueue(7);
            queue.Dispose();
            Assert.Equal(4, seen.Count);
        }

        [Fact]
        public void QueueClearDropsPendingAndTryEnqueueStopsWhenFull()
        {
            ManualResetEventSlim started = new ManualResetEventSlim(), gate = new ManualResetEventSlim();
            ConcurrentQueue<int> seen = new ConcurrentQueue<int>();
            using (PCQueue<int> queue = new PCQueue<int>("test", ThreadPriority.Normal, 2))
            {
                queue.onDequeued = i => { started.Set(); gate.Wait(); seen.Enqueue(i); };
                queue.Enqueue(1);
                started.Wait();
                // With item 1 held in the handler, two more fit and a third is refused.
                Assert.True(queue.TryEnqueue(2));
                Assert.True(queue.TryEnqueue(3));
                Assert.False(queue.TryEnqueue(4));
                // Clear drops items 2 and 3, so only item 1 is handled once the gate opens.
                queue.Clear();
                gate.Set();
                queue.Stop();
            }
            Assert.Equal(new[] { 1 }, seen);
        }

        [Fact]
        public void TimerFiresOnceOrRepeatsUntilDisposed()
        {
            int once = 0, repeats = 0, fallback = 0;
            List<Exception> errors = new List<Exception>();
            // The first timer fires once. The repeating timer below keeps going even though every
            // call throws, and each exception goes to onException.
            SOLNOTECTimer single = new SOLNOTECTimer(() => once++, 50, false, true);
            SOLNOTECTimer repeating = new SOLNOTECTimer(() => { repeats++; throw new InvalidOperationException(); }, 50, true, true);
            repeating.onException = (s, e) => { lock (errors) errors.Add(e); };
            SOLNOTECTimer plain = new SOLNOTECTimer(0.05) { onTimedout = () => fallback++ };
            // A zero interval never fires, which is why once stays 1 rather than 11.
            SOLNOTECTimer never = new SOLNOTECTimer(() => once += 10, 0);
            Assert.True(Wait.For(() => repeats >= 3 && fallback == 1));
            repeating.Dispose();
            // A second Dispose is tolerated, and no repeat runs after the first.
            repeating.Dispose();
            int stopped = repeats;
            Thread.Sleep(200);
            Assert.Equal(1, once);
            Assert.Equal(stopped, repeats);
            Assert.Equal(stopped, errors.Count);
            // The timer built from a number alone calls onTimedout once.
            Assert.Equal(1, fallback);
            single.Dispose();
            plain.Dispose();
            never.Dispose();
        }

        [Fact]
        public void LoggerShowsLinesInOrderOnlyWhileStarted()
        {
            List<string> shown = new List<string>();
            int caller = Thread.CurrentThread.ManagedThreadId;
            bool offThread = true;
            SOLNOTECLogger logger = new SOLNOTECLogger();
            logger.displayMessage = s => { offThread &= Thread.CurrentThread.ManagedThreadId != caller; lock (shown) shown.Add(s); };
            // A message logged before Start is dropped, as is the one logged after Stop.
            logger.Log("before");
            logger.Start();
            logger.Log("one");
            logger.Log("two");
            logger.Stop();
            logger.Log("after");
            Thread.Sleep(100);
            Assert.Equal(new[] { "one", "two" }, shown);
            // displayMessage runs on a thread other than the caller's.
            Assert.True(offThread);
            logger.Start();
            logger.Log("again");
            // The logger can start again after Stop.
            Assert.True(Wait.For(() => shown.Count == 3));
            logger.Stop();
        }
    }

    public class AnalogTests
    {
        [Fact]
        public void CrestronConversionsAndScale()
        {
            Assert.Equal(0, SOLNOTECAnalog.ToCrestron(-5));
            // Percentages map onto 0 to 65535: below 0 clamps to 0, 50 gives 32900 and 100 gives
            // 65535. The reverse gives back the same percentages.
            Assert.Equal(32900, SOLNOTECAnalog.ToCrestron(50));
            Assert.Equal(65535, SOLNOTECAnalog.ToCrestron(100));
            Assert.Equal(50, SOLNOTECAnalog.FromCrestron(32900));
            Assert.Equal(100, SOLNOTECAnalog.FromCrestron(65535));
            Assert.Equal(99, SOLNOTECAnalog.FromCrestron(SOLNOTECAnalog.Crestron99Percent));
            Assert.Equal(50, SOLNOTECAnalog.Scale(5, 0, 10, 0, 100));
            // Scale maps linearly between ranges, so 5 in 0–10 becomes 50 in 0–100. With an input
            // range of zero width, it returns the output's low end, 7.
            Assert.Equal(7, SOLNOTECAnalog.Scale(5, 3, 3, 7, 100));
        }

        [Fact]
        public void StepsStayInsideMinAndMax()
        {
            SOLNOTECAnalog analog = new SOLNOTECAnalog() { Min = 2, Max = 3 };
            // Steps are clamped to Min and Max: one up from 2 gives 3, one up from 3 stays 3, and
            // one down from 2 stays 2.
            Assert.Equal(3, analog.IncrementCrestron(2));
            Assert.Equal(3, analog.IncrementCrestron(3));
            Assert.Equal(2, analog.DecrementCrestron(2));
            List<ushort> heard = new List<ushort>();
            analog.onAnalog += v => heard.Add(v);
            analog.updateAnalog(3);
            analog.Raise(true);
            analog.Raise(false);
            analog.Lower(true);
            analog.Lower(false);
            // Each press reports once, even when clamped: 3 from updateAnalog, 3 again from the
            // Raise at Max, and 2 from the Lower. Releases report nothing.
            Assert.Equal(new ushort[] { 3, 3, 2 }, heard);
        }

        [Fact]
        public void HeldRaiseAndRampReportEachStepUntilTheyStop()
        {
            SOLNOTECAnalog analog = new SOLNOTECAnalog() { Max = 5, startTimer = 10, incrementTimer = 10 };
            List<ushort> heard = new List<ushort>();
            analog.onAnalog += v => { lock (heard) heard.Add(v); };
            analog.Raise(true);
            // With both timers at 10, the held Raise climbs one step at a time up to Max 5 and
            // keeps reporting there.
            Assert.True(Wait.For(() => analog.uShortValue == 5 && heard.Count > 0 && heard[heard.Count - 1] == 5));
            Thread.Sleep(100);
            analog.Raise(false);
            // A repeat held at Max keeps reporting Max until the Raise ends.
            Assert.Equal(new ushort[] { 1, 2, 3, 4, 5 }, heard.Distinct());
            // Reports arrive in rising order; the repeats at Max are why the check above uses
            // Distinct.
            Assert.Equal(heard.OrderBy(v => v), heard);

            analog.Max = 1000;
            analog.updateAnalog(500);
            heard.Clear();
            analog.Lower(true);
            // Lowering from 500 reports several steps. Once released, the value stops and the last
            // report matches it.
            Assert.True(Wait.For(() => heard.Count > 3));
            analog.Lower(false);
            ushort stopped = analog.uShortValue;
            Thread.Sleep(100);
            Assert.Equal(stopped, analog.uShortValue);
            Assert.Equal(stopped, heard[heard.Count - 1]);

            heard.Clear();
            analog.Ramp(30);
            Assert.True(Wait.For(() => heard.Count > 0 && heard[heard.Count - 1] == 30));
            Assert.True(heard.Count > 3);
            // Ramp moves down to 30 in several steps, each reported, in falling order.
            Assert.Equal(heard.OrderByDescending(v => v), heard);
            analog.Dispose();
        }
    }
}
